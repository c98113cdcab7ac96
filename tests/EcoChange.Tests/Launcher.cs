using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace EcoChange.Tests
{
    /// <summary>
    /// Starts the built launcher, and the code base server of stubs/, as processes under mono.
    /// </summary>
    static class Launcher
    {
        public static readonly string BinDir = AppDomain.CurrentDomain.BaseDirectory;

        public static string NewFolder()
        {
            string folder = Path.Combine(Path.GetTempPath(), "ecochange-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>
        /// A code base folder with two libraries and a plugin.
        /// </summary>
        public static string NewCodeBase()
        {
            string folder = NewFolder();
            Directory.CreateDirectory(Path.Combine(folder, "lib"));
            Directory.CreateDirectory(Path.Combine(folder, "plugins"));
            File.WriteAllText(Path.Combine(folder, "lib", "a.jar"), "library a");
            File.WriteAllText(Path.Combine(folder, "lib", "b.jar"), "library b");
            File.WriteAllText(Path.Combine(folder, "plugins", "p.jar"), "plugin p");
            return folder;
        }

        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// Starts EcoChangeServer on the folder and returns its code base URL once it listens.
        /// </summary>
        public static Process StartServer(string folder, out string codeBase)
        {
            int port = FreePort();
            var server = Process.Start(new ProcessStartInfo("mono",
                "\"" + Path.Combine(BinDir, "EcoChangeServer.exe") + "\" \"" + folder + "\" " + port)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            });
            server.StandardOutput.ReadLine();
            codeBase = "http://127.0.0.1:" + port + "/ecochange";
            return server;
        }

        /// <summary>
        /// An HTTP server on 127.0.0.1 that answers the launcher's list request with the list, and 404 to every other.
        /// </summary>
        public static HttpListener ServeList(string list, out string codeBase)
        {
            int port = FreePort();
            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            new Thread(() =>
            {
                byte[] body = Encoding.UTF8.GetBytes(list);
                while (listener.IsListening)
                {
                    var context = listener.GetContext();
                    if (context.Request.Url.AbsolutePath.EndsWith("/" + ProgramConst.DEFAULT_LIB_ACTION))
                    {
                        context.Response.OutputStream.Write(body, 0, body.Length);
                    }
                    else
                    {
                        context.Response.StatusCode = 404;
                    }
                    context.Response.Close();
                }
            }) { IsBackground = true }.Start();
            codeBase = "http://127.0.0.1:" + port + "/ecochange";
            return listener;
        }

        /// <summary>
        /// A new HOME whose EcoChange folder holds the parameter file, written as the program writes it.
        /// The home path is that folder; the Java path is the stand-in unless the test sets another.
        /// </summary>
        public static string NewHome(EcoChangeParam param)
        {
            string home = NewFolder();
            string appDir = Path.Combine(home, "EcoChange");
            Directory.CreateDirectory(appDir);
            param.HomePath = param.HomePath ?? appDir;
            param.JavaPath = param.JavaPath ?? Path.Combine(BinDir, "javaw.exe");
            EcoChangeParamManager.WriteParam(Path.Combine(appDir, "EcoChangeParam.xml"), param);
            return home;
        }

        /// <summary>
        /// Runs the launcher with HOME set, no standard input and the neutral culture.
        /// </summary>
        public static int Run(string home, out string output)
        {
            var info = new ProcessStartInfo("mono", "\"" + Path.Combine(BinDir, "EcoChangeStart.exe") + "\"")
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true
            };
            info.EnvironmentVariables["HOME"] = home;
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            info.EnvironmentVariables["LANG"] = "C";
            info.EnvironmentVariables["LC_ALL"] = "C";
            using (var launcher = Process.Start(info))
            {
                launcher.StandardInput.Close();
                output = launcher.StandardOutput.ReadToEnd();
                if (!launcher.WaitForExit(120000))
                {
                    launcher.Kill();
                }
                return launcher.ExitCode;
            }
        }

        /// <summary>
        /// The launcher ends right after starting Java, so the stand-in's log is waited for.
        /// </summary>
        public static string[] WaitForLines(string file)
        {
            for (int i = 0; i < 100 && !File.Exists(file); i++)
            {
                Thread.Sleep(200);
            }
            Thread.Sleep(200);
            return File.ReadAllLines(file);
        }
    }

    /// <summary>
    /// An HTTP proxy on 127.0.0.1 that asks for Basic credentials and sends each request on to a
    /// code base server, whatever host the request names.
    /// </summary>
    public sealed class TestProxy : IDisposable
    {
        readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        readonly Uri target;
        public readonly List<string> Requests = new List<string>();

        public TestProxy(string codeBase)
        {
            target = new Uri(codeBase);
            listener.Start();
            new Thread(Accept) { IsBackground = true }.Start();
        }

        public int Port { get { return ((IPEndPoint)listener.LocalEndpoint).Port; } }

        void Accept()
        {
            try
            {
                while (true)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    ThreadPool.QueueUserWorkItem(_ => Serve(client));
                }
            }
            catch (SocketException)
            {
                // stopped
            }
        }

        void Serve(TcpClient client)
        {
            using (client)
            {
                NetworkStream stream = client.GetStream();
                string[] lines;
                while ((lines = ReadHead(stream)) != null)
                {
                    string auth = lines.FirstOrDefault(l => l.StartsWith("Proxy-Authorization:", StringComparison.OrdinalIgnoreCase));
                    lock (Requests)
                    {
                        Requests.Add(lines[0] + " " + auth);
                    }
                    if (auth == null)
                    {
                        // The connection stays open for the request with credentials.
                        string answer = "HTTP/1.1 407 Proxy Authentication Required\r\n"
                            + "Proxy-Authenticate: Basic realm=\"proxy\"\r\nContent-Length: 0\r\n\r\n";
                        stream.Write(Encoding.ASCII.GetBytes(answer), 0, answer.Length);
                        continue;
                    }
                    string[] requestLine = lines[0].Split(' ');
                    using (var server = new TcpClient(target.Host, target.Port))
                    {
                        string request = requestLine[0] + " " + new Uri(requestLine[1]).PathAndQuery + " HTTP/1.1\r\n"
                            + "Host: " + target.Authority + "\r\nConnection: close\r\n\r\n";
                        server.GetStream().Write(Encoding.ASCII.GetBytes(request), 0, request.Length);
                        server.GetStream().CopyTo(stream);
                    }
                    return;
                }
            }
        }

        static string[] ReadHead(NetworkStream stream)
        {
            var head = new StringBuilder();
            while (!head.ToString().EndsWith("\r\n\r\n"))
            {
                int b = stream.ReadByte();
                if (b < 0)
                {
                    return null;
                }
                head.Append((char)b);
            }
            return head.ToString().Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
        }

        public void Dispose()
        {
            listener.Stop();
        }
    }
}
