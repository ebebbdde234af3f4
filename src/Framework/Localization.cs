/*
 * Loads the translations of the current language lazily. Setting CurrentLanguage drops the cached
 * texts, and the next Text call reads that language's JSON file from the Languages folder beside
 * the program, or uses an empty table when the file is absent.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Newtonsoft.Json;

namespace NeuroTrac.Localization
{
    /// <summary>The current language and its texts, from Languages/{language}.json beside the program.</summary>
    public class TranslationManager
    {
        public static readonly string Folder = Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "Languages");
        private CultureInfo currentLanguage = new CultureInfo("en");
        private Dictionary<string, string> texts;

        public static TranslationManager Instance { get; } = new TranslationManager();

        public CultureInfo CurrentLanguage
        {
            get { return currentLanguage; }
            set
            {
                currentLanguage = value;
                texts = null;
            }
        }

        public string Text(string key)
        {
            if (texts == null)
            {
                // The culture's Name, such as en or de-DE, gives the file name.
                var file = Path.Combine(Folder, currentLanguage.Name + ".json");
                texts = File.Exists(file) ? JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(file)) : new Dictionary<string, string>();
            }
            // A missing key gives null, so each caller chooses its own fallback.
            return texts.TryGetValue(key, out string text) ? text : null;
        }
    }

    public static class Translate
    {
        /// <summary>The current language's text of the key, or null when it has none.</summary>
        public static string String(string key)
        {
            return TranslationManager.Instance.Text(key);
        }
    }
}
