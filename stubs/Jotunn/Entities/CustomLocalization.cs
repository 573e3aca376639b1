// Stand-in for Jotunn's CustomLocalization: not the library; a table of texts by language and token.
using System.Collections.Generic;

namespace Jotunn.Entities
{
    public class CustomLocalization
    {
        // language -> token (without its leading $) -> text
        private readonly Dictionary<string, Dictionary<string, string>> _languages = new Dictionary<string, Dictionary<string, string>>();

        public void AddTranslation(string language, Dictionary<string, string> tokenValue)
        {
            if (!_languages.TryGetValue(language, out Dictionary<string, string> table))
                _languages[language] = table = new Dictionary<string, string>();
            foreach (KeyValuePair<string, string> pair in tokenValue)
                table[pair.Key.TrimStart('$')] = pair.Value;
        }

        internal bool TryTranslate(string language, string token, out string text)
        {
            text = null;
            return _languages.TryGetValue(language, out Dictionary<string, string> table) && table.TryGetValue(token, out text);
        }
    }
}
