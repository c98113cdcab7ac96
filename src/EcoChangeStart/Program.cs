/*
 * Console launcher that prepares a working folder, reads the settings file, updates the Java
 * runtime and library jars from the configured code base, and then starts the Java client and
 * exits. Main runs these steps in order: settings, optional settings window, DownloadJre,
 * DownloadLibs, CalcAppClass, command line. Downloads use WebClient's async methods but run one at
 * a time: preDownload resets the shared static progress fields, and waitDownload polls until
 * DownloadCompletedCallback marks completion. Most failures print a message, wait for a key and
 * end the process with exit code -1.
 */
using EcoChange;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Cache;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Windows.Forms;
using System.Xml.Linq;

namespace EcoChangeStart
{
    static class Program
    {
        /// <summary>
        /// Total size from the latest progress event, reused for the final 100% line.
        /// </summary>
        static long totalbyte = 0;
        /// <summary>
        /// Unix milliseconds of the last progress print. preDownload sets it to the start time, so
        /// the first line appears no sooner than 500 ms after the start.
        /// </summary>
        static long unixTimeMilliseconds = 0;
        /// <summary>
        /// Set only by DownloadCompletedCallback and polled by waitDownload. preDownload clears it
        /// before each download.
        /// </summary>
        static bool completeDownload = false;
        /// <summary>
        /// True once a progress line has been printed for the current download, so the completion
        /// callback only completes a line that exists.
        /// </summary>
        static bool viewDownloadState = false;
        /// <summary>
        /// Error of the last finished download, rethrown by waitDownload.
        /// </summary>
        static Exception downloadError = null;
        /// <summary>
        /// Text printed in front of each progress figure.
        /// </summary>
        static string preMessage = "";

