/*
 * Sends one installer event to a tracking endpoint with a single HTTP PUT. The event name comes
 * from the current user's registry. The request carries fixed source, version and platform
 * headers, and the response or failure is printed.
 */
using System;

using System.Net.Http;

using System.Text;

using System.Threading.Tasks;



namespace InstallSuccess

{

    class Program

    {

        static async Task Main(string[] args)

        {

            // The environment variable overrides the built-in endpoint when set.
            string url = Environment.GetEnvironmentVariable("WELMETIX_TRACKING_URL") ?? "https://tracking.example/api/user/tracking";

            // The 3-second timeout makes a slow server end in TaskCanceledException, handled
            // below.
            using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(3) };



            client.DefaultRequestHeaders.Add("WelmeTix-App-Source", "briravan");

            client.DefaultRequestHeaders.Add("WelmeTix-App-Version", "2.0.4.0");//应用版本

            client.DefaultRequestHeaders.Add("WelmeTix-App-Platform", "OS:" + System.Runtime.InteropServices.RuntimeInformation.OSDescription);



            string json = "{ \"eventName\": \"install_success\" }";

            string registryPath = @"Software\WelmeTix\WelmeTix\WelmeTixAddin.Client";

            // Registry errors are swallowed, so the report still goes out with the default event.
            try

            {

                // Any IsFirstOpen value marks an earlier install and turns the event into
                // update_successful. A missing subkey or value keeps install_success.
                using (var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(registryPath))

                {

                    if (key != null)

                    {

                        object value = key.GetValue("IsFirstOpen");



                        if (value != null)

                        {

                            json = "{ \"eventName\": \"update_successful\" }";

                        }

                    }

                }

            }

            catch (Exception) { }





            StringContent content = new StringContent(json, Encoding.UTF8, "application/json");





            try

            {

                var response = await client.PutAsync(url, content);

                // A non-success status throws HttpRequestException, reaching the first catch.
                response.EnsureSuccessStatusCode();



                string responseBody = await response.Content.ReadAsStringAsync();

                Console.WriteLine("请求成功：");

                Console.WriteLine(responseBody);

            }

            catch (HttpRequestException ex)

            {

                Console.WriteLine("请求异常：" + ex.Message);

            }

            catch (TaskCanceledException)

            {

                Console.WriteLine("请求超时。");

            }

        }

    }

}
