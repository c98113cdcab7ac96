/*
 * Runs the built launcher as a process against a prepared HOME and checks how the start ends: its
 * exit code, what it prints, its log and the files it leaves. Where a test needs a server it
 * brings its own, either the stub server with real files or a list-only listener, and stops it in
 * finally.
 */
using System.Globalization;
using System.IO;
using Xunit;

namespace EcoChange.Tests
{
    /// <summary>
    /// Starts of the launcher that end in an error, or that take one of the rules' other branches.
    /// </summary>
    public class RunTests
    {
        /// <summary>
        /// Launcher.Run sets LANG and LC_ALL to C, so the launcher prints its neutral messages, and
        /// the expected text is read from the same resources in the invariant culture.
        /// </summary>
        static string Text(string key)
        {
            return Properties.Resources.ResourceManager.GetString(key, CultureInfo.InvariantCulture);
        }

        [Fact]
        public void NoCodeBaseEndsWithTheUrlErrorInANewLog()
        {
            string output;
            string home = Launcher.NewHome(new EcoChangeParam { CodeBase = "" });
            string log = Path.Combine(home, "EcoChange", "EcoChangeStart.log");
            // Text from an earlier start is left in the log, so the equality below proves the log
            // is started anew rather than appended to.
            File.WriteAllText(log, "the last start");

            int exitCode = Launcher.Run(home, out output);

            // 255 is the exit code these tests expect from a start that ends in an error, and 0
            // from one that reaches Java.
            Assert.Equal(255, exitCode);
            Assert.Contains(Text("URL_ERROR"), output);
            Assert.Equal(Text("URL_ERROR"), File.ReadAllText(log).Trim());
        }

        [Fact]
        public void ProxyPortThatIsNoNumberEndsTheLauncher()
        {
            string output;
            // The code base names a free port with no server behind it, and only the message about
            // the unparsable proxy port is expected.
            int exitCode = Launcher.Run(Launcher.NewHome(new EcoChangeParam
            {
                CodeBase = "http://127.0.0.1:" + Launcher.FreePort() + "/ecochange",
                ProxyHost = "127.0.0.1",
                ProxyPort = "abc"
            }), out output);

            Assert.Equal(255, exitCode);
            Assert.Contains("Problem with conversion of port : [abc]", output);
        }

        [Fact]
        public void UpToDateLibrariesAreNotDownloadedAgainAndChangedOnesAre()
        {
            string folder = Launcher.NewCodeBase();
            string codeBase, output;
            var server = Launcher.StartServer(folder, out codeBase);
            try
            {
                string home = Launcher.NewHome(new EcoChangeParam { CodeBase = codeBase });
                string a = Path.Combine(home, "EcoChange", "lib", "a.jar");
                string b = Path.Combine(home, "EcoChange", "lib", "b.jar");
                Assert.Equal(0, Launcher.Run(home, out output));
                var aTime = File.GetLastWriteTimeUtc(a);
                File.WriteAllText(Path.Combine(folder, "lib", "b.jar"), "library b, changed");
                // The time is pushed a minute ahead because the server's list gives times only to
                // the second, so a change made within the same second could list the same time as
                // before.
                File.SetLastWriteTime(Path.Combine(folder, "lib", "b.jar"), System.DateTime.Now.AddMinutes(1));

                Assert.Equal(0, Launcher.Run(home, out output));

                // The unchanged write time of a.jar shows it was not fetched again, while b.jar
                // now holds the new text.
                Assert.Equal(aTime, File.GetLastWriteTimeUtc(a));
                Assert.Equal("library b, changed", File.ReadAllText(b));
            }
            finally
            {
                server.Kill();
            }
        }

        [Fact]
        public void StartThatFailsEndsTheLauncher()
        {
            string folder = Launcher.NewCodeBase();
            string codeBase, output;
            var server = Launcher.StartServer(folder, out codeBase);
            try
            {
                // The code base is reachable and the Java path names no file, so the run is
                // expected to fail when the command is started.
                string home = Launcher.NewHome(new EcoChangeParam { CodeBase = codeBase, JavaPath = "/missing/bin/javaw" });

                Assert.Equal(255, Launcher.Run(home, out output));
                Assert.Contains("An error occurred during command execution.", output);
                // The log holds the error text, a blank line, and then the command line beginning
                // with the quoted Java path.
                Assert.Contains("execution.。\n\n\"/missing/bin/javaw\" ",
                    File.ReadAllText(Path.Combine(home, "EcoChange", "EcoChangeStart.log")));
            }
            finally
            {
                server.Kill();
            }
        }

        [Fact]
        public void ListedPathThatLeavesLibIsSkipped()
        {
            string codeBase;
            // The listed path climbs out of lib through a backslash, which MONO_IOMAP=all from
            // Launcher.Run lets act as a separator. The far-future time keeps the entry from being
            // passed over as up to date.
            var listener = Launcher.ServeList("<ClientLibs><ClientLib><Path>/lib/..\\x.jar</Path>"
                + "<LastModified>20990101000000</LastModified></ClientLib></ClientLibs>", out codeBase);
            try
            {
                string output;
                string home = Launcher.NewHome(new EcoChangeParam { CodeBase = codeBase });

                Assert.Equal(0, Launcher.Run(home, out output));
                Assert.Contains("Skip invalid library path : [/lib/..\\x.jar]", output);
                Assert.Empty(Directory.GetFiles(Path.Combine(home, "EcoChange", "lib")));
                Assert.False(File.Exists(Path.Combine(home, "EcoChange", "x.jar")));
            }
            finally
            {
                listener.Stop();
            }
        }

        [Fact]
        public void DownloadThatFailsEndsTheLauncherBeforeTheStart()
        {
            string codeBase, output;
            var listener = Launcher.ServeList("<ClientLibs><ClientLib><Path>/lib/missing.jar</Path>"
                + "<LastModified>20990101000000</LastModified></ClientLib></ClientLibs>", out codeBase);
            try
            {
                string home = Launcher.NewHome(new EcoChangeParam { CodeBase = codeBase });
                // ServeList answers 404 to the library, so the run must fail before Java is
                // started and leave no partial file behind.
                Assert.Equal(255, Launcher.Run(home, out output));
                Assert.Contains("(404) Not Found", output);
                Assert.DoesNotContain("Starting EcoChange.", output);
                Assert.False(File.Exists(Path.Combine(home, "EcoChange", "lib", "missing.jar")));

                // This home path is a new empty folder with the Java path under it, so the
                // launcher asks for the runtime zip, which the list-only server also answers with
                // 404.
                string homePath = Launcher.NewFolder();
                string javaPath = Path.Combine(homePath, "jre-min", "bin", "javaw");
                Assert.Equal(255, Launcher.Run(Launcher.NewHome(new EcoChangeParam
                {
                    CodeBase = codeBase,
                    HomePath = homePath,
                    JavaPath = javaPath
                }), out output));
                Assert.Contains(codeBase + "/jre/jre-min.zip:Not Found", output);
            }
            finally
            {
                listener.Stop();
            }
        }
    }
}
