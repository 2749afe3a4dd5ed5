// Stand-in for the WebView2 SDK and its runtime, which need Windows: only what
// 003_WebView2Checker calls. The runtime is found where its installer registers its version, and
// starting it carries that version into the control's settings.
using System;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2Environment
    {
        internal string BrowserVersionString { get; private set; }

        /// <summary>
        /// Returns null when no runtime has registered its version.
        /// </summary>
        public static string GetAvailableBrowserVersionString()
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\EdgeUpdate\Clients\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}"))
            {
                return key?.GetValue("pv") as string;
            }
        }

        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder, string userDataFolder, CoreWebView2EnvironmentOptions options)
        {
            return Task.Run(() => new CoreWebView2Environment
            {
                BrowserVersionString = GetAvailableBrowserVersionString() ?? throw new InvalidOperationException("WebView2 Runtime not found.")
            });
        }
    }

    public class CoreWebView2EnvironmentOptions
    {
        public bool ExclusiveUserDataFolderAccess { get; set; }
    }

    public class CoreWebView2
    {
        public CoreWebView2Settings Settings { get; internal set; }
    }

    public class CoreWebView2Settings
    {
        public string UserAgent { get; internal set; }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        public CoreWebView2 CoreWebView2 { get; private set; }

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment)
        {
            string userAgent = $"Mozilla/5.0 ({Environment.OSVersion}) Edg/{environment.BrowserVersionString}";
            CoreWebView2 = new CoreWebView2 { Settings = new CoreWebView2Settings { UserAgent = userAgent } };
            return Task.CompletedTask;
        }
    }
}
