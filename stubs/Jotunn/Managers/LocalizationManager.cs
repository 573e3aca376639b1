// Stand-in for Jotunn's LocalizationManager: not the library; keeps the mods' texts so they can be looked up.
using Jotunn.Entities;

namespace Jotunn.Managers
{
    public class LocalizationManager
    {
        private static LocalizationManager _instance;

        // one table for every mod of the process (there is only this one)
        private readonly CustomLocalization _localization = new CustomLocalization();

        public static LocalizationManager Instance => _instance ?? (_instance = new LocalizationManager());

        public CustomLocalization GetLocalization() => _localization;

        // stand-in-only: the English text of a "$token", or the word itself when the table lacks it
        public string TryTranslate(string word)
        {
            if (string.IsNullOrEmpty(word))
                return word;
            return _localization.TryTranslate("English", word.TrimStart('$'), out string text) ? text : word;
        }
    }
}
