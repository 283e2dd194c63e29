/*
 * Stand-in for the licence pairing portal (not the real service): it answers every request with
 * 403 and a JSON error, so SystemAdmin's licence pairing always reports a refusal and no licence is
 * ever issued. Point LicenseServer in Zenvitor.SystemAdmin.json at the prefix it listens on.
 * Build and run: mcs stubs/LicenseServer/LicenseServer.cs && mono stubs/LicenseServer/LicenseServer.exe [prefix]
 */
using System;
using System.Net;
using System.Text;

internal static class LicenseServer
{
    private static void Main(string[] args)
    {
        string prefix = args.Length > 0 ? args[0] : "http://localhost:5087/";
        using (HttpListener listener = new HttpListener())
        {
            listener.Prefixes.Add(prefix);
            listener.Start();
            Console.WriteLine("Licence server stand-in refusing every request on " + prefix);
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                byte[] body = Encoding.UTF8.GetBytes("{\"error\":\"refused\"}");
                // The listener has already answered a malformed request (such as a POST without
                // a length) and closed the response itself.
                try
                {
                    context.Response.StatusCode = 403;
                    context.Response.ContentType = "application/json";
                    context.Response.OutputStream.Write(body, 0, body.Length);
                    context.Response.Close();
                }
                catch (ObjectDisposedException) { continue; }
                Console.WriteLine(context.Request.HttpMethod + " " + context.Request.Url.AbsolutePath + " -> 403");
            }
        }
    }
}
