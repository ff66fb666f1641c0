using System;
using System.Collections.Generic;
using System.IO;

namespace ReadDataFromDB
{
    /// <summary>
    /// The SQL texts of the program: one file a query name in the SQL folder (name.sql).
    /// </summary>
    public static class Queries
    {
        private static readonly Dictionary<string, string> texts = new Dictionary<string, string>();

        /// <summary>
        /// Reads every query of the folder; returns the error text, or an empty string.
        /// </summary>
        public static string Init(string path)
        {
            try
            {
                foreach (string file in Directory.GetFiles(path, "*.sql"))
                {
                    texts[Path.GetFileNameWithoutExtension(file)] = File.ReadAllText(file);
                }
            }
            catch (Exception e)
            {
                return e.Message;
            }
            return string.Empty;
        }

        /// <summary>
        /// The SQL text of the query, or an empty string when the folder has none of that name.
        /// </summary>
        public static string Get(string name, string path)
        {
            string text;
            if (!texts.TryGetValue(name, out text))
            {
                string file = Path.Combine(path, name + ".sql");
                text = File.Exists(file) ? File.ReadAllText(file) : string.Empty;
                if (text.Length > 0)
                {
                    texts[name] = text;
                }
            }
            return text;
        }
    }
}
