/*
 * Reads named settings stored as child elements of a settings root in an XML file next to the
 * executing assembly. The document is loaded once in the constructor, or created empty if the file
 * is absent. A missing setting is added with its default and the whole file saved at once, so the
 * first read of each setting writes it to disk.
 */
using System.IO;
using System.Xml.Linq;
using System.Xml.XPath;
using System.Reflection;

namespace SeldaLix
{
    class Settings
    {
        const string settingsFileName = "SeldaLix.CentralProxy.settings.xml";

        public enum Names
        {
            PortForDp, MySqlConnection, LogPath, MinLocalPortForBrowsers
        }

        readonly XDocument xml;

        public static string FullSettingsFileName
        {
            get
            {
                return Path.Combine(BaseDirectory, settingsFileName);
            }
        }

        /// <summary>
        /// When the file is missing, an empty document is kept only in memory until a default is
        /// added or SaveToFile runs.
        /// </summary>
        static XDocument Load()
        {
            string settingsFullName = FullSettingsFileName;
            if (!File.Exists(settingsFullName))
            {
                return XDocument.Parse("<settings></settings>");
            }
            return XDocument.Load(settingsFullName);
        }

        public Settings()
        {
            xml = Load();
        }

        public void SaveToFile()
        {
            xml.Save(FullSettingsFileName);
        }

        /// <summary>
        /// The element name is the enum member's name, so Names.LogPath is looked up at
        /// /settings/LogPath; a missing element gets the default written back.
        /// </summary>
        public string GetSettingValue(Names name, string defaultValue)
        {
            XElement element = xml.XPathSelectElement("/settings/" + name.ToString());
            if (element != null)
            {
                return element.Value;
            }

            xml.XPathSelectElement("/settings").Add(new XElement(name.ToString(), defaultValue));
                
            SaveToFile();

            return defaultValue;
        }

        /// <summary>
        /// Passes the default through the string overload and parses the result, so a non-numeric
        /// value in the file makes int.Parse throw FormatException.
        /// </summary>
        public int GetSettingValue(Names name, int defaultValue)
        {
            string value = GetSettingValue(name, defaultValue.ToString());
            return int.Parse(value);
        }



        public static string BaseDirectory
        {
            get
            {
                // CodeBase is a URI, so LocalPath turns it into a file-system path; the result is
                // the assembly's folder, not the working directory.
                System.Uri uri = new System.Uri(Assembly.GetExecutingAssembly().CodeBase);
                return Path.GetDirectoryName(uri.LocalPath);
            }
        }

    }
}
