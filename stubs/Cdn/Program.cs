// Stands in for the launcher's CDN hosts (launcher.braberex.ru, launcher.example, downloads.example).
using System;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace BrabeRex.Lite.Stubs
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length == 3 && args[0] == "serve")
            {
                Serve(args[1], int.Parse(args[2]));
                return 0;
            }
            if (args.Length == 4 && args[0] == "sign")
            {
                return Sign(args[1], args[2], args[3]);
            }
            Console.Error.WriteLine("Usage: Cdn serve <site folder> <port>");
            Console.Error.WriteLine("       Cdn sign <manifest|addons> <plain.json> <signed.json>");
            return 2;
        }

        private static void Serve(string site, int port)
        {
            string root = Path.GetFullPath(site).TrimEnd(Path.DirectorySeparatorChar);
            var listener = new HttpListener();
            // This stub answers only on the loopback address over plain HTTP, reading the host
            // name from the first path segment. The real hosts answer under their own names.
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            Console.WriteLine("Serving " + root + " at http://127.0.0.1:" + port + "/");
            while (true)
            {
                try
                {
                    HttpListenerContext context = listener.GetContext();
                    ThreadPool.QueueUserWorkItem(state => Answer(context, root));
                }
                catch (HttpListenerException e)
                {
                    Console.WriteLine("listener: " + e.Message);
                }
            }
        }

        private static void Answer(HttpListenerContext context, string root)
        {
            HttpListenerRequest request = context.Request;
            HttpListenerResponse response = context.Response;
            int status = 404;
            try
            {
                string file = null;
                if (request.HttpMethod == "GET" || request.HttpMethod == "HEAD")
                {
                    file = Find(root, request.RawUrl);
                }
                else
                {
                    status = 405;
                    response.AddHeader("Allow", "GET, HEAD");
                }
                if (file == null)
                {
                    response.StatusCode = status;
                    response.ContentLength64 = 0;
                }
                else
                {
                    using (var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read))
                    {
                        long length = stream.Length;
                        long start = 0;
                        Match range = Regex.Match(request.Headers["Range"] ?? "", "^bytes=([0-9]{1,18})-$");
                        if (request.HttpMethod == "GET" && range.Success && long.Parse(range.Groups[1].Value) < length)
                        {
                            start = long.Parse(range.Groups[1].Value);
                            status = 206;
                            response.AddHeader("Content-Range", "bytes " + start + "-" + (length - 1) + "/" + length);
                        }
                        else
                        {
                            status = 200;
                        }
                        response.StatusCode = status;
                        response.ContentLength64 = length - start;
                        if (request.HttpMethod == "GET")
                        {
                            stream.Seek(start, SeekOrigin.Begin);
                            stream.CopyTo(response.OutputStream);
                        }
                    }
                }
                Console.WriteLine(request.HttpMethod + " " + request.RawUrl + " " + status);
                response.Close();
            }
            catch (Exception e)
            {
                Console.WriteLine(request.HttpMethod + " " + request.RawUrl + " " + status + " failed: " + e.Message);
                response.Abort();
            }
        }

        /// <summary>
        /// Maps /HOST/PATH to an existing file under root, or null. Each segment is unescaped on
        /// its own; empty, "." and ".." segments and separators inside a segment are refused.
        /// </summary>
        private static string Find(string root, string rawUrl)
        {
            string[] segments = rawUrl.Split('?')[0].Split('/');
            if (segments.Length < 3 || segments[0].Length != 0)
            {
                return null;
            }
            string path = root;
            for (int i = 1; i < segments.Length; i++)
            {
                string name = Uri.UnescapeDataString(segments[i]);
                if (name.Length == 0 || name == "." || name == ".." || name.IndexOf('/') >= 0 || name.IndexOf('\\') >= 0
                    || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
                {
                    return null;
                }
                path = Path.Combine(path, name);
            }
            path = Path.GetFullPath(path);
            return path.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.Ordinal) && File.Exists(path) ? path : null;
        }

        private static int Sign(string name, string plainPath, string signedPath)
        {
            if (name != "manifest" && name != "addons")
            {
                Console.Error.WriteLine("Key name must be manifest or addons.");
                return 2;
            }
            byte[] payload = File.ReadAllBytes(plainPath);
            string keyPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "keys", name + ".xml");
            using (RSA rsa = RSA.Create())
            {
                rsa.FromXmlString(File.ReadAllText(keyPath));
                byte[] signature = rsa.SignData(payload, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                string json = "{\"payload\": \"" + Convert.ToBase64String(payload) + "\", \"signature\": \"" + Convert.ToBase64String(signature) + "\"}\n";
                File.WriteAllText(signedPath, json, new UTF8Encoding(false));
            }
            return 0;
        }
    }
}
