using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Resources;

namespace QUAVOTEC.ViewModels
{
    /// <summary>
    /// Every text the program shows, from the string tables in Resources: Chinese (zh-CN, the
    /// default) and English (en-US). The language is read once, at start; a change is saved and
    /// the program starts again in it.
    /// </summary>
    public class LocalizationViewModel : ViewModelBase
    {
        // Before Instance, whose constructor reads it: static fields start in the order written.
        private static readonly string LanguageFile = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "QUAVOTEC", "language.txt");

        public static LocalizationViewModel Instance { get; } = new LocalizationViewModel();

        private readonly ResourceManager _strings = new ResourceManager("QUAVOTEC.Resources.Strings", typeof(LocalizationViewModel).Assembly);
        private readonly string _language;
        private readonly CultureInfo _culture;

        private LocalizationViewModel()
        {
            string saved = File.Exists(LanguageFile) ? File.ReadAllText(LanguageFile).Trim() : "";
            _language = saved == "en-US" ? "en-US" : "zh-CN";
            _culture = new CultureInfo(_language);
        }

        // The key's text in the current language; null for an unknown key.
        public string this[string key] => _strings.GetString(key, _culture);

        public string GetLanguage() => _language;

        // MainViewModel builds its unit and warning tables once, in the language then in force, so
        // the new language takes effect in a new instance of the program.
        public void ChangeLanguage(string langCode)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(LanguageFile));
            File.WriteAllText(LanguageFile, langCode);
            Process.Start(Environment.ProcessPath);
            System.Windows.Application.Current.Shutdown();
        }
    }
}
