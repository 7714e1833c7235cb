using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace Torvobex
{
    /// <summary>
    /// The English texts, read as key=text lines from en.lng beside the exe.
    /// </summary>
    internal class Translations
    {
        static Translations english;

        private Dictionary<string, string> texts;

        /// <summary>
        /// Returns the English table, read on first use.
        /// </summary>
        public static Translations GetInstance()
        {
            if (english == null)
            {
                Translations table = new Translations();
                table.texts = Config.ReadFile(Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "en.lng"));
                english = table;
            }
            return english;
        }

        /// <summary>
        /// The text for the key, or the key itself when the table has none.
        /// </summary>
        public string this[string key]
        {
            get
            {
                string text;
                return texts.TryGetValue(key, out text) ? text : key;
            }
        }

        /// <summary>
        /// The text for the key with its {0}, {1}... placeholders filled from args.
        /// </summary>
        public string Format(string key, string[] args)
        {
            return string.Format(this[key], args);
        }
    }
}
