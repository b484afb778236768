/*
 * Keeps one scale number per DWG file path in a single hand-written JSON file under the user's
 * roaming application data folder. Save, Load and Clear each read the whole file through LoadAll
 * into a dictionary. Save and Clear then change that dictionary and rewrite the whole file through
 * WriteAll, so no state is kept between calls. EscapeJson and the backslash unescape in LoadAll
 * must stay mirror images of each other. Every failure is swallowed, so callers see either no
 * scale or a save that silently did not happen.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace FindFramesPlugin.Services
{
    /// <summary>
    /// Сохраняет раздельный масштаб каждого DWG-чертежа в один JSON-файл.
    /// Запись/чтение JSON выполняется вручную.
    /// </summary>
    public static class DrawingScaleStorage
    {
        /// <summary>
        /// Fixed location of the store. WriteAll creates its folder on the first write.
        /// </summary>
        private static readonly string StoragePath =
            Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "zalviTra", "FindListPlugin", "drawing_scales.json"
            );

        /// <summary>
        /// A null or empty path is ignored. Example: Save(" C:\Work\A.dwg ", 100) stores the key
        /// c:\work\a.dwg with value 100 and replaces any earlier value for that key.
        /// </summary>
        public static void Save(string dwgFilePath, double scale)
        {
            if (string.IsNullOrEmpty(dwgFilePath)) return;
            try
            {
                var dict = LoadAll();
                dict[NormalizeKey(dwgFilePath)] = scale;
                WriteAll(dict);
            }
            catch { /* игнорируем ошибки сохранения масштаба */ }
        }

        /// <summary>
        /// Returns null when the path is empty, when the file or key is absent, or when reading
        /// fails. The key is normalized as in Save, so lookups match what was stored.
        /// </summary>
        public static double? Load(string dwgFilePath)
        {
            if (string.IsNullOrEmpty(dwgFilePath)) return null;
            try
            {
                var dict = LoadAll();
                string key = NormalizeKey(dwgFilePath);
                if (dict.TryGetValue(key, out double val))
                    return val;
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Removes the entry and rewrites the file, even when the key was not present.
        /// </summary>
        public static void Clear(string dwgFilePath)
        {
            if (string.IsNullOrEmpty(dwgFilePath)) return;
            try
            {
                var dict = LoadAll();
                dict.Remove(NormalizeKey(dwgFilePath));
                WriteAll(dict);
            }
            catch { }
        }

        /// <summary>
        /// Only trims and lower-cases with the invariant culture. C:\a.dwg and C:/a.dwg therefore
        /// stay different keys.
        /// </summary>
        private static string NormalizeKey(string path)
        {
            return path.Trim().ToLowerInvariant();
        }

        private static Dictionary<string, double> LoadAll()
        {
            // The case-insensitive comparer also matches keys in the file that were written in
            // other casing.
            var dict = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            if (!File.Exists(StoragePath))
                return dict;

            string json = File.ReadAllText(StoragePath, Encoding.UTF8).Trim();
            if (string.IsNullOrWhiteSpace(json))
                return dict;

            // Тривиальный парсер: {"path":value,"path2":value2}
            string body = json.TrimStart('{').TrimEnd('}');
            if (string.IsNullOrWhiteSpace(body))
                return dict;

            // Разбиваем по запятым верхнего уровня (запятые внутри кавычек пропускаются)
            foreach (string entry in SplitEntries(body))
            {
                // The last colon is used because the key, a Windows path such as c:\x.dwg,
                // contains a colon of its own.
                int colon = entry.LastIndexOf(':');
                if (colon < 0) continue;

                string keyPart = entry.Substring(0, colon).Trim().Trim('"');
                // Убираем экранирование обратных слешей: "C:\\Users" -> C:\Users
                keyPart = keyPart.Replace("\\\\", "\\");

                // An entry whose value does not parse as an invariant-culture number is dropped
                // without error.
                string valStr = entry.Substring(colon + 1).Trim();
                if (double.TryParse(valStr, NumberStyles.Float, CultureInfo.InvariantCulture, out double val))
                    dict[keyPart] = val;
            }
            return dict;
        }

        private static void WriteAll(Dictionary<string, double> dict)
        {
            string dir = Path.GetDirectoryName(StoragePath);
            if (!Directory.Exists(dir))
                Directory.CreateDirectory(dir);

            var sb = new StringBuilder();
            sb.AppendLine("{");
            int idx = 0;
            foreach (var kv in dict)
            {
                // Every entry except the last gets a trailing comma, which keeps the object valid
                // JSON.
                string comma = (idx < dict.Count - 1) ? "," : "";
                // Экранируем обратные слеши: C:\Users -> C:\\Users
                string escapedKey = EscapeJson(kv.Key);
                // The invariant culture writes a dot as the decimal separator, which matches the
                // TryParse in LoadAll.
                string val = kv.Value.ToString("G", CultureInfo.InvariantCulture);
                sb.AppendLine($"  \"{escapedKey}\": {val}{comma}");
                idx++;
            }
            sb.Append("}");
            File.WriteAllText(StoragePath, sb.ToString(), Encoding.UTF8);
        }

        /// <summary>Разбивает JSON-тело по запятым верхнего уровня (запятые внутри строк не учитываются)</summary>
        private static IEnumerable<string> SplitEntries(string body)
        {
            // Простой сплиттер: будем искать "key": value, пары
            var result = new List<string>();
            // depth counts braces and brackets outside strings, so only top-level commas split
            // entries. escape skips the character after a backslash inside a string, so an escaped
            // quote does not end that string.
            int depth = 0;
            bool inString = false;
            bool escape = false;
            int start = 0;

            for (int i = 0; i < body.Length; i++)
            {
                char c = body[i];
                if (escape)
                {
                    escape = false;
                    continue;
                }
                if (c == '\\' && inString)
                {
                    escape = true;
                    continue;
                }
                if (c == '"')
                {
                    inString = !inString;
                    continue;
                }
                if (inString) continue;

                if (c == '{' || c == '[') depth++;
                else if (c == '}' || c == ']') depth--;
                else if (c == ',' && depth == 0)
                {
                    result.Add(body.Substring(start, i - start).Trim());
                    start = i + 1;
                }
            }
            // The text after the last top-level comma is the final entry. Example: "a":1,"b":2
            // yields two entries.
            string last = body.Substring(start).Trim();
            if (!string.IsNullOrEmpty(last)) result.Add(last);
            return result;
        }

        private static string EscapeJson(string s)
        {
            // Backslashes are doubled before quotes are escaped. Otherwise the backslash added for
            // each quote would be doubled as well.
            return s.Replace("\\", "\\\\").Replace("\"", "\\\"");
        }
    }
}
