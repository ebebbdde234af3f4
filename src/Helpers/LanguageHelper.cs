/*
 * Offers one language per JSON file in the translation folder, a list built once when the class is
 * first used.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using NeuroTrac.Localization;
using NeuroTrac.Models;

namespace NeuroTracServer.Helpers
{
    public static class LanguageHelper
    {
        /// <summary>The languages offered: one for each translation file shipped.</summary>
        public static List<Language> Languages { get; } = Directory.GetFiles(TranslationManager.Folder, "*.json")
            .Select(file => new Language(Path.GetFileNameWithoutExtension(file))).ToList();

        public static Language GetCurrentLanguage()
        {
            // Falls back to the first language when the configured id matches none, and gives null
            // when no file was found.
            return Languages.FirstOrDefault(language => language.Id == App.Config.Language) ?? Languages.FirstOrDefault();
        }
    }
}
