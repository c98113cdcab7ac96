/*
 * Stand-in for the EcoChange code base server, for trying the launcher where the real one can't
 * be had. Started as "EcoChangeServer <folder> <port>", it serves http://127.0.0.1:<port>/ecochange/
 * from <folder> until stopped:
 *   /ecochange/<list>            the list of the files in <folder>/lib and <folder>/plugins
 *   /ecochange/lib/<file>        a file of <folder>/lib (likewise plugins/<file>)
 *   /ecochange/jre/jre-min.zip   a zip whose entry bin/javaw is the Java stand-in beside this server
 * Every file answer carries Last-Modified, and a path that names nothing answers 404.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;

namespace EcoChangeServer
{
    static class Program
    {
        const string ROOT = "ecochange";
        static readonly string[] FOLDERS = { "lib", "plugins" };

        static void Main(string[] args)
        {
            string folder = Path.GetFullPath(args[0]);
            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + args[1] + "/");
            listener.Start();
            Console.WriteLine("Serving " + folder + " at http://127.0.0.1:" + args[1] + "/" + ROOT);
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                try
                {
                    Answer(folder, context.Request, context.Response);
                }
                catch (Exception e)
                {
                    Console.WriteLine(e.Message);
                    context.Response.StatusCode = 500;
                }
                Console.WriteLine(context.Request.HttpMethod + " " + context.Request.RawUrl + " " + context.Response.StatusCode);
                context.Response.Close();
            }
        }

        static void Answer(string folder, HttpListenerRequest request, HttpListenerResponse response)
        {
            // A code base ending in "/" gives a double slash, which reads as one.
            string[] segs = request.Url.AbsolutePath.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
            response.StatusCode = 404;
            if (segs.Length < 2 || segs[0] != ROOT)
            {
                return;
            }
            if (segs.Length == 2)
            {
                Send(response, Encoding.UTF8.GetBytes(List(folder).ToString()), DateTime.UtcNow);
            }
            else if (segs.Length == 3 && segs[1] == "jre" && segs[2] == "jre-min.zip")
            {
                string javaw = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "javaw.exe");
                Send(response, JreZip(javaw), File.GetLastWriteTimeUtc(javaw));
            }
            else if (segs.Length == 3 && FOLDERS.Contains(segs[1]))
            {
                string file = Path.Combine(folder, segs[1], segs[2]);
                if (segs[2] != ".." && File.Exists(file))
                {
                    Send(response, File.ReadAllBytes(file), File.GetLastWriteTimeUtc(file));
                }
            }
        }

        static void Send(HttpListenerResponse response, byte[] body, DateTime lastModifiedUtc)
        {
            response.StatusCode = 200;
            response.AddHeader("Last-Modified", lastModifiedUtc.ToString("R"));
            response.ContentLength64 = body.Length;
            response.OutputStream.Write(body, 0, body.Length);
        }

        /// <summary>
        /// The list that the launcher reads, made anew from the files at each request.
        /// </summary>
        static XDocument List(string folder)
        {
            var libs = new XElement("ClientLibs");
            foreach (string name in FOLDERS)
            {
                string dir = Path.Combine(folder, name);
                if (!Directory.Exists(dir))
                {
                    continue;
                }
                foreach (string file in Directory.GetFiles(dir).OrderBy(f => f))
                {
                    libs.Add(new XElement("ClientLib",
                        new XElement("Path", "/" + name + "/" + Path.GetFileName(file)),
                        new XElement("LastModified", File.GetLastWriteTime(file).ToString("yyyyMMddHHmmss")),
                        new XElement("FileSize", new FileInfo(file).Length),
                        new XElement("FileHash", Hash(file))));
                }
            }
            return new XDocument(libs);
        }

        static string Hash(string file)
        {
            using (var sha = SHA512.Create())
            {
                return BitConverter.ToString(sha.ComputeHash(File.ReadAllBytes(file))).ToLower().Replace("-", "");
            }
        }

        static byte[] JreZip(string javaw)
        {
            using (var memory = new MemoryStream())
            {
                using (var zip = new ZipArchive(memory, ZipArchiveMode.Create, true))
                using (var entry = zip.CreateEntry("bin/javaw").Open())
                {
                    byte[] bytes = File.ReadAllBytes(javaw);
                    entry.Write(bytes, 0, bytes.Length);
                }
                return memory.ToArray();
            }
        }
    }
}
