using System;
using System.Collections.Generic;
using System.IO;
using System.Web.Script.Serialization;

namespace QuameTro {
    /// <summary>
    /// The settings that survive a restart, kept as one small JSON file. Without a file,
    /// auto-detection is on and no port has been saved.
    /// </summary>
    internal sealed class HelperSettings {
        readonly string _path;
        /// <summary>The port tried first while none is saved, when the USB listing has it.</summary>
        public string Port = "COM3";
        public bool AutoDetect = true;
        /// <summary>True once a port was stored, by the user or by detection.</summary>
        public bool HasSavedPort;

        HelperSettings(string path) { _path = path; }

        public static HelperSettings Load(string path) {
            var settings = new HelperSettings(path);
            if (!File.Exists(path)) return settings;
            var values = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(path));
            object v;
            if (values.TryGetValue("port", out v) && v != null) { settings.Port = Convert.ToString(v); settings.HasSavedPort = true; }
            if (values.TryGetValue("auto_detect", out v)) settings.AutoDetect = Convert.ToBoolean(v);
            return settings;
        }

        public void Save() {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path)));
            var values = new Dictionary<string, object> { { "port", Port }, { "auto_detect", AutoDetect } };
            File.WriteAllText(_path, new JavaScriptSerializer().Serialize(values));
        }
    }
}
