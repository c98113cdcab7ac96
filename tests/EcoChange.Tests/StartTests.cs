using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Xunit;

namespace EcoChange.Tests
{
    /// <summary>
    /// One start of the launcher with the bundled Java path, a code base that only the proxy can
    /// reach, proxy settings and a library in lib/ that the code base no longer lists.
    /// </summary>
    public sealed class FullStart : IDisposable
    {
        public readonly string CodeBaseFolder = Launcher.NewCodeBase();
        public readonly string AppDir;
        /// <summary>
        /// Exit code and output are stored because the launcher runs only once, in the constructor,
        /// for all tests of the class.
        /// </summary>
        public readonly int ExitCode;
        public readonly string Output;
        public readonly TestProxy Proxy;
        readonly Process server;

        public FullStart()
        {
            string codeBase;
            server = Launcher.StartServer(CodeBaseFolder, out codeBase);
            Proxy = new TestProxy(codeBase);
            // The code base ends in a slash. The command line is expected to carry it without the
            // slash, while the proxied requests keep a double slash.
            string home = Launcher.NewHome(new EcoChangeParam
            {
                CodeBase = "http://ecochange.test/ecochange/",
                Locale = "ja",
                UIScale = "1.3",
                JavaParam = "-Xmx512m",
                OtherParam = "extra=1",
                ProxyHost = "127.0.0.1",
                ProxyPort = Proxy.Port.ToString(),
                ProxyUser = "user",
                ProxyPassword = "secret"
            });
            AppDir = Path.Combine(home, "EcoChange");
            var param = EcoChangeParamManager.ReadParam(Path.Combine(AppDir, "EcoChangeParam.xml"));
            // The Java path depends on AppDir, which exists only once NewHome has made the home,
            // so the file is read back, changed and written again. The backslashes rely on
            // MONO_IOMAP set by Launcher.Run.
            param.JavaPath = AppDir + @"\jre-min\bin\javaw";
            EcoChangeParamManager.WriteParam(Path.Combine(AppDir, "EcoChangeParam.xml"), param);
            Directory.CreateDirectory(Path.Combine(AppDir, "lib"));
            // The server does not list this library, and it is expected afterwards under oldLib
            // instead of lib.
            File.WriteAllText(Path.Combine(AppDir, "lib", "old.jar"), "old library");

            string output;
            ExitCode = Launcher.Run(home, out output);
            Output = output;
        }

        public void Dispose()
        {
            Proxy.Dispose();
            server.Kill();
        }
    }

    public class StartTests : IClassFixture<FullStart>
    {
        readonly FullStart start;

        public StartTests(FullStart start)
        {
            this.start = start;
        }

        [Fact]
        public void StartsTheClientWithItsCommandLine()
        {
            string[] args = Launcher.WaitForLines(Path.Combine(start.AppDir, "jre-min", "bin", "javaw.log"));

            Assert.Equal(0, start.ExitCode);
            string home = start.AppDir;
            // The arguments are compared in exact order. The password appears in clear here, while
            // the log below must show it masked.
            Assert.Equal(new[] {
                "-Xmx512m", "-Djdk.http.auth.tunneling.disabledSchemes=",
                "-Dhttp.proxyHost=127.0.0.1", "-Dhttps.proxyHost=127.0.0.1",
                "-Dhttp.proxyPort=" + start.Proxy.Port, "-Dhttps.proxyPort=" + start.Proxy.Port,
                "-Dhttp.proxyUser=user", "-Dhttps.proxyUser=user",
                "-Dhttp.proxyPassword=secret", "-Dhttps.proxyPassword=secret",
                "-Dsun.java2d.uiScale=1.3",
                "-cp", home + @"\lib\*;" + home + @"\plugins\*",
                ProgramConst.APP_CLASS, "startby=setup", "ecochange.home=" + home, "locale=ja",
                "codebase=http://ecochange.test/ecochange", "extra=1" }, args);
            string log = File.ReadAllText(Path.Combine(home, "EcoChangeStart.log"));
            Assert.Contains("-Dhttp.proxyPassword=********", log);
            Assert.DoesNotContain("secret", log);
        }

        [Fact]
        public void DownloadsAndUnpacksTheJavaRuntime()
        {
            Assert.True(File.Exists(Path.Combine(start.AppDir, "jre-min", "bin", "javaw")));
            Assert.False(File.Exists(Path.Combine(start.AppDir, "jre-min.zip")));
            var param = EcoChangeParamManager.ReadParam(Path.Combine(start.AppDir, "EcoChangeParam.xml"));
            Assert.False(string.IsNullOrEmpty(param.JreLastModified));
            // The password read back is the clear one, even though the file was written again to
            // store the runtime time.
            Assert.Equal("secret", param.ProxyPassword);
        }

        [Fact]
        public void DownloadsTheListedLibrariesAndMovesTheOthersAway()
        {
            foreach (string file in new[] { @"lib/a.jar", @"lib/b.jar", @"plugins/p.jar" })
            {
                Assert.Equal(File.ReadAllText(Path.Combine(start.CodeBaseFolder, file)),
                    File.ReadAllText(Path.Combine(start.AppDir, file)));
            }
            Assert.False(File.Exists(Path.Combine(start.AppDir, "lib", "old.jar")));
            Assert.Equal("old library", File.ReadAllText(Path.Combine(start.AppDir, "oldLib", "old.jar")));
        }

        [Fact]
        public void DownloadsThroughTheProxyWithItsCredentials()
        {
            string credentials = "Proxy-Authorization: Basic " + Convert.ToBase64String(Encoding.ASCII.GetBytes("user:secret"));
            string[] requests;
            // The proxy adds to this list from its own threads, so the list is read under the same
            // lock.
            lock (start.Proxy.Requests)
            {
                // A request without credentials is recorded with nothing after its request line
                // and answered 407, so filtering on the header keeps only the requests that were
                // forwarded.
                requests = start.Proxy.Requests.Where(r => r.EndsWith(credentials)).ToArray();
            }
            // The double slash comes from the code base's trailing slash joined to paths that
            // begin with a slash.
            Assert.Contains(requests, r => r.StartsWith("GET http://ecochange.test/ecochange//jre/jre-min.zip "));
            Assert.Contains(requests, r => r.StartsWith("GET http://ecochange.test/ecochange//clientLibs "));
            Assert.Contains(requests, r => r.StartsWith("GET http://ecochange.test/ecochange//lib/a.jar "));
        }
    }
}
