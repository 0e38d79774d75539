// Stand-in for the Safe Browsing Lookup API server (GET .../lookup?...&url=<address>), which can't
// be reached here. It answers from blocklist.txt beside it, one host a line: 200 with "malware"
// for a listed host, 204 for any other, 400 when the url parameter is missing.
using System;
using System.IO;
using System.Net;
using System.Text;

namespace SafeBrowsing
{
    static class Program
    {
        static void Main(string[] args)
        {
            string prefix = args.Length > 0 ? args[0] : "http://127.0.0.1:8089/";
            var listed = File.ReadAllLines(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "blocklist.txt"));
            var listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            listener.Start();
            Console.WriteLine("Safe Browsing lookup stand-in on " + prefix);
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                string url = context.Request.QueryString["url"];
                Uri uri;
                if (url == null)
                {
                    context.Response.StatusCode = 400;
                }
                else if (Uri.TryCreate(url, UriKind.Absolute, out uri) && Array.IndexOf(listed, uri.Host) >= 0)
                {
                    byte[] body = Encoding.ASCII.GetBytes("malware");
                    context.Response.StatusCode = 200;
                    context.Response.OutputStream.Write(body, 0, body.Length);
                }
                else
                {
                    context.Response.StatusCode = 204;
                }
                context.Response.Close();
            }
        }
    }
}
