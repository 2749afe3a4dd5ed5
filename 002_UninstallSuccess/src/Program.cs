/*
 * Sends one "uninstall_success" event as an HTTP PUT to a tracking endpoint, tagged with install
 * source, version and OS description. Main reads source and version from the current user's
 * registry through HkcuRegistryReader, using fixed defaults when a key or value can't be read. It
 * adds them as default headers before the request is sent. Request errors and the 3-second timeout
 * are printed to the console instead of being rethrown. Each reader call opens the hive and subkey
 * read-only, and every failure is reported as false.
 */
using System;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Win32;
using System.Linq; // 引入枚举方法

namespace UninstallSuccess
{
    class Program
    {
        public static async Task Main(string[] args)
        {
            // A set environment variable overrides the built-in endpoint; an empty value still
            // replaces it, since ?? only swaps out null.
            string url = Environment.GetEnvironmentVariable("WELMETIX_TRACKING_URL") ?? "https://sop-plugin.welmetix.example/api/user/tracking";
            using (HttpClient client = new HttpClient())
            {
                try
                {
                    // HttpClient rejects changes to Timeout once a request has started, so it is
                    // set before any call; an expired timeout arrives as TaskCanceledException.
                    client.Timeout = TimeSpan.FromSeconds(3);
                    string subKeyPath = $@"SOFTWARE\WelmeTix\WelmeTix\WelmeTixAddin.Client";
                    // A missing key, a missing value or a read error all give "PLUGIN", but a
                    // stored empty string is sent as an empty header.
                    string installSource = HkcuRegistryReader.ReadStringOrDefault(subKeyPath, "InstallerSource", RegistryView.Default, "PLUGIN");
                    string version = HkcuRegistryReader.ReadStringOrDefault(subKeyPath, "version", RegistryView.Default, "1.0.0.0");
                    client.DefaultRequestHeaders.Add("WelmeTix-App-Source", installSource);
                    client.DefaultRequestHeaders.Add("WelmeTix-App-Version", version);
                    client.DefaultRequestHeaders.Add("WelmeTix-App-Platform", $"OS:{RuntimeInformation.OSDescription}");
                    string json = @"{ ""eventName"": ""uninstall_success"" }";
                    var content = new StringContent(json, Encoding.UTF8, "application/json");
                    var response = await client.PutAsync(url, content);
                    // A non-2xx status throws HttpRequestException into the first catch, so the
                    // body is printed only on success.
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
        public static class HkcuRegistryReader
        {
            public static bool TryReadString(string subKeyPath, string valueName, RegistryView registryView, out string value)
            {
                // The out value is set before any early return, so callers see an empty string
                // whenever false comes back.
                value = string.Empty;
                if (string.IsNullOrWhiteSpace(subKeyPath))
                {
                    return false;
                }
                try
                {
                    // Both keys are disposed when the block ends; passing false to OpenSubKey
                    // opens the subkey read-only.
                    using (RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, registryView))
                    using (RegistryKey key = baseKey.OpenSubKey(subKeyPath, false))
                    {
                        if (key == null)
                        {
                            return false;
                        }
                        object rawValue = key.GetValue(valueName, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
                        if (rawValue == null)
                        {
                            return false;
                        }
                        value = Convert.ToString(rawValue) ?? string.Empty;
                        return true;
                    }
                }
                catch
                {
                    return false;
                }
            }
            public static bool TryReadDword(string subKeyPath, string valueName, RegistryView registryView, out int value)
            {
                value = 0;
                if (string.IsNullOrWhiteSpace(subKeyPath))
                {
                    return false;
                }
                try
                {
                    using (RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, registryView))
                    using (RegistryKey key = baseKey.OpenSubKey(subKeyPath, false))
                    {
                        if (key == null)
                        {
                            return false;
                        }
                        // A REG_DWORD comes back boxed as int.
                        object rawValue = key.GetValue(valueName, null, RegistryValueOptions.None);
                        if (rawValue == null)
                        {
                            return false;
                        }
                        if (rawValue is int intValue)
                        {
                            value = intValue;
                            return true;
                        }
                        // A numeric string such as "42" is parsed to 42; text like "abc" and any
                        // other value type fail.
                        if (rawValue is string stringValue && int.TryParse(stringValue, out int parsedValue))
                        {
                            value = parsedValue;
                            return true;
                        }
                        return false;
                    }
                }
                catch
                {
                    return false;
                }
            }
            /// <summary>
            /// Only a failed read uses defaultValue, so a stored empty string is returned as is.
            /// </summary>
            public static string ReadStringOrDefault(string subKeyPath, string valueName, RegistryView registryView, string defaultValue)
            {
                if (TryReadString(subKeyPath, valueName, registryView, out string value))
                {
                    return value;
                }
                return defaultValue;
            }
            /// <summary>
            /// Returns defaultValue whenever TryReadDword fails, for example on a missing value or
            /// the string "abc".
            /// </summary>
            public static int ReadDwordOrDefault(string subKeyPath, string valueName, RegistryView registryView, int defaultValue)
            {
                if (TryReadDword(subKeyPath, valueName, registryView, out int value))
                {
                    return value;
                }
                return defaultValue;
            }
        }
    }
}
