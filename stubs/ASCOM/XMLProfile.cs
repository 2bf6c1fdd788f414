// Stand-in for the ASCOM XML profile, which no registry here serves: a driver's settings, kept as
// <Value Key="...">...</Value> elements in one XML file under the user's configuration folder.
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace ASCOM.Tools
{
    public class XMLProfile
    {
        private static readonly object fileLock = new object();
        private readonly string path;

        public XMLProfile(string driverId, string deviceType)
        {
            path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ASCOM", "Profile", deviceType, driverId + ".xml");
        }

        /// <summary>The stored value of the key, or the default when there is none.</summary>
        public string GetValue(string key, string defaultValue)
        {
            lock (fileLock)
            {
                return Find(Load(), key)?.Value ?? defaultValue;
            }
        }

        public void WriteValue(string key, string value)
        {
            lock (fileLock)
            {
                XElement profile = Load();
                XElement entry = Find(profile, key);
                if (entry == null)
                {
                    entry = new XElement("Value", new XAttribute("Key", key));
                    profile.Add(entry);
                }

                entry.Value = value;
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                profile.Save(path);
            }
        }

        private XElement Load()
        {
            return File.Exists(path) ? XElement.Load(path) : new XElement("Profile");
        }

        private static XElement Find(XElement profile, string key)
        {
            return profile.Elements("Value").FirstOrDefault(entry => (string)entry.Attribute("Key") == key);
        }
    }
}
