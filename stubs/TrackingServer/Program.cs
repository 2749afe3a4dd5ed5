// Stand-in for the tracking service that 001_InstallSuccess and 002_UninstallSuccess report to,
// which can't be reached from here. It takes PUT /api/user/tracking, counts each event and
// answers with what it received.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;

namespace TrackingServer
{
    class Program
    {
        static void Main(string[] args)
        {
            string prefix = args.Length > 0 ? args[0] : "http://127.0.0.1:5080/";
            var listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            listener.Start();
            Console.WriteLine("Listening on " + prefix);
            var serializer = new JavaScriptSerializer();
            var counts = new Dictionary<string, int>();
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                HttpListenerRequest request = context.Request;
                int status = 200;
                object reply;
                if (request.Url.AbsolutePath != "/api/user/tracking")
                {
                    status = 404;
                    reply = new { message = "not found" };
                }
                else if (request.HttpMethod != "PUT")
                {
                    status = 405;
                    reply = new { message = "method not allowed" };
                }
                else
                {
                    string body;
                    using (var reader = new StreamReader(request.InputStream, request.ContentEncoding))
                    {
                        body = reader.ReadToEnd();
                    }
                    object eventName = null;
                    try
                    {
                        serializer.Deserialize<Dictionary<string, object>>(body)?.TryGetValue("eventName", out eventName);
                    }
                    catch (Exception) { }
                    string source = request.Headers["WelmeTix-App-Source"];
                    string version = request.Headers["WelmeTix-App-Version"];
                    string platform = request.Headers["WelmeTix-App-Platform"];
                    if (!(eventName is string name) || source == null || version == null || platform == null)
                    {
                        status = 400;
                        reply = new { message = "eventName and the WelmeTix-App-Source, -Version and -Platform headers are required" };
                    }
                    else
                    {
                        counts.TryGetValue(name, out int count);
                        counts[name] = ++count;
                        Console.WriteLine($"{name} #{count}: source={source} version={version} platform={platform}");
                        reply = new { eventName = name, source, version, platform, count };
                    }
                }
                byte[] bytes = Encoding.UTF8.GetBytes(serializer.Serialize(reply));
                context.Response.StatusCode = status;
                context.Response.ContentType = "application/json; charset=utf-8";
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
        }
    }
}
