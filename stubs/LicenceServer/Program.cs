// Stand-in for the subscription's licence server (an outside server, not rebuilt here). It ALWAYS refuses:
// GET /authorize redirects back to redirect_uri with error=access_denied and the same state, POST /token
// answers 400 invalid_grant, anything else is 404. It listens on this machine only.
// Run: dotnet stubs/LicenceServer/bin/LicenceServer.dll [port]   (default 8765, the port of App.config)
using System;
using System.IO;
using System.Net;
using System.Text;

namespace LicenceServerStandIn
{
    static class Program
    {
        const string Refusal = "This licence server is a stand-in and refuses every sign-in.";

        static int Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 8765;
            using (var listener = new HttpListener())
            {
                listener.Prefixes.Add($"http://localhost:{port}/");
                listener.Prefixes.Add($"http://127.0.0.1:{port}/");
                listener.Start();
                Console.WriteLine($"Licence server stand-in on http://localhost:{port}/, refusing every sign-in");
                while (true)
                    Answer(listener.GetContext());
            }
        }

        static void Answer(HttpListenerContext context)
        {
            var request = context.Request;
            var response = context.Response;
            string path = request.Url.AbsolutePath;
            Uri back;
            // Only a redirect back to this machine is given, so the stand-in cannot send a browser elsewhere.
            if (request.HttpMethod == "GET" && path == "/authorize"
                && Uri.TryCreate(request.QueryString["redirect_uri"], UriKind.Absolute, out back) && back.IsLoopback)
            {
                response.Redirect(back.AbsoluteUri + (back.Query.Length > 0 ? "&" : "?")
                    + "error=access_denied&error_description=" + Uri.EscapeDataString(Refusal)
                    + "&state=" + Uri.EscapeDataString(request.QueryString["state"] ?? ""));
            }
            else if (request.HttpMethod == "POST" && path == "/token")
            {
                using (var reader = new StreamReader(request.InputStream))
                    reader.ReadToEnd();
                Write(response, 400, "application/json", "{\"error\":\"invalid_grant\",\"error_description\":\"" + Refusal + "\"}");
            }
            else
            {
                Write(response, 404, "text/plain", "Not found");
            }
            Console.WriteLine($"{request.HttpMethod} {path} -> {response.StatusCode}");
            response.Close();
        }

        static void Write(HttpListenerResponse response, int status, string type, string body)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(body);
            response.StatusCode = status;
            response.ContentType = type + "; charset=utf-8";
            response.ContentLength64 = bytes.Length;
            response.OutputStream.Write(bytes, 0, bytes.Length);
        }
    }
}
