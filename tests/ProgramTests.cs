using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Microsoft.Win32;
using Xunit;

// Every program reads the same HKCU key, so the tests that write it run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    public class ProgramTests : IDisposable
    {
        /// <summary>
        /// Key whose IsFirstOpen, InstallerSource and version values the tests write; Dispose
        /// deletes the whole key.
        /// </summary>
        const string AddinKey = @"Software\WelmeTix\WelmeTix\WelmeTixAddin.Client";
        /// <summary>
        /// Same key the WebView2 stub reads pv from; Dispose deletes only that value, not the key.
        /// </summary>
        const string RuntimeKey = @"Software\Microsoft\EdgeUpdate\Clients\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}";

        readonly Process server;
        readonly string url;

        public ProgramTests()
        {
            // Binding port 0 lets the OS pick an unused port, which is released again before the
            // server binds it.
            int port = FreePort();
            server = Start("TrackingServer.exe", $"http://127.0.0.1:{port}/", null);
            // The stand-in prints its first line once it takes requests.
            server.StandardOutput.ReadLine();
            // Every run of a reporting program is pointed at this path on that server.
            url = $"http://127.0.0.1:{port}/api/user/tracking";
        }

        public void Dispose()
        {
            // The server loops forever, so it has to be killed.
            server.Kill();
            server.Dispose();
            // The false argument avoids an exception in tests that never created the key.
            Registry.CurrentUser.DeleteSubKeyTree(AddinKey, false);
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(RuntimeKey, true))
            {
                // Both the null check and the false argument make cleanup a no-op when the key or
                // value was never written.
                key?.DeleteValue("pv", false);
            }
        }

        static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        static Process Start(string exe, string arguments, string trackingUrl)
        {
            // The exe path is quoted so a base directory containing spaces stays one argument.
            var info = new ProcessStartInfo("mono", $"\"{Path.Combine(AppDomain.CurrentDomain.BaseDirectory, exe)}\" {arguments}")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                StandardOutputEncoding = Encoding.UTF8
            };
            // Gives the child a UTF-8 locale to match the UTF-8 decoding of its redirected output,
            // which the expected Chinese text depends on.
            info.EnvironmentVariables["LANG"] = "C.UTF-8";
            // A null URL leaves the variable unset, as for the server itself and WebView2Checker.
            if (trackingUrl != null)
            {
                info.EnvironmentVariables["WELMETIX_TRACKING_URL"] = trackingUrl;
            }
            return Process.Start(info);
        }

        static (string output, int exitCode) Run(string exe, string trackingUrl)
        {
            using (Process process = Start(exe, "", trackingUrl))
            {
                // Reading to the end before WaitForExit keeps a full output pipe from blocking the
                // child.
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return (output, process.ExitCode);
            }
        }

        static void SetAddinValue(string name, object value)
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(AddinKey))
            {
                key.SetValue(name, value);
            }
        }

        [Fact]
        public void InstallSuccess_ReportsInstall_OrUpdateOnceIsFirstOpenIsSet()
        {
            var (output, exitCode) = Run("InstallSuccess.exe", url);
            Assert.Equal(0, exitCode);
            Assert.StartsWith("请求成功：\n{\"eventName\":\"install_success\",\"source\":\"briravan\",\"version\":\"2.0.4.0\"", output);

            // With IsFirstOpen set to 0, the same program reports update_successful instead of
            // install_success.
            SetAddinValue("IsFirstOpen", 0);
            Assert.StartsWith("请求成功：\n{\"eventName\":\"update_successful\"", Run("InstallSuccess.exe", url).output);
        }

        [Fact]
        public void UninstallSuccess_SendsInstallerSourceAndVersion_OrTheirDefaults()
        {
            // With neither registry value present, the program falls back to PLUGIN and 1.0.0.0.
            Assert.Contains("{\"eventName\":\"uninstall_success\",\"source\":\"PLUGIN\",\"version\":\"1.0.0.0\"", Run("UninstallSuccess.exe", url).output);

            SetAddinValue("InstallerSource", "MSI");
            SetAddinValue("version", "3.1.0.0");
            var (output, exitCode) = Run("UninstallSuccess.exe", url);
            Assert.Equal(0, exitCode);
            Assert.StartsWith("请求成功：\n{\"eventName\":\"uninstall_success\",\"source\":\"MSI\",\"version\":\"3.1.0.0\"", output);
        }

        [Theory]
        [InlineData("InstallSuccess.exe")]
        [InlineData("UninstallSuccess.exe")]
        public void Programs_PrintTheRequestError_OrTheTimeout(string exe)
        {
            Assert.Equal("请求异常：Response status code does not indicate success: 404 (Not Found).\n", Run(exe, url.Replace("tracking", "missing")).output);

            // A listener that is never accepted from takes the connection and never answers.
            var silent = new TcpListener(IPAddress.Loopback, 0);
            silent.Start();
            try
            {
                // The connection is accepted into the backlog but never read, so the program's own
                // timeout is what ends the request.
                Assert.Equal("请求超时。\n", Run(exe, $"http://127.0.0.1:{((IPEndPoint)silent.LocalEndpoint).Port}/api/user/tracking").output);
            }
            finally
            {
                // Stopping in finally frees the port even when the assertion fails.
                silent.Stop();
            }
        }

        [Fact]
        public void WebView2Checker_ReportsTheRegisteredRuntime()
        {
            // No URL is passed, and Dispose has removed pv, so no runtime is registered and exit
            // code 1 is expected.
            var (output, exitCode) = Run("WebView2Checker.exe", null);
            Assert.Equal(1, exitCode);
            Assert.Contains("Runtime not installed\nWebView2 check failed: WebView2 Runtime 未安装。", output);

            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(RuntimeKey))
            {
                // The WebView2 stub reads this pv value, and the program is expected to print it
                // back as the installed version.
                key.SetValue("pv", "131.0.2903.86");
            }
            (output, exitCode) = Run("WebView2Checker.exe", null);
            Assert.Equal(0, exitCode);
            Assert.Contains("Runtime installed: 131.0.2903.86\nWebView2 check success! Version=131.0.2903.86", output);
        }
    }
}
