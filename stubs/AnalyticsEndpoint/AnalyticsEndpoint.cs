// Stand-in for the analytics endpoint the nightly extract is posted to. It records each POST body
// as post-<n>.json in a folder and answers 200 when the request carries an AWS4-HMAC-SHA256
// Authorization header, 403 otherwise. It checks no signature.
// Usage: mono AnalyticsEndpoint.exe [prefix, default http://127.0.0.1:8585/] [folder, default ./analytics-posts]
using System;
using System.IO;
using System.Net;
using System.Threading;

namespace AnalyticsEndpoint
{
    public class AnalyticsEndpoint
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly string _folder;
        private int _posts;

        public AnalyticsEndpoint(string prefix, string folder)
        {
            _listener.Prefixes.Add(prefix);
            _folder = folder;
        }

        public static void Main(string[] args)
        {
            var prefix = args.Length > 0 ? args[0] : "http://127.0.0.1:8585/";
            var folder = args.Length > 1 ? args[1] : "analytics-posts";
            new AnalyticsEndpoint(prefix, folder).Start();
            Console.WriteLine($"Analytics endpoint stand-in on {prefix}, recording to {Path.GetFullPath(folder)}");
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start()
        {
            Directory.CreateDirectory(_folder);
            _listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            _listener.Close();
        }

        private void Serve()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = _listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }

                var signed = (context.Request.Headers["Authorization"] ?? "").StartsWith("AWS4-HMAC-SHA256");
                context.Response.StatusCode = signed ? 200 : 403;
                // A POST answered 403 is written to the folder too, so recorded files include
                // refused posts, unlike an endpoint that discards what it refuses.
                if (context.Request.HttpMethod == "POST")
                {
                    string body;
                    using (var reader = new StreamReader(context.Request.InputStream))
                    {
                        body = reader.ReadToEnd();
                    }

                    var file = Path.Combine(_folder, $"post-{Interlocked.Increment(ref _posts)}.json");
                    File.WriteAllText(file, body);
                    Console.WriteLine($"POST {context.Request.Url.AbsolutePath} {(signed ? "signed" : "unsigned")} -> {context.Response.StatusCode}, {body.Length} chars in {file}");
                }

                context.Response.Close();
            }
        }
    }
}