        [STAThread]
        static void Main(string[] args)
        {

            // Catch-all for the whole start-up. An exception not handled further in, such as a
            // failed library download or a malformed library list, ends here with exit code -1.
            try
            {
                // Validate server certificates for all secure connections
                System.Net.ServicePointManager.ServerCertificateValidationCallback =
                                          new RemoteCertificateValidationCallback(OnRemoteCertificateValidationCallback);

                var defaultTraceListener = (DefaultTraceListener)Trace.Listeners["Default"];
                Console.WriteLine("EcoChange start up version " + EcoChange.ProgramConst.VERSION);
                // The trailing backslash added next lets later code append file and folder names
                // directly.
                string stCurrentDir = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                stCurrentDir = stCurrentDir + @"\" + EcoChange.ProgramConst.APP_FOLDER + @"\";

                if (!Directory.Exists(stCurrentDir))
                {
                    // Create folder if it does not exist
                    Console.WriteLine("Create current folder : " + stCurrentDir);
                    Directory.CreateDirectory(stCurrentDir);
                }
                else
                {
                    Console.WriteLine("Current folder : " + stCurrentDir);
                }

                // ログファイル削除
                try
                {
                    // The old log is deleted before the trace listener is pointed at it, so each
                    // start writes a new log. A failed delete only pauses, then start-up
                    // continues.
                    FileInfo fileInfo = new FileInfo(stCurrentDir + EcoChange.ProgramConst.LOG_FILE_NAME);
                    if (fileInfo.Exists)
                    {
                        Console.WriteLine("Delete log file : " + EcoChange.ProgramConst.LOG_FILE_NAME);
                        fileInfo.Delete();
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine("例外メッセージ --> " + ex.Message);
                    Console.WriteLine("Press any key.");
                    Console.ReadLine();
                }

                // ログファイルの作成
                defaultTraceListener.LogFileName = stCurrentDir + EcoChange.ProgramConst.LOG_FILE_NAME;

                // The settings file stays in the profile folder even when HomePath later moves the
                // download folder somewhere else.
                string stParamFilePath = stCurrentDir + EcoChange.ProgramConst.PARAM_FILE_NAME;

                // 共通パラメータファイルを読込
                Console.WriteLine("Read configuration file.");
                var param = EcoChange.EcoChangeParamManager.ReadParam(stParamFilePath);
                // Code base before any edit in the settings window. DownloadLibs compares it with
                // the current value to decide whether to offer deleting the old jars.
                string bfCodeBase = param.CodeBase;

                // パラメータファイルが存在しない場合かShiftキーが押されている場合は設定画面を開く
                // Opens the configuration screen if the parameter file does not exist or the Shift key is pressed
                if (!File.Exists(stParamFilePath) || (Control.ModifierKeys & Keys.Shift) == Keys.Shift)
                {
                    Console.WriteLine("Opens a settings window.");
                    // 設定画面から以下パラメータ以外更新しない
                    string jreLastModifiedBACKUP = param.JreLastModified;

                    // window show
                    ShowParamFileWindow(stCurrentDir);

                    // The file is read again after the modal window closes. The JreLastModified
                    // value from before the window is then put back into both the object and the
                    // file, so the window does not change when the JRE counts as downloaded.
                    param = EcoChange.EcoChangeParamManager.ReadParam(stParamFilePath);
                    param.JreLastModified = jreLastModifiedBACKUP;

                    EcoChange.EcoChangeParamManager.WriteJreLastModified(stParamFilePath,
                    jreLastModifiedBACKUP);
                }

                // LIB_ACTION 指定がない場合規定値を設定する
                if (string.IsNullOrEmpty(param.LibAction))
                {
                    // LibAction names the library list that DownloadLibs requests under the code
                    // base.
                    param.LibAction = EcoChange.ProgramConst.DEFAULT_LIB_ACTION;
                }

                // 設定ファイルがない場合はここでエラー
                if (string.IsNullOrEmpty(param.CodeBase))
                {
                    WriteConsoleWithDebug(EcoChange.ResourceManager.get("URL_ERROR"));
                    Console.WriteLine(EcoChange.ResourceManager.get("PRESS_ANY_KEY"));
                    Console.ReadLine();
                    // A settings file without a code base stops here. This includes a file just
                    // created from defaults by WriteJreLastModified above.
                    Environment.Exit(-1);
                }

                // カレントディレクトリ
                if (!string.IsNullOrEmpty(param.HomePath))
                {
                    // ホームディレクトリが指定されている場合はそれを用いる
                    stCurrentDir = param.HomePath;
                }

                // 最後に'\'(Linuxの場合'/')を連結してなければ連結
                string lastChar = stCurrentDir.Substring(stCurrentDir.Length - 1, 1);
                // Example: a HomePath of D:\eco becomes D:\eco\. A value already ending in / is
                // kept, and later steps still append backslashes to it.
                if (!lastChar.Equals(@"\") && !lastChar.Equals(@"/"))
                {
                    stCurrentDir = stCurrentDir + @"\";
                }

                // Lib格納場所
                if (!Directory.Exists(stCurrentDir))
                {
                    // Only this folder is created here. lib, plugins and jre-min below it are
                    // created by the download steps.
                    Directory.CreateDirectory(stCurrentDir);
                }

                // javaをダウンロードが必要であればダウンロード
                DownloadJre(stParamFilePath, stCurrentDir, param);

                // 最新のlibを取得する
                DownloadLibs(stCurrentDir, param, bfCodeBase);

                // AppClass
                CalcAppClass(param);

                // Parts are separated by trailing spaces. With JavaParam -Xmx512m, no proxy and
                // scale 1.3, the result is -Xmx512m -Djdk.http.auth.tunneling.disabledSchemes=""
                // -Dsun.java2d.uiScale=1.3 followed by a space.
                StringBuilder javaParam = new StringBuilder();
                if (!string.IsNullOrEmpty(param.JavaParam))
                {
                    javaParam.Append(param.JavaParam).Append(" ");
                }
                javaParam.Append(CreateProxyJavaParam(param));
                javaParam.Append(@"-Dsun.java2d.uiScale=").Append(param.UIScale).Append(" ");

                // Snowflakeのみの場合、codeBaseの最後がディレクトリで終わるとうまく動作しない
                // If only Snowflake is used, it will not work properly if the last part of codeBase ends with a directory
                string codeBase = param.CodeBase;
                // Only a single trailing slash is removed.
                if (codeBase.EndsWith("/"))
                {
                    codeBase = codeBase.Substring(0, codeBase.Length - 1);
                }

                string commandStr = "\"" + param.JavaPath + "\"";
                // The classpath holds Java wildcard entries for lib\* and plugins\* under the
                // download folder, quoted as one argument. ecochange.home gets HomePath as
                // configured, which is empty when the profile folder is used.
                string commandArg = javaParam.ToString() + @" -cp """ + stCurrentDir +
                   @"lib\*;" + stCurrentDir + @"plugins\*"" " + param.AppClass + @" startby=setup ecochange.home=" + param.HomePath +
                   @" locale=" + param.Locale + @" codebase=" + codeBase + @" " + param.OtherParam;
                // The command line contains the decrypted proxy password from
                // CreateProxyJavaParam. The logged copy replaces every occurrence of it with
                // asterisks.
                string logArg = string.IsNullOrEmpty(param.ProxyPassword)
                    ? commandArg : commandArg.Replace(param.ProxyPassword, "********");
                try
                {
                    Trace.WriteLine(commandStr + " " + logArg);
                    Console.WriteLine("Starting EcoChange.");
                    // The Java process is not waited for. Main exits with 0 right after a
                    // successful start.
                    Process.Start(param.JavaPath, commandArg);
                }
                catch (Exception e)
                {
                    Trace.WriteLine(string.Format("An error occurred during command execution.。\n\n{0}\n", commandStr + " " + logArg));
                    Trace.WriteLine(e.Message + " \nException caught.");
                    Console.WriteLine("An error occurred during command execution.。\n\n{0}\n", commandStr + " " + logArg);
                    Console.WriteLine("{0} \nException caught.", e.Message);
                    Console.WriteLine("Press any key.");
                    Console.ReadLine();
                    Environment.Exit(-1);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("例外メッセージ --> " + ex.Message);
                Console.WriteLine("Press any key.");
                Console.ReadLine();
                Environment.Exit(-1);
            }

            Environment.Exit(0);
        }

        /// <summary>
        /// Show the settings window. Kept apart from Main so that Main runs where WPF is missing.
        /// </summary>
        /// <param name="stCurrentDir"></param>
        private static void ShowParamFileWindow(string stCurrentDir)
        {
            var window = new MakeParamFileWindow(stCurrentDir)
            {
                WindowStartupLocation = System.Windows.WindowStartupLocation.CenterScreen,
                Title = "EcoChange version : " + EcoChange.ProgramConst.VERSION
            };
            // ShowDialog blocks until the window closes, which is what lets Main read the settings
            // file again straight afterwards.
            window.ShowDialog();
        }

        /// <summary>
        /// Create the -D parameter needed for the case where proxy is used.
        /// </summary>
        /// <param name="param"></param>
        /// <returns></returns>
        private static string CreateProxyJavaParam(EcoChange.EcoChangeParam param)
        {
            // The empty disabledSchemes value lifts the JDK's default block on Basic proxy
            // authentication for HTTPS tunnels.
            StringBuilder javaParam = new StringBuilder();
            // It does not work correctly unless you have previously set this attribute.
            javaParam.Append(@"-Djdk.http.auth.tunneling.disabledSchemes=""""" + " ");
            // Each non-empty field is passed for both http and https, and empty fields are left
            // out. Host proxy with port 8080 gives -Dhttp.proxyHost=proxy -Dhttps.proxyHost=proxy
            // -Dhttp.proxyPort=8080 -Dhttps.proxyPort=8080, each followed by a space.
            if (!string.IsNullOrEmpty(param.ProxyHost))
            {
                javaParam.Append(@"-Dhttp.proxyHost=").Append(param.ProxyHost).Append(" ");
                javaParam.Append(@"-Dhttps.proxyHost=").Append(param.ProxyHost).Append(" ");
            }
            if (!string.IsNullOrEmpty(param.ProxyPort))
            {
                javaParam.Append(@"-Dhttp.proxyPort=").Append(param.ProxyPort).Append(" ");
                javaParam.Append(@"-Dhttps.proxyPort=").Append(param.ProxyPort).Append(" ");
            }
            if (!string.IsNullOrEmpty(param.ProxyUser))
            {
                javaParam.Append(@"-Dhttp.proxyUser=").Append(param.ProxyUser).Append(" ");
                javaParam.Append(@"-Dhttps.proxyUser=").Append(param.ProxyUser).Append(" ");
            }
            if (!string.IsNullOrEmpty(param.ProxyPassword))
            {
                javaParam.Append(@"-Dhttp.proxyPassword=").Append(param.ProxyPassword).Append(" ");
                javaParam.Append(@"-Dhttps.proxyPassword=").Append(param.ProxyPassword).Append(" ");
            }

            return javaParam.ToString();
        }

        /// <summary>
        /// Create WebProxy for file download.
        /// </summary>
        /// <param name="param"></param>
        /// <returns></returns>
        private static WebProxy CreateWebProxy(EcoChange.EcoChangeParam param)
        {
            // Returns null when no host is set. Callers then leave WebClient's and the request's
            // own proxy setting unchanged.
            WebProxy webproxy = null;
            if (!string.IsNullOrEmpty(param.ProxyHost))
            {
                if (!string.IsNullOrEmpty(param.ProxyPort))
                {
                    try
                    {
                        // The port text must convert to an Int32. "8080" works, while "80a" or an
                        // overflowing number ends the process with -1 after a key press.
                        webproxy = new WebProxy(param.ProxyHost, Convert.ToInt32(param.ProxyPort));
                    }
                    catch (Exception ex)
                    {
                        WriteConsoleWithDebug("Problem with conversion of port : [" + param.ProxyPort + "]");
                        WriteConsoleWithDebug(ex.Message);
                        Console.WriteLine(EcoChange.ResourceManager.get("PRESS_ANY_KEY"));
                        Console.ReadLine();
                        Environment.Exit(-1);
                    }
                }
                else
                {
                    webproxy = new WebProxy(param.ProxyHost);
                }
            }
            // Credentials are set only when both user and password are present. A user alone is
            // ignored here, although CreateProxyJavaParam still passes it to Java.
            if (webproxy != null && !string.IsNullOrEmpty(param.ProxyUser) && !string.IsNullOrEmpty(param.ProxyPassword))
            {
                webproxy.Credentials = new NetworkCredential(param.ProxyUser, param.ProxyPassword);
            }
            return webproxy;
        }

        /// <summary>
        /// Initialize to compare download byte counts
        /// </summary>
        private static void preDownload()
        {
            // Must run before each DownloadFileAsync. If completeDownload were not cleared,
            // waitDownload would return at once with the previous download's result.
            viewDownloadState = false;
            completeDownload = false;
            downloadError = null;
            unixTimeMilliseconds = System.DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        }

        /// <summary>
        /// Waiting until the download is complete, then throw its error if it failed
        /// </summary>
        private static void waitDownload()
        {
            // There is no timeout. The loop ends only when DownloadCompletedCallback sets
            // completeDownload.
            while (!completeDownload)
            {
                System.Threading.Thread.Sleep(500);
            }
            if (null != downloadError)
            {
                // DownloadJre catches the rethrown error. In DownloadLibs it goes up to Main's
                // outer catch.
                throw downloadError;
            }
        }

        /// <summary>
        /// It is called every time downloading progress.
        /// Even if --DownloadProgressCallback is called after the call, --DownloadCompletedCallback does not occur.
        /// So it seems not to be called at the end.
        /// If it is called, I will use unixTimeMilliseconds to presume that I was finished by
        /// the value of the completeDownload be false.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private static void DownloadProgressCallback(object sender, DownloadProgressChangedEventArgs e)
        {
            // Ignored after completion and at 100%, which leaves the final line to the completion
            // callback.
            if (!completeDownload && e.ProgressPercentage != 100)
            {
                // Prints at most one line every 500 ms, overwriting the same console row from
                // column 0. Example: 512000 of 1024000 bytes prints 50 % and stores 1024000 for
                // the final line.
                if (unixTimeMilliseconds + 500 < System.DateTimeOffset.UtcNow.ToUnixTimeMilliseconds())
                {
                    // Update every 0.5 second or more.
                    unixTimeMilliseconds = System.DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                    Console.SetCursorPosition(0, Console.CursorTop);
                    Console.Write(@"{0}    downloaded {1} of {2} bytes. {3} % complete...",
                        preMessage, e.BytesReceived, e.TotalBytesToReceive, e.ProgressPercentage);
                    totalbyte = e.TotalBytesToReceive;
                    viewDownloadState = true;
                }
            }
        }

        /// <summary>
        /// Called at the end of the download.
        /// It may be completed without wait. (If you resume connection from a proxy, and so on. )
        /// Therefore, it waits until the download completes.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private static void DownloadCompletedCallback(object sender, AsyncCompletedEventArgs e)
        {
            if (!completeDownload)
            {
                System.Threading.Thread.Sleep(100);
                // The 100% line is printed only when a progress line was shown and the download
                // succeeded, using the last total seen.
                if (!completeDownload && viewDownloadState && null == e.Error)
                {
                    Console.SetCursorPosition(0, Console.CursorTop);
                    Console.WriteLine(@"{0}    downloaded {1} of {2} bytes. 100 % complete...",
                        preMessage, totalbyte, totalbyte);
                }
                // The error is stored before completeDownload is set, so waitDownload cannot see
                // completion without also seeing its error.
                downloadError = e.Error;
                // Only DownloadLibs passes the destination path as UserState. DownloadJre passes
                // none, so its zip is not deleted here.
                if (null != e.Error && e.UserState is string)
                {
                    // Remove what the failed download left, so that the next start downloads it again
                    File.Delete((string)e.UserState);
                }
                completeDownload = true;
            }
        }

        private static void DownloadJre(string stParamFilePath, string stCurrentDir, EcoChange.EcoChangeParam param)
        {
            // Determine whether to deliver the java execution environment
            // Make a judgment only if passed in the absolute path
            bool hasReDownload = false;
            string jrePath = stCurrentDir + "jre-min";
            // Only a JavaPath inside this folder's jre-min is managed, compared case-sensitively
            // after backslashes become slashes. With folder D:\eco\ the prefix is
            // D:/eco/jre-min/bin/java, which D:\eco\jre-min\bin\javaw matches. A relative path
            // such as DEFAULT_JRE_PATH, or a system Java, returns here without any download.
            if (!(param.JavaPath.Replace("\\", "/").StartsWith(jrePath.Replace("\\", "/") + "/bin/java")))
            {
                return;
            }

            WebProxy webproxy = CreateWebProxy(param);

            // A missing timestamp or a missing jre-min folder forces a download without asking the
            // server.
            if (string.IsNullOrEmpty(param.JreLastModified)
                || !Directory.Exists(jrePath))
            {
                hasReDownload = true;
            }
            else
            {
                HttpWebResponse webResponse = null;
                try
                {
                    // Only the response headers are used. A zip whose Last-Modified is later than
                    // the stored local download time triggers a new download.
                    HttpWebRequest request = (HttpWebRequest)WebRequest.Create(param.CodeBase + "/jre/jre-min.zip");
                    request.CachePolicy = new HttpRequestCachePolicy(HttpRequestCacheLevel.NoCacheNoStore);
                    if (null != webproxy)
                    {
                        request.Proxy = webproxy;
                    }
                    webResponse = (HttpWebResponse)request.GetResponse();
                    DateTime lastModified = webResponse.LastModified;
                    hasReDownload = false;
                    // JreLastModified is written with DateTime.Now.ToString() in the current
                    // culture and parsed back the same way. HttpWebResponse.LastModified is also
                    // local time.
                    if (DateTime.Parse(param.JreLastModified) < lastModified)
                    {
                        hasReDownload = true;
                    }
                }
                catch (WebException we)
                {
                    // Any failure of this check ends the process through ErrorPause. For HTTP
                    // errors, CheckHttpStatusError first prints the URL and status.
                    CheckHttpStatusError(we);
                    ErrorPause(we);
                }
                catch (Exception e)
                {
                    ErrorPause(e);
                }
                finally
                {
                    if (null != webResponse)
                    {
                        webResponse.Close();
                    }
                }
            }

            if (hasReDownload)
            {
                WebClient webClient = new WebClient();
                if (null != webproxy)
                {
                    webClient.Proxy = webproxy;
                }
                webClient.Encoding = System.Text.Encoding.UTF8;

                webClient.DownloadProgressChanged += new DownloadProgressChangedEventHandler(
                    DownloadProgressCallback);
                webClient.DownloadFileCompleted += new AsyncCompletedEventHandler(
                    DownloadCompletedCallback);
                // The old runtime is deleted first, so ExtractToDirectory does not run into files
                // that already exist.
                if (Directory.Exists(jrePath))
                {
                    Directory.Delete(jrePath, true);
                }
                Console.WriteLine(EcoChange.ResourceManager.get("DOWNLOAD_JAVA_ENVIRONMENT"));
                try
                {
                    preDownload();
                    webClient.DownloadFileAsync(
                        new Uri(param.CodeBase + @"/jre/jre-min.zip"),
                        stCurrentDir + @"jre-min.zip"
                        );
                    // Blocks until the zip is fully written. A download error is rethrown here and
                    // ends the process through the catches below.
                    waitDownload();

                    // Extract if zip exists
                    WriteConsoleWithDebug("Unpacking the Java environment.");
                    ZipFile.ExtractToDirectory(
                      stCurrentDir + @"jre-min.zip",
                      stCurrentDir + @"jre-min");
                    // The zip is deleted and the timestamp saved only after a successful
                    // extraction. The time saved is the local completion time, not the server's.
                    File.Delete(stCurrentDir + @"jre-min.zip");

                    // Save download time
                    EcoChange.EcoChangeParamManager.WriteJreLastModified(stParamFilePath, DateTime.Now.ToString());
                }
                catch (WebException we)
                {
                    CheckHttpStatusError(we);
                    ErrorPause(we);
                }
                catch (Exception e)
                {
                    ErrorPause(e);
                }
            }
        }

        private static void DownloadLibs(string stCurrentDir, EcoChange.EcoChangeParam param, string bfCodeBase)
        {

            string libPath = stCurrentDir + @"lib";
            string pluginsPath = stCurrentDir + @"plugins";

            // Create folder
            string[] dirs = new string[] { libPath, pluginsPath };
            foreach (string s in dirs)
            {
                if (!Directory.Exists(s))
                {
                    Directory.CreateDirectory(s);
                }
            }

            // Delete all existing lib when the property param.CodeBase changes
            if (null != bfCodeBase && !bfCodeBase.Equals(param.CodeBase))
            {
                // Runs only when a non-null earlier code base differs from the current one.
                // Answering Y deletes every .jar in lib, so all libraries are downloaded again
                // from the new server. Plugins and non-jar files stay.
                if (ReadKeyPause(EcoChange.ResourceManager.get("MES_CHANGE_URL")))
                {
                    // 既存のLibはすべて削除する（jarだけ削除）
                    foreach (string delFile in Directory.GetFiles(libPath, @"*.jar"))
                    {
                        File.Delete(delFile);
                    }
                }
            }

            WebClient webClient = new WebClient();
            // With the no-cache policy, the list and the files are fetched from the server, not
            // from a local cache.
            webClient.CachePolicy = new HttpRequestCachePolicy(HttpRequestCacheLevel.NoCacheNoStore);
            var webproxy = CreateWebProxy(param);
            if (null != webproxy)
            {
                webClient.Proxy = webproxy;
            }
            webClient.DownloadProgressChanged += new DownloadProgressChangedEventHandler(
                    DownloadProgressCallback);
            webClient.DownloadFileCompleted += new AsyncCompletedEventHandler(
                DownloadCompletedCallback);

            List<string> downloadList = new List<string>();
            List<string> srcList = new List<string>();
            List<string> destList = new List<string>();
            List<long> fileSizeList = new List<long>();
            List<string> fileHashList = new List<string>();
            List<string> latestlibList = new List<string>();

            //クライアント用clientLibsをダウンロード
            XDocument target = XDocument.Parse(webClient.DownloadString(param.CodeBase + @"/" + param.LibAction));
            // The list is expected to be a ClientLibs root containing ClientLib entries, each with
            // Path, LastModified and optional FileSize and FileHash.
            XElement clientLibs = target.Element("ClientLibs");
            //Libの要素を列挙
            foreach (XElement libElem in clientLibs.Elements("ClientLib"))
            {

                XElement path = libElem.Element("Path");
                XElement lastModified = libElem.Element("LastModified");
                XElement fileSize = libElem.Element("FileSize");
                XElement fileHash = libElem.Element("FileHash");

                // -1 and an empty string mean size and hash are not given, and the matching check
                // after download is skipped.
                long iFileSize = -1;
                string stFileHash = "";
                if (fileSize != null
                    && !string.IsNullOrEmpty(fileSize.Value))
                {
                    iFileSize = long.Parse(fileSize.Value);
                }
                if (fileHash != null
                    && !string.IsNullOrEmpty(fileHash.Value))
                {
                    stFileHash = fileHash.Value;
                }

                // Paths are expected in the form /lib/name.jar or /plugins/name.jar. Splitting
                // /lib/a.jar gives "", "lib", "a.jar", and only segs[2] names the local file.
                // Paths starting with /plugins go to the plugins folder, all others to lib.
                string[] segs = path.Value.Split('/');
                string destPath = libPath;
                bool isPlugin = path.Value.StartsWith("/plugins");
                if (isPlugin)
                {
                    destPath = pluginsPath;
                }

                string destFilePath = destPath + @"\" + segs[2];
                // Entries whose name would leave the target folder are skipped. For example,
                // segs[2] of /lib/../x is "..", which IsFileInFolder rejects.
                if (!IsFileInFolder(destPath, destFilePath))
                {
                    WriteConsoleWithDebug("Skip invalid library path : [" + path.Value + "]");
                    continue;
                }

                if (!isPlugin)
                {
                    // Only lib entries are recorded. The cleanup at the end keeps every lib file
                    // named here, even if it was not downloaded, and moves entries skipped above
                    // out of lib.
                    latestlibList.Add(segs[2]);
                }

                // Both times are compared as 14-digit yyyyMMddHHmmss text, so text order matches
                // time order. A local file written at or after the listed time is kept. A file
                // just downloaded has the download time as its write time.
                if (System.IO.File.Exists(destFilePath))
                {
                    // Update if the LastModified attribute of Lib is newer than the file at the dest.
                    if (System.IO.File.GetLastWriteTime(destFilePath).ToString("yyyyMMddHHmmss").CompareTo(lastModified.Value) < 0)
                    {
                        // The five lists are parallel and are read together by i - 1 below, so
                        // each entry must be added to all of them.
                        srcList.Add(path.Value);
                        destList.Add(destFilePath);
                        downloadList.Add(segs[2]);
                        fileSizeList.Add(iFileSize);
                        fileHashList.Add(stFileHash);
                    }
                }
                else
                {
                    srcList.Add(path.Value);
                    destList.Add(destFilePath);
                    downloadList.Add(segs[2]);
                    fileSizeList.Add(iFileSize);
                    fileHashList.Add(stFileHash);
                }
            }

            if (0 < downloadList.Count)
            {
                Console.WriteLine(EcoChange.ResourceManager.get("DOWNLOAD_LATEST_MODULES"));
            }

            int i = 1;
            foreach (string str in downloadList)
            {

                Console.WriteLine("[" + string.Format("{0, 5}", i + "/" + downloadList.Count) + "]  " + str);
                preDownload();
                // The destination path is also passed as the user token, so
                // DownloadCompletedCallback can delete a partly written file on error. One
                // WebClient serves all files, so each download must finish, through waitDownload,
                // before the next one starts.
                webClient.DownloadFileAsync(new Uri(param.CodeBase + srcList[i - 1]), destList[i - 1], destList[i - 1]);
                waitDownload();
                // If file size is set, check it.
                long checkFileSize = fileSizeList[i - 1];
                // A size or hash mismatch only warns and waits for a key. The file stays in place
                // and the loop continues.
                if (0 <= checkFileSize)
                {
                    FileInfo fileinfo = new FileInfo(destList[i - 1]);
                    if (!fileinfo.Exists || !(checkFileSize == fileinfo.Length))
                    {
                        WarnPause("   File validation failed. [Download file size is "
                            + (fileinfo.Exists ? fileinfo.Length : 0) + " bytes, but " + checkFileSize + " bytes are required.]");
                    }
                }
                if (!"".Equals(fileHashList[i - 1]))
                {
                    // GetFileHash returns lowercase hex without separators, so FileHash must be a
                    // lowercase SHA-512 hex string of 128 characters to match.
                    String stFileHash = GetFileHash(destList[i - 1]);
                    if (!fileHashList[i - 1].Equals(stFileHash))
                    {
                        WarnPause("   File validation failed. [The hash values of the downloaded files do not match.]");
                    }
                }
                i++;
            }

            webClient.Dispose();

            // Move unnecessary lib
            string[] libFiles = Directory.GetFiles(libPath, @"*", SearchOption.TopDirectoryOnly);
            // Every top-level file in lib that is not in the current list, jar or not, is moved to
            // oldLib and replaces any file of the same name there. Plugins are never moved.
            foreach (string libFile in libFiles)
            {
                string fileName = Path.GetFileName(libFile);
                if (!latestlibList.Contains(fileName))
                {
                    WriteConsoleWithDebug("Evacuate " + fileName + " because it is unnecessary");
                    string oldLibPath = stCurrentDir + @"oldLib";
                    if (!Directory.Exists(oldLibPath))
                    {
                        Directory.CreateDirectory(oldLibPath);
                    }
                    // Delete files if they exist
                    if (System.IO.File.Exists(oldLibPath + @"\" + fileName))
                    {
                        System.IO.File.Delete(oldLibPath + @"\" + fileName);
                    }
                    System.IO.File.Move(libFile, oldLibPath + @"\" + fileName);
                    WriteConsoleWithDebug("Evacuated " + fileName);
                }
            }
        }

        /// <summary>
        /// Check that the file path is located directly inside the folder.
        /// </summary>
        /// <param name="folder"></param>
        /// <param name="filePath"></param>
        /// <returns></returns>
        private static bool IsFileInFolder(string folder, string filePath)
        {
            // Compares full paths case-insensitively after trimming trailing separators. For
            // folder D:\eco\lib, D:\eco\lib\a.jar has parent D:\eco\lib and passes. D:\eco\lib\
            // has no file name and fails. D:\eco\lib\.. resolves to D:\eco and also fails.
            string fullFolder = Path.GetFullPath(folder).TrimEnd('\\', '/');
            string fullFile = Path.GetFullPath(filePath);
            string parent = Path.GetDirectoryName(fullFile);
            return !string.IsNullOrEmpty(Path.GetFileName(fullFile))
                && parent != null
                && string.Equals(parent.TrimEnd('\\', '/'), fullFolder, StringComparison.OrdinalIgnoreCase);
        }

        private static bool ReadKeyPause(string message)
        {
            WriteConsoleWithDebug(message);
            // Key is a ConsoleKey name, so the Y key gives "Y" whether or not Shift is held. Any
            // other key means no.
            string key = Console.ReadKey().Key.ToString();
            Console.WriteLine("");
            if ("Y".Equals(key) || "y".Equals(key))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Unlike ErrorPause, this returns after the key press and processing continues.
        /// </summary>
        private static void WarnPause(string message)
        {
            WriteConsoleWithDebug(message);
            Console.WriteLine(EcoChange.ResourceManager.get("PRESS_ANY_KEY"));
            Console.ReadKey();
        }

        private static void ErrorPause(Exception e)
        {
            ErrorPause(e.Message);
        }

        /// <summary>
        /// Never returns: the process ends with -1 after a key press, so any code after a call to
        /// it in a catch block does not run.
        /// </summary>
        private static void ErrorPause(string message)
        {
            WriteConsoleWithDebug(message);
            Console.WriteLine(EcoChange.ResourceManager.get("PRESS_ANY_KEY"));
            Console.ReadKey();
            Environment.Exit(-1);
        }

        private static void CheckHttpStatusError(WebException we)
        {
            // Only a protocol error carries an HTTP response. Timeouts, name resolution failures
            // and similar errors print nothing here and rely on the caller's ErrorPause.
            if (we.Status == WebExceptionStatus.ProtocolError)
            {
                HttpWebResponse response = (HttpWebResponse)we.Response;
                Trace.WriteLine(string.Format("{0}:{1}", response.ResponseUri, response.StatusDescription));
                Console.WriteLine("{0}:{1}", response.ResponseUri, response.StatusDescription);
            }
        }

        /// <summary>
        /// If param.CodeBase is one of ProgramConst.OLD_CODE_BASE and AppClass is empty then set to param.AppClass.
        /// </summary>
        /// <param name="param"></param>
        public static void CalcAppClass(EcoChange.EcoChangeParam param)
        {
            // A non-empty AppClass from the settings file is kept. Otherwise the first
            // OLD_CODE_BASE entry that is a prefix of CodeBase selects APP_CLASS_OLD, and with no
            // match APP_CLASS stays.
            if (string.IsNullOrEmpty(param.AppClass))
            {
                param.AppClass = EcoChange.ProgramConst.APP_CLASS;
                foreach (string codeBase in EcoChange.ProgramConst.OLD_CODE_BASE)
                {
                    if (param.CodeBase.StartsWith(codeBase))
                    {
                        param.AppClass = EcoChange.ProgramConst.APP_CLASS_OLD;
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Output to Console and TraceListener
        /// </summary>
        /// <param name="str"></param>
        private static void WriteConsoleWithDebug(string str)
        {
            Trace.WriteLine(str);
            Console.WriteLine(str);
        }

        /// <summary>
        /// Output to Console and TraceListener
        /// </summary>
        /// <param name="format"></param>
        /// <param name="str"></param>
        private static void WriteConsoleWithDebug(string format, string str)
        {
            Trace.WriteLine(format, str);
            Console.WriteLine(format, str);
        }

        private static bool OnRemoteCertificateValidationCallback(Object sender,
                                                                  X509Certificate certificate,
                                                                  X509Chain chain,
                                                                  SslPolicyErrors sslPolicyErrors)
        {
            // Accepts a server certificate only when there are no SSL policy errors, such as a
            // name mismatch or an untrusted chain. Main sets it process-wide, so it applies to
            // every HTTPS request the launcher makes.
            return sslPolicyErrors == SslPolicyErrors.None;
        }

        /// <summary>
        /// Calculate the hash value of the file.
        /// </summary>
        /// <param name="filePath"></param>
        /// <returns></returns>
        private static String GetFileHash(String filePath)
        {
            string ret;
            using (System.IO.FileStream file =
                new System.IO.FileStream(filePath, System.IO.FileMode.Open,
                System.IO.FileAccess.Read))
            {
                // Hashes the whole file with SHA-512. BitConverter output such as AB-01 is
                // lowercased and its dashes removed, giving ab01.
                ret = BitConverter.ToString(
                    System.Security.Cryptography.SHA512.Create().ComputeHash(file)
                    ).ToLower().Replace("-", "");
            }

            return ret;
        }
    }
}
