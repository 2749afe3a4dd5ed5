/*
 * Holds the outcome of a WebView2 check: success flag, version, error details and HRESULT.
 */
using System;

namespace WebView2Checker
{
    public class WebView2DetectResult
    {
        public bool Success { get; set; }
        public string Version { get; set; }
        public string ErrorMessage { get; set; }
        public Exception Exception { get; set; }
        public int HResult { get; set; }
    }
}
