/*
 * Shared constants and lookup tables for the launcher: file and folder names under the user
 * profile, the version shown in the console and window title, the Java main classes chosen by code
 * base, and label tables for language and UI scale.
 */
using System.Collections.Generic;

namespace EcoChange
{
    class ProgramConst
    {
        public ProgramConst() { }
        // アプリケーションのインストール先をGUIDで形成する（この文字列を変更しなければバージョンアップ時にも維持される）
        public const string PRODUCT_CODE = "{32EC17DE-8F69-4953-893A-A25E4DB6DB89}";

        public static string DEFAULT_JRE_PATH = @"jre-min\bin\javaw";
        public static string APP_FOLDER = "EcoChange";
        public static string PARAM_FILE_NAME = "EcoChangeParam.xml";
        public static string LOG_FILE_NAME = "EcoChangeStart.log";
        public static string VERSION = "1.0.15";
        public static string DEFAULT_LIB_ACTION = "clientLibs";
        public static string APP_CLASS = "jp.co.lanredor.edi.client.main.EcoChange";
        public static string APP_CLASS_OLD = "jp.co.lanredor.edi.client.main.Main";
        /// <summary>
        /// CalcAppClass tests these as prefixes of the code base. Any code base under one of them
        /// selects APP_CLASS_OLD.
        /// </summary>
        public static string[] OLD_CODE_BASE = new string[] { "https://service.example/ecochange", "https://service-jpn.example/sips01/ecochange",
            "https://gw1.service.example/sips01/ecochange", "https://test.service.example/sips01/ecochange", "https://test.service.example/test/ecochange"};
        /// <summary>
        /// The ja label is looked up once, when the type is first initialized.
        /// </summary>
        public static Dictionary<string, string> LOCALE_DIC = new Dictionary<string, string>() {
               { "ja",  ResourceManager.get("LNG_JAPANESE") } ,
               { "en", "English" }
        };

        /// <summary>
        /// Keys are scale factors and values are their labels, e.g. 1.3 → 130%.
        /// </summary>
        public static Dictionary<string, string> SCALE_DIC = new Dictionary<string, string>() {
               { "1.0", "100%" } ,
               { "1.1", "110%" },
               { "1.3", "130%" },
               { "1.5", "150%" },
        };
    }
}
