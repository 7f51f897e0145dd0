// Stand-in for the vendor's preferences store: the user's smart trace settings in an XML file in
// the local application data folder, read on first use and written by SavePreferences.
using System;
using System.IO;
using System.Xml.Serialization;

namespace Talrotro.OfficeTools.Infrastructure.Preferences
{
    public class SmartTracePreferences
    {
        public bool ShowValues { get; set; }
        public bool AutoOpenWorkbooks { get; set; }
        public bool AutoSelects { get; set; }
        public bool CloseOnEnterKey { get; set; }
    }

    public class UserPreferences
    {
        public SmartTracePreferences SmartTracePreferences { get; set; } = new SmartTracePreferences();
    }

    public class PreferencesManager
    {
        internal static readonly string Folder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Talrotro", "OfficeTools");

        private static readonly string FilePath = Path.Combine(Folder, "Preferences.xml");
        private static readonly XmlSerializer Serializer = new XmlSerializer(typeof(UserPreferences));

        private UserPreferences _preferences;

        public static PreferencesManager Instance { get; } = new PreferencesManager();

        /// <summary>
        /// Defaults when the file is absent.
        /// </summary>
        public UserPreferences Preferences
        {
            get
            {
                if (_preferences == null)
                {
                    if (File.Exists(FilePath))
                    {
                        using (var stream = File.OpenRead(FilePath))
                        {
                            _preferences = (UserPreferences)Serializer.Deserialize(stream);
                        }
                    }
                    else
                    {
                        _preferences = new UserPreferences();
                    }
                }
                return _preferences;
            }
        }

        public void SavePreferences()
        {
            Directory.CreateDirectory(Folder);
            using (var stream = File.Create(FilePath))
            {
                Serializer.Serialize(stream, Preferences);
            }
        }
    }
}
