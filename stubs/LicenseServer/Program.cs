// Stand-in for the ApexWatch licence server. It is not the real server and hands out no licence:
// it listens on http://localhost:<port>/ only and refuses every request the licence service makes
// (activate, validate, deactivate, restore) with 403 and {"error":"..."}, which the service reads
// as a refusal. Usage: dotnet run --project stubs/LicenseServer -- <port>
using System;
using System.Net;
using System.Text;

namespace FenvaRia.ApexWatch.Stubs
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            int port;
            if (args.Length != 1 || !int.TryParse(args[0], out port) || port < 1 || port > 65535)
            {
                Console.Error.WriteLine("usage: LicenseServer <port>");
                return 2;
            }
            var listener = new HttpListener();
            listener.Prefixes.Add("http://localhost:" + port + "/");
            listener.Start();
            Console.WriteLine("Stand-in licence server on http://localhost:" + port + "/ (refuses everything). Ctrl+C ends it.");
            byte[] refusal = Encoding.UTF8.GetBytes("{\"error\":\"This stand-in licence server refuses every request.\"}");
            while (true)
            {
                var ctx = listener.GetContext();
                Console.WriteLine(ctx.Request.HttpMethod + " " + ctx.Request.Url.AbsolutePath + " -> 403");
                ctx.Response.StatusCode = 403;
                ctx.Response.ContentType = "application/json";
                ctx.Response.ContentLength64 = refusal.Length;
                ctx.Response.OutputStream.Write(refusal, 0, refusal.Length);
                ctx.Response.Close();
            }
        }
    }
}
