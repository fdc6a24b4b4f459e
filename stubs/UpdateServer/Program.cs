// Stand-in for the update server: answers the updater's form posts (user, method, file) on an
// HttpListener. "manifest" sends <folder>/<user>.xml where it is kept, else lists the files in
// <folder>/<user> with their MD5; "file" sends one of them.
// Usage: UpdateServer.exe <folder> <url> <restart>
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;

namespace MelvoLix
{
    class Program
    {
        static void Main(string[] args)
        {
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(args[1]);
            listener.Start();
            Console.WriteLine("Listening on " + args[1]);

            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                string form = new StreamReader(context.Request.InputStream).ReadToEnd();
                Console.WriteLine(form);
                var fields = form.Split('&').Select(f => f.Split(new[] { '=' }, 2)).ToDictionary(f => f[0], f => f.Length > 1 ? WebUtility.UrlDecode(f[1]) : "");
                string userDir = Path.Combine(args[0], fields["user"]);

                byte[] body = new byte[0];
                if (fields["method"] == "manifest" && File.Exists(userDir + ".xml"))
                {
                    body = File.ReadAllBytes(userDir + ".xml");
                }
                else if (fields["method"] == "manifest")
                {
                    string[] files = fields["user"] != "" && Directory.Exists(userDir) ? Directory.GetFiles(userDir) : new string[0];
                    XElement manifest = new XElement("manifest",
                        files.Select(f => new XElement("file", new XElement("md5", GetMD5(f)), new XElement("name", Path.GetFileName(f)))),
                        new XElement("restart", args[2]));
                    body = Encoding.UTF8.GetBytes(manifest.ToString());
                }
                else if (fields["method"] == "file")
                {
                    body = File.ReadAllBytes(Path.Combine(userDir, fields["file"]));
                }
                else
                {
                    context.Response.StatusCode = 400;
                }
                context.Response.ContentLength64 = body.Length;
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }
        }

        static string GetMD5(string fileName)
        {
            byte[] hash = MD5.Create().ComputeHash(File.ReadAllBytes(fileName));
            return BitConverter.ToString(hash).Replace("-", "").ToLower();
        }
    }
}
