// Stand-in for the vendor's hot-key manager model: the user's hot-key file, an XML file beside the
// preferences, and the key states it maps to.
using System.Collections.Generic;
using System.IO;
using System.Windows.Input;
using System.Xml.Serialization;
using Talrotro.OfficeTools.Infrastructure.Preferences;

namespace Talrotro.OfficeTools.HotKeyManager.Model
{
    public class HotKeyManagerModel
    {
        public List<OfficeApplication> Applications { get; set; } = new List<OfficeApplication>();

        /// <summary>
        /// Throws when the user has no hot-key file.
        /// </summary>
        public static HotKeyManagerModel LoadFromXml()
        {
            using (var stream = File.OpenRead(Path.Combine(PreferencesManager.Folder, "HotKeys.xml")))
            {
                return (HotKeyManagerModel)new XmlSerializer(typeof(HotKeyManagerModel)).Deserialize(stream);
            }
        }
    }

    public class OfficeApplication
    {
        [XmlAttribute]
        public string Name { get; set; }

        public List<HotKeyCategory> Categories { get; set; } = new List<HotKeyCategory>();
    }

    public class HotKeyCategory
    {
        [XmlAttribute]
        public string Type { get; set; }

        public List<HotKey> HotKeys { get; set; } = new List<HotKey>();
    }

    public class HotKey
    {
        [XmlAttribute]
        public string Label { get; set; }

        [XmlAttribute]
        public bool Ctrl { get; set; }

        [XmlAttribute]
        public bool Alt { get; set; }

        [XmlAttribute]
        public bool Shift { get; set; }

        [XmlAttribute]
        public Key Key { get; set; }

        public KeyState GetKeyState(bool dualKeys)
        {
            return new KeyState(Ctrl, Alt, Shift, Key, dualKeys);
        }
    }

    /// <summary>
    /// Equal when the modifiers and the key are; dualKeys takes no part, since the panel looks up
    /// the keys it is sent without it.
    /// </summary>
    public class KeyState
    {
        private readonly bool _ctrl;
        private readonly bool _alt;
        private readonly bool _shift;
        private readonly Key _key;

        public KeyState(bool ctrl, bool alt, bool shift, Key key, bool dualKeys = false)
        {
            _ctrl = ctrl;
            _alt = alt;
            _shift = shift;
            _key = key;
        }

        public override bool Equals(object obj)
        {
            var other = obj as KeyState;
            return other != null && other._ctrl == _ctrl && other._alt == _alt && other._shift == _shift && other._key == _key;
        }

        public override int GetHashCode()
        {
            return ((int)_key << 3) | (_ctrl ? 4 : 0) | (_alt ? 2 : 0) | (_shift ? 1 : 0);
        }
    }
}
