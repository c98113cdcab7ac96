/*
 * Tests that call the launcher's parameter, message and main-class code in this process, without
 * starting the launcher. They check that the parameter file keeps every property while hiding the
 * proxy password, that reading accepts a plain password or a missing file, that messages follow
 * the UI culture, and how the main class is chosen from the code base.
 */
using System.Globalization;
using System.IO;
using System.Threading;
using EcoChangeStart;
using Xunit;

namespace EcoChange.Tests
{
    public class ParamTests
    {
        /// <summary>
        /// Every property gets its own non-empty value, so a property that is lost or swapped on
        /// the way through the file shows up. It is built twice so that the expected copy is not
        /// the one that was written.
        /// </summary>
        static EcoChangeParam Sample()
        {
            return new EcoChangeParam
            {
                LibAction = "clientLibs", AppClass = "app.Main", JavaParam = "-Xmx1g", CodeBase = "https://host/ecochange",
                Locale = "en", HomePath = "home", JavaPath = "java", UIScale = "1.5", OtherParam = "a=b",
                ProxyHost = "proxy", ProxyPort = "8080", ProxyUser = "user", ProxyPassword = "secret"
            };
        }

        [Fact]
        public void ParameterFileKeepsItsValuesWithThePasswordEncrypted()
        {
            string file = Path.Combine(Launcher.NewFolder(), "EcoChangeParam.xml");
            EcoChangeParamManager.WriteParam(file, Sample());
            // The runtime time goes through its own writer after the whole set is written, and the
            // read must still hold both.
            EcoChangeParamManager.WriteJreLastModified(file, "2026/12/18 10:00:00");

            EcoChangeParam read = EcoChangeParamManager.ReadParam(file);

            var expected = Sample();
            expected.JreLastModified = "2026/12/18 10:00:00";
            // Reflection compares each public property, so a property added later is checked
            // without changing this test.
            foreach (var property in typeof(EcoChangeParam).GetProperties())
            {
                Assert.Equal(property.GetValue(expected), property.GetValue(read));
            }
            Assert.DoesNotContain("secret", File.ReadAllText(file));
        }

        [Fact]
        public void ReadParamKeepsAPasswordThatCannotBeDecryptedAndReadsNoFileAsEmpty()
        {
            string folder = Launcher.NewFolder();
            string file = Path.Combine(folder, "EcoChangeParam.xml");
            // The hand-written file holds a password that was never encrypted, and reading must
            // hand it back as it stands rather than fail.
            File.WriteAllText(file, "<EcoChangeParam><ProxyPassword>plain</ProxyPassword></EcoChangeParam>");

            Assert.Equal("plain", EcoChangeParamManager.ReadParam(file).ProxyPassword);
            Assert.Null(EcoChangeParamManager.ReadParam(Path.Combine(folder, "missing.xml")).CodeBase);
        }

        [Fact]
        public void MessagesFollowTheUserInterfaceLanguage()
        {
            // The UI culture belongs to the test thread, so it is saved here and restored in
            // finally whatever the asserts do.
            CultureInfo culture = Thread.CurrentThread.CurrentUICulture;
            try
            {
                Thread.CurrentThread.CurrentUICulture = new CultureInfo("ja-JP");
                Assert.Equal("日本語", ResourceManager.get("LNG_JAPANESE"));
                Thread.CurrentThread.CurrentUICulture = new CultureInfo("en-US");
                Assert.Equal("Japanese", ResourceManager.get("LNG_JAPANESE"));
            }
            finally
            {
                Thread.CurrentThread.CurrentUICulture = culture;
            }
        }

        [Fact]
        public void AppClassComesFromTheCodeBaseWhenItIsEmpty()
        {
            var param = new EcoChangeParam { CodeBase = "https://new.example/ecochange" };
            Program.CalcAppClass(param);
            Assert.Equal(ProgramConst.APP_CLASS, param.AppClass);

            // An old code base still matches with a trailing slash added, and the next case shows
            // that an AppClass already set is kept.
            param = new EcoChangeParam { CodeBase = ProgramConst.OLD_CODE_BASE[1] + "/" };
            Program.CalcAppClass(param);
            Assert.Equal(ProgramConst.APP_CLASS_OLD, param.AppClass);

            param = new EcoChangeParam { CodeBase = ProgramConst.OLD_CODE_BASE[1], AppClass = "app.Main" };
            Program.CalcAppClass(param);
            Assert.Equal("app.Main", param.AppClass);
        }
    }
}
