/*
 * Checks whether the WebView2 Runtime is present and can actually start, then reports the outcome
 * on the console with a process exit code. A cheap version-string query runs first. Only if it
 * finds a version does a full probe run. The probe starts a dedicated STA thread with its own
 * WinForms message loop. That thread hosts a hidden form whose load handler creates a WebView2
 * environment and control, stores a result, and closes the form. The calling thread waits on an
 * event for that result, up to a timeout.
 */
using System;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace WebView2Checker
{
    public static class WebView2Checker
    {
        public static (bool installed, string version) IsRuntimeInstalled()
        {
            try
            {
                var version = CoreWebView2Environment.GetAvailableBrowserVersionString();
                // A null or empty version counts as not installed and is reported as an empty
                // string, never null; any exception from the query is treated the same way.
                return (!string.IsNullOrEmpty(version), version ?? string.Empty);
            }
            catch { return (false, string.Empty); }
        }

        public static WebView2DetectResult CheckRuntime(int timeoutMilliseconds = 15000)
        {
            var (installed, version) = IsRuntimeInstalled();
            // Not installed returns at once, so no thread, form or data folder is created.
            if (!installed)
            {
                return new WebView2DetectResult
                {
                    Success = false,
                    Version = string.Empty,
                    ErrorMessage = "WebView2 Runtime 未安装。"
                };
            }

            // Written only by the probe thread and read only after the event is signalled, so the
            // wait orders the write before the read.
            WebView2DetectResult result = null;
            var done = new ManualResetEventSlim(false);

            // WinForms controls need an STA thread and a running message loop, and the awaits in
            // the load handler resume through that loop.
            var t = new Thread(() =>
            {
                try
                {
                    using (var form = new Form())
                    {
                        form.ShowInTaskbar = false;
                        form.FormBorderStyle = FormBorderStyle.FixedToolWindow;
                        // Manual start position is required for the Location assignment to be
                        // honoured.
                        form.StartPosition = FormStartPosition.Manual;
                        form.Location = new Point(-32000, -32000);
                        form.Size = new Size(300, 200);
                        form.Text = "WebView2HiddenProbe";

                        var webview = new Microsoft.Web.WebView2.WinForms.WebView2 { Dock = DockStyle.Fill };
                        form.Controls.Add(webview);

                        // Runs once Application.Run shows the form; closing the form in finally
                        // ends Application.Run, the using disposes the form, and only then is the
                        // event set.
                        form.Load += async (s, e) =>
                        {
                            try
                            {
                                // The folder is created before CreateAsync so the environment has
                                // a writable user-data location under the local application data
                                // folder.
                                var userDataFolder = Path.Combine(
                                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                                    "InstallerChecker",
                                    "WebView2Data"
                                );
                                if (!Directory.Exists(userDataFolder))
                                {
                                    Directory.CreateDirectory(userDataFolder);
                                }

                                var options = new CoreWebView2EnvironmentOptions()
                                {
                                    ExclusiveUserDataFolderAccess = true
                                };
                                var env = await CoreWebView2Environment.CreateAsync(null, userDataFolder, options);
                                await webview.EnsureCoreWebView2Async(env);
                                // Reading a setting touches the initialized CoreWebView2 object,
                                // so a broken instance fails here inside the try.
                                _ = webview.CoreWebView2.Settings.UserAgent;

                                result = new WebView2DetectResult
                                {
                                    Success = true,
                                    Version = version,
                                    ErrorMessage = string.Empty,
                                    Exception = null,
                                    HResult = 0
                                };
                            }
                            catch (Exception ex)
                            {
                                result = new WebView2DetectResult
                                {
                                    Success = false,
                                    Version = version,
                                    ErrorMessage = "EnsureCoreWebView2Async 失败: " + ex.Message,
                                    Exception = ex,
                                    HResult = Marshal.GetHRForException(ex)
                                };
                            }
                            finally
                            {
                                form.Close();
                            }
                        };

                        Application.Run(form);
                    }
                }
                catch (Exception exOuter)
                {
                    // Catches failures outside the load handler, such as form or control
                    // construction or the message loop itself.
                    result = new WebView2DetectResult
                    {
                        Success = false,
                        Version = version,
                        ErrorMessage = "消息泵/检测线程异常: " + exOuter.Message,
                        Exception = exOuter,
                        HResult = Marshal.GetHRForException(exOuter)
                    };
                }
                finally
                {
                    // Set in finally so the waiting caller is released on every path that leaves
                    // the thread.
                    done.Set();
                }
            });

            // A background thread does not keep the process alive if the probe is still hung when
            // Main returns.
            t.IsBackground = true;
            t.SetApartmentState(ApartmentState.STA);
            t.Start();

            if (!done.Wait(timeoutMilliseconds))
            {
                // Interrupt only takes effect if the thread blocks in a wait, sleep or join; a
                // result written later is ignored because this path returns its own.
                try { if (t.IsAlive) t.Interrupt(); } catch { }
                return new WebView2DetectResult
                {
                    Success = false,
                    Version = version,
                    ErrorMessage = $"检测超时（>{timeoutMilliseconds}ms）。可能缺少消息泵或被安全软件拦截。"
                };
            }

            // Fallback for a thread that ends without assigning a result.
            return result ??
                new WebView2DetectResult
                {
                    Success = false,
                    Version = version,
                    ErrorMessage = "未知错误：检测线程未返回结果。"
                };
        }
    }

    static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            Console.WriteLine("Try initialize WebView2 runtime…");

            // Informational only; CheckRuntime repeats this query itself.
            var (installed, version) = WebView2Checker.IsRuntimeInstalled();
            Console.WriteLine(installed
                ? $"Runtime installed: {version}"
                : "Runtime not installed");

            const int timeoutMs = 15000;
            var result = WebView2Checker.CheckRuntime(timeoutMs);

            if (result.Success)
            {
                Console.WriteLine($"WebView2 check success! Version={result.Version}");
                Environment.ExitCode = 0;
            }
            else
            {
                // HResult is printed as eight uppercase hex digits, such as 0x80070005.
                Console.WriteLine($"WebView2 check failed: {result.ErrorMessage} (HR=0x{result.HResult:X8})");
                if (result.Exception != null)
                {
                    Console.WriteLine(result.Exception.ToString());
                }
                // Exit code 1 covers every failure kind: not installed, timeout and initialization
                // error.
                Environment.ExitCode = 1;
            }
        }
    }
}
