/*
 * Stand-in for the product update server (not the real service). It publishes a local folder:
 * every <folder>/<slug>/<installer>.exe is listed in updates.json (schema 1, channel "stable") with
 * its file version, size and SHA-256, and is served from <slug>/<installer>.exe. Point
 * ProductUpdates in Zenvitor.SystemAdmin.json at the prefix it listens on.
 * Build and run: mcs stubs/UpdateServer/UpdateServer.cs -r:System.Web.Extensions && mono stubs/UpdateServer/UpdateServer.exe folder [prefix]
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

/// <summary>
/// Serves a local folder over HttpListener. A request for updates.json gets a JSON catalog built by
/// Catalog, which gives the file version, size and uppercase hex SHA-256 of each .exe one folder
/// below the root. A request for slug/file gets that file's bytes through Send, and any other path
/// gets 404.
/// </summary>
internal static class UpdateServer
{
    private static void Main(string[] args)
    {
        string folder = Path.GetFullPath(args[0]);
        string prefix = args.Length > 1 ? args[1] : "http://localhost:5088/downloads/produtos/";
        using (HttpListener listener = new HttpListener())
        {
            listener.Prefixes.Add(prefix);
            listener.Start();
            Console.WriteLine("Update server stand-in publishing " + folder + " on " + prefix);
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                string path = context.Request.Url.AbsolutePath.Substring(new Uri(prefix).AbsolutePath.Length);
                string[] parts = path.Split('/');
                try
                {
                    if (path == "updates.json") Send(context, Encoding.UTF8.GetBytes(Catalog(folder)), "application/json");
                    else if (parts.Length == 2 && parts.All(p => p.Length > 0 && p.IndexOfAny(Path.GetInvalidFileNameChars()) < 0 && p != "..")
                        && File.Exists(Path.Combine(folder, parts[0], parts[1])))
                        Send(context, File.ReadAllBytes(Path.Combine(folder, parts[0], parts[1])), "application/octet-stream");
                    else { context.Response.StatusCode = 404; context.Response.Close(); }
                }
                catch (Exception ex) when (ex is HttpListenerException || ex is ObjectDisposedException) { continue; }
                Console.WriteLine(context.Request.HttpMethod + " /" + path + " -> " + context.Response.StatusCode);
            }
        }
    }

    private static string Catalog(string folder)
    {
        var packages = Directory.GetDirectories(folder).SelectMany(slug => Directory.GetFiles(slug, "*.exe").Select(file => new
        {
            slug = Path.GetFileName(slug),
            version = FileVersionInfo.GetVersionInfo(file).FileVersion ?? "0.0.0",
            filename = Path.GetFileName(file),
            sha256 = Hash(file),
            size = new FileInfo(file).Length,
            channel = "stable",
            notes = ""
        })).ToArray();
        return new JavaScriptSerializer().Serialize(new { schema = 1, packages });
    }

    private static string Hash(string file)
    {
        using (var sha = SHA256.Create())
        using (var stream = File.OpenRead(file))
            return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "");
    }

    private static void Send(HttpListenerContext context, byte[] body, string type)
    {
        context.Response.ContentType = type;
        context.Response.ContentLength64 = body.Length;
        context.Response.OutputStream.Write(body, 0, body.Length);
        context.Response.Close();
    }
}
