/*
 * Settings backed by a JSON file, where each property setter writes the whole object back to the
 * file at once. Load deserializes the file or starts from the defaults, and sets the path last, so
 * setters run by the deserializer find no path and write nothing.
 */
using System.IO;
using Newtonsoft.Json;

namespace NeuroTracServer
{
    /// <summary>The settings, kept as JSON in the data folder and saved on every change.</summary>
    public class Config
    {
        private string language = "en";
        private int portNumber = 9000;
        private bool disableAutoStart;
        private string file;

        public string Language
        {
            get { return language; }
            set { language = value; Save(); }
        }

        public int PortNumber
        {
            get { return portNumber; }
            set { portNumber = value; Save(); }
        }

        public bool DisableAutoStart
        {
            get { return disableAutoStart; }
            set { disableAutoStart = value; Save(); }
        }

        public static Config Load(string file)
        {
            var config = File.Exists(file) ? JsonConvert.DeserializeObject<Config>(File.ReadAllText(file)) : new Config();
            config.file = file;
            return config;
        }

        private void Save()
        {
            if (file != null)
                File.WriteAllText(file, JsonConvert.SerializeObject(this));
        }
    }
}
