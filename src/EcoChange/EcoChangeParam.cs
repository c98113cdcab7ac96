/*
 * Holds a set of string settings that XmlSerializer maps to and from an EcoChangeParam root, with
 * one element per property. Clone gives a separate copy, and set overwrites an existing instance
 * from another so callers keep the same reference.
 */
using System.Xml.Serialization;

namespace EcoChange
{
    /// <summary>
    /// Every property is a string, so values such as ProxyPort or UIScale are stored as raw text
    /// with no parsing or range checks.
    /// </summary>
    [XmlRoot("EcoChangeParam")]
    public class EcoChangeParam
    {

        [XmlElement("LibAction")]
        public string LibAction { get; set; }

        [XmlElement("AppClass")]
        public string AppClass { get; set; }

        [XmlElement("JavaParam")]
        public string JavaParam { get; set; }

        [XmlElement("CodeBase")]
        public string CodeBase { get; set; }

        [XmlElement("Locale")]
        public string Locale { get; set; }

        [XmlElement("HomePath")]
        public string HomePath { get; set; }

        [XmlElement("JavaPath")]
        public string JavaPath { get; set; }

        [XmlElement("UIScale")]
        public string UIScale { get; set; }

        [XmlElement("OtherParam")]
        public string OtherParam { get; set; }

        [XmlElement("JreLastModified")]
        public string JreLastModified { get; set; }

        [XmlElement("ProxyHost")]
        public string ProxyHost { get; set; }

        [XmlElement("ProxyPort")]
        public string ProxyPort { get; set; }

        [XmlElement("ProxyUser")]
        public string ProxyUser { get; set; }

        [XmlElement("ProxyPassword")]
        public string ProxyPassword { get; set; }

        /// <summary>
        /// MemberwiseClone is shallow, but every field is an immutable string, so the copy can be
        /// changed independently.
        /// </summary>
        public EcoChangeParam Clone()
        {
            return (EcoChangeParam)MemberwiseClone();
        }

        /// <summary>
        /// Copies thirteen of the fourteen properties; JreLastModified keeps this instance's
        /// current value. A null param throws on the first read.
        /// </summary>
        public void set(EcoChangeParam param)
        {
            this.CodeBase = param.CodeBase;
            this.Locale = param.Locale;
            this.HomePath = param.HomePath;
            this.JavaPath = param.JavaPath;
            this.UIScale = param.UIScale;
            this.OtherParam = param.OtherParam;
            this.ProxyHost = param.ProxyHost;
            this.ProxyPort = param.ProxyPort;
            this.ProxyUser = param.ProxyUser;
            this.ProxyPassword = param.ProxyPassword;
            this.LibAction = param.LibAction;
            this.AppClass = param.AppClass;
            this.JavaParam = param.JavaParam;
        }
    }
}
