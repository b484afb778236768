using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;

namespace FindListPlugin.Licensing
{
    /// <summary>
    /// Проверка и активация лицензии через сервер лицензий.
    /// Активированный ключ хранится в license.json (JSON пишется и читается вручную).
    /// </summary>
    public class LicenseManager
    {
        private const int TimeoutMs = 3000;

        private readonly string _product;
        private readonly string _pluginId;
        private readonly string _apiBaseUrl;

        private static readonly string LicenseFilePath =
            Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "zalviTra", "FindListPlugin", "license.json"
            );

        public LicenseManager(string product, string pluginId, string apiBaseUrl)
        {
            _product = product;
            _pluginId = pluginId;

            // Адрес сервера можно переопределить переменной окружения
            string overrideUrl = Environment.GetEnvironmentVariable("FINDLIST_LICENSE_URL");
            _apiBaseUrl = (string.IsNullOrWhiteSpace(overrideUrl) ? apiBaseUrl : overrideUrl).Trim().TrimEnd('/');
        }

        /// <summary>
        /// true — есть сохранённая лицензия и сервер подтвердил её ("valid": true)
        /// </summary>
        public bool HasValidLicense()
        {
            var stored = ReadStoredLicense();
            if (stored == null)
            {
                return false;
            }

            try
            {
                var response = Post("/api/license/validate", new Dictionary<string, string>
                {
                    { "product", _product },
                    { "pluginId", _pluginId },
                    { "key", stored.Key },
                    { "machineId", GetMachineId() }
                });
                return response.IsSuccess && IsTrue(response.Fields, "valid");
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Активирует ключ на сервере; лицензия сохраняется только если сервер её принял
        /// </summary>
        public LicenseActivationResult Activate(string key)
        {
            key = key?.Trim();
            if (string.IsNullOrEmpty(key))
            {
                return new LicenseActivationResult(false, "Введите лицензионный ключ.");
            }

            ServerResponse response;
            try
            {
                response = Post("/api/license/activate", new Dictionary<string, string>
                {
                    { "product", _product },
                    { "pluginId", _pluginId },
                    { "key", key },
                    { "machineId", GetMachineId() }
                });
            }
            catch (Exception ex)
            {
                return new LicenseActivationResult(false, $"Не удалось связаться с сервером лицензий: {ex.Message}");
            }

            response.Fields.TryGetValue("message", out string message);
            if (message == "null")
            {
                message = null;
            }

            if (response.IsSuccess && IsTrue(response.Fields, "success"))
            {
                try
                {
                    SaveLicense(key, DateTime.Now);
                }
                catch (Exception ex)
                {
                    return new LicenseActivationResult(false, $"Лицензия принята сервером, но не сохранена: {ex.Message}");
                }
                return new LicenseActivationResult(true, string.IsNullOrEmpty(message) ? "Лицензия активирована." : message);
            }

            return new LicenseActivationResult(false,
                string.IsNullOrEmpty(message) ? $"Сервер отклонил активацию (код {response.StatusCode})." : message);
        }

        /// <summary>
        /// Сохранённая лицензия для показа пользователю (null — лицензия не активирована)
        /// </summary>
        public LicenseInfo GetLicenseInfo()
        {
            var stored = ReadStoredLicense();
            if (stored == null)
            {
                return null;
            }
            return new LicenseInfo(MaskKey(stored.Key), stored.ActivatedAt);
        }

        /// <summary>
        /// Идентификатор компьютера: SHA-256 от имени компьютера и пользователя
        /// </summary>
        public static string GetMachineId()
        {
            using (var sha = SHA256.Create())
            {
                byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(Environment.MachineName + Environment.UserName));
                var sb = new StringBuilder(hash.Length * 2);
                foreach (byte b in hash)
                {
                    sb.Append(b.ToString("x2"));
                }
                return sb.ToString();
            }
        }

        private static string MaskKey(string key)
        {
            if (key.Length <= 8)
            {
                return new string('*', key.Length);
            }
            return key.Substring(0, 4) + new string('*', key.Length - 8) + key.Substring(key.Length - 4);
        }

        // ==================== ХРАНЕНИЕ ====================

        private class StoredLicense
        {
            public string Key;
            public DateTime? ActivatedAt;
        }

        private static StoredLicense ReadStoredLicense()
        {
            try
            {
                if (!File.Exists(LicenseFilePath))
                {
                    return null;
                }

                var fields = ParseJsonObject(File.ReadAllText(LicenseFilePath, Encoding.UTF8));
                if (!fields.TryGetValue("key", out string key) || string.IsNullOrWhiteSpace(key))
                {
                    return null;
                }

                DateTime? activatedAt = null;
                if (fields.TryGetValue("activatedAt", out string dateStr) &&
                    DateTime.TryParse(dateStr, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out DateTime date))
                {
                    activatedAt = date;
                }

                return new StoredLicense { Key = key, ActivatedAt = activatedAt };
            }
            catch
            {
                return null;
            }
        }

        private static void SaveLicense(string key, DateTime activatedAt)
        {
            string dir = Path.GetDirectoryName(LicenseFilePath);
            if (!Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }

            var sb = new StringBuilder();
            sb.AppendLine("{");
            sb.AppendLine($"  \"key\": \"{EscapeJson(key)}\",");
            sb.AppendLine($"  \"activatedAt\": \"{activatedAt.ToString("o", CultureInfo.InvariantCulture)}\"");
            sb.Append("}");
            File.WriteAllText(LicenseFilePath, sb.ToString(), Encoding.UTF8);
        }

        // ==================== СЕРВЕР ====================

        private class ServerResponse
        {
            public int StatusCode;
            public Dictionary<string, string> Fields;

            public bool IsSuccess
            {
                get { return StatusCode >= 200 && StatusCode < 300; }
            }
        }

        /// <summary>
        /// POST с JSON-телом. Ответы 4xx/5xx тоже читаются (в них сообщение сервера);
        /// сетевые ошибки без ответа пробрасываются
        /// </summary>
        private ServerResponse Post(string path, Dictionary<string, string> body)
        {
            var sb = new StringBuilder("{");
            bool first = true;
            foreach (var kv in body)
            {
                if (!first)
                {
                    sb.Append(",");
                }
                sb.Append($"\"{EscapeJson(kv.Key)}\":\"{EscapeJson(kv.Value ?? "")}\"");
                first = false;
            }
            sb.Append("}");
            byte[] data = Encoding.UTF8.GetBytes(sb.ToString());

            var request = (HttpWebRequest)WebRequest.Create(_apiBaseUrl + path);
            request.Method = "POST";
            request.ContentType = "application/json; charset=utf-8";
            request.Accept = "application/json";
            request.Timeout = TimeoutMs;
            request.ReadWriteTimeout = TimeoutMs;
            request.ContentLength = data.Length;

            using (Stream stream = request.GetRequestStream())
            {
                stream.Write(data, 0, data.Length);
            }

            HttpWebResponse response;
            try
            {
                response = (HttpWebResponse)request.GetResponse();
            }
            catch (WebException ex) when (ex.Response is HttpWebResponse)
            {
                response = (HttpWebResponse)ex.Response;
            }

            using (response)
            using (var reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
            {
                Dictionary<string, string> fields;
                try
                {
                    fields = ParseJsonObject(reader.ReadToEnd());
                }
                catch
                {
                    fields = new Dictionary<string, string>();
                }
                return new ServerResponse { StatusCode = (int)response.StatusCode, Fields = fields };
            }
        }

        private static bool IsTrue(Dictionary<string, string> fields, string name)
        {
            return fields.TryGetValue(name, out string value) && value == "true";
        }

        // ==================== JSON ====================

        /// <summary>
        /// Разбирает поля верхнего уровня JSON-объекта: строки — без кавычек и экранирования,
        /// остальные значения (true, числа, вложенные объекты) — как есть
        /// </summary>
        private static Dictionary<string, string> ParseJsonObject(string json)
        {
            var result = new Dictionary<string, string>(StringComparer.Ordinal);
            int i = 0;
            SkipWhitespace(json, ref i);
            if (i >= json.Length || json[i] != '{')
            {
                throw new FormatException("Ожидался JSON-объект");
            }
            i++;

            while (true)
            {
                SkipWhitespace(json, ref i);
                if (i < json.Length && json[i] == '}')
                {
                    break;
                }

                string name = ReadJsonString(json, ref i);
                SkipWhitespace(json, ref i);
                if (i >= json.Length || json[i] != ':')
                {
                    throw new FormatException("Ожидался символ ':'");
                }
                i++;
                SkipWhitespace(json, ref i);

                string value;
                if (i < json.Length && json[i] == '"')
                {
                    value = ReadJsonString(json, ref i);
                }
                else
                {
                    int start = i;
                    int depth = 0;
                    bool inString = false;
                    for (; i < json.Length; i++)
                    {
                        char c = json[i];
                        if (inString)
                        {
                            if (c == '\\')
                            {
                                i++;
                            }
                            else if (c == '"')
                            {
                                inString = false;
                            }
                            continue;
                        }
                        if (c == '"')
                        {
                            inString = true;
                        }
                        else if (c == '{' || c == '[')
                        {
                            depth++;
                        }
                        else if (c == '}' || c == ']')
                        {
                            if (depth == 0)
                            {
                                break;
                            }
                            depth--;
                        }
                        else if (c == ',' && depth == 0)
                        {
                            break;
                        }
                    }
                    value = json.Substring(start, i - start).Trim();
                }
                result[name] = value;

                SkipWhitespace(json, ref i);
                if (i < json.Length && json[i] == ',')
                {
                    i++;
                    continue;
                }
                if (i < json.Length && json[i] == '}')
                {
                    break;
                }
                throw new FormatException("Некорректный JSON");
            }
            return result;
        }

        private static void SkipWhitespace(string json, ref int i)
        {
            while (i < json.Length && char.IsWhiteSpace(json[i]))
            {
                i++;
            }
        }

        private static string ReadJsonString(string json, ref int i)
        {
            if (i >= json.Length || json[i] != '"')
            {
                throw new FormatException("Ожидалась строка");
            }
            i++;

            var sb = new StringBuilder();
            while (i < json.Length)
            {
                char c = json[i++];
                if (c == '"')
                {
                    return sb.ToString();
                }
                if (c != '\\')
                {
                    sb.Append(c);
                    continue;
                }
                if (i >= json.Length)
                {
                    break;
                }

                char esc = json[i++];
                switch (esc)
                {
                    case 'n': sb.Append('\n'); break;
                    case 'r': sb.Append('\r'); break;
                    case 't': sb.Append('\t'); break;
                    case 'b': sb.Append('\b'); break;
                    case 'f': sb.Append('\f'); break;
                    case 'u':
                        if (i + 4 > json.Length)
                        {
                            throw new FormatException("Некорректная escape-последовательность");
                        }
                        sb.Append((char)int.Parse(json.Substring(i, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture));
                        i += 4;
                        break;
                    default: sb.Append(esc); break;
                }
            }
            throw new FormatException("Незакрытая строка");
        }

        private static string EscapeJson(string s)
        {
            var sb = new StringBuilder();
            foreach (char c in s)
            {
                if (c == '\\' || c == '"')
                {
                    sb.Append('\\').Append(c);
                }
                else if (c < ' ')
                {
                    sb.Append("\\u").Append(((int)c).ToString("x4"));
                }
                else
                {
                    sb.Append(c);
                }
            }
            return sb.ToString();
        }
    }
}
