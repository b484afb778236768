/*
 * Checks and activates a license key against a license server over HTTP, and keeps the accepted
 * key in a per-user JSON file under the roaming application data folder. Activate and
 * HasValidLicense both send the same four fields (product, plugin id, key and a hashed machine id)
 * through Post, then read single fields from the reply with JsonField. Only Activate writes the
 * file, and only after the server reports success. HasValidLicense and GetLicenseInfo read it back
 * through ReadStoredLicense. Network and file errors in these three public methods come back as
 * false, null or a failed result rather than as exceptions.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace FindListPlugin.Licensing
{
    /// <summary>
    /// Проверка и активация лицензии через сервер лицензий.
    /// Активированный ключ хранится в license.json (JSON пишется и читается вручную).
    /// </summary>
    public class LicenseManager
    {
        /// <summary>
        /// Post uses this both as the request timeout and as the stream read/write timeout, so an
        /// unreachable server fails a check within a few seconds instead of blocking the caller for
        /// long.
        /// </summary>
        private const int TimeoutMs = 3000;

        private readonly string _product;
        private readonly string _pluginId;
        private readonly string _apiBaseUrl;

        /// <summary>
        /// The path is static, so every instance shares one file per Windows user profile.
        /// </summary>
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
            // A non-blank environment value replaces the constructor argument. Trimming the
            // trailing '/' keeps the join with paths that start with '/' clean: a base ending in
            // '/' would otherwise produce "//api/license/activate".
            _apiBaseUrl = (string.IsNullOrWhiteSpace(overrideUrl) ? apiBaseUrl : overrideUrl).Trim().TrimEnd('/');
        }

        /// <summary>
        /// true — есть сохранённая лицензия и сервер подтвердил её ("valid": true)
        /// </summary>
        public bool HasValidLicense()
        {
            // Without a stored key the server is never contacted, so an unactivated install is
            // reported invalid even when offline.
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
                // Both a 2xx status and a "valid" field reading true are required. Any exception,
                // such as a timeout or DNS failure, falls to the catch below and also counts as
                // not valid.
                return response.IsSuccess && JsonField(response.Body, "valid") == "true";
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
            // Trimming first means whitespace-only input is rejected locally, without a server
            // round trip.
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
                // Only failures without any HTTP reply reach here, because Post returns 4xx and
                // 5xx bodies as normal responses.
                return new LicenseActivationResult(false, $"Не удалось связаться с сервером лицензий: {ex.Message}");
            }

            // The message is read before branching, so the server's own text is shown on both
            // acceptance and rejection.
            string message = JsonField(response.Body, "message");
            if (response.IsSuccess && JsonField(response.Body, "success") == "true")
            {
                try
                {
                    // If the file cannot be written, the result is reported as a failure even
                    // though the server has already accepted the key.
                    SaveLicense(key, DateTime.Now);
                }
                catch (Exception ex)
                {
                    return new LicenseActivationResult(false, $"Лицензия принята сервером, но не сохранена: {ex.Message}");
                }
                return new LicenseActivationResult(true, string.IsNullOrEmpty(message) ? "Лицензия активирована." : message);
            }

            // For example, a 403 reply whose body has no "message" field yields the fallback text
            // ending in "(код 403).".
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
            // The raw key leaves this class only inside validation requests; callers that display
            // it always get the masked form.
            return new LicenseInfo(MaskKey(stored.Key), stored.ActivatedAt);
        }

        /// <summary>
        /// Идентификатор компьютера: SHA-256 от имени компьютера и пользователя
        /// </summary>
        private static string GetMachineId()
        {
            // The same machine name and user name always give the same 64-character lowercase hex
            // id. Another Windows user on the same computer gets a different id.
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
            // Example: "ABCD-1234-WXYZ" has 14 characters, so it becomes "ABCD" + 6 asterisks +
            // "WXYZ". Keys of 8 characters or fewer are fully starred, so no characters are shown.
            if (key.Length <= 8)
            {
                return new string('*', key.Length);
            }
            return key.Substring(0, 4) + new string('*', key.Length - 8) + key.Substring(key.Length - 4);
        }

        // ==================== ХРАНЕНИЕ ====================

        private static LicenseInfo ReadStoredLicense()
        {
            try
            {
                // A missing file, a read error or a blank key all give null, which callers treat
                // as "not activated".
                if (!File.Exists(LicenseFilePath))
                {
                    return null;
                }

                string json = File.ReadAllText(LicenseFilePath, Encoding.UTF8);
                string key = JsonField(json, "key");
                if (string.IsNullOrWhiteSpace(key))
                {
                    return null;
                }

                DateTime? activatedAt = null;
                // RoundtripKind keeps the offset written by the "o" format in SaveLicense. A
                // missing or unparseable date leaves ActivatedAt null, but the key is still used.
                if (DateTime.TryParse(JsonField(json, "activatedAt"), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out DateTime date))
                {
                    activatedAt = date;
                }

                return new LicenseInfo(key, activatedAt);
            }
            catch
            {
                return null;
            }
        }

        private static void SaveLicense(string key, DateTime activatedAt)
        {
            string dir = Path.GetDirectoryName(LicenseFilePath);
            // This creates the whole folder chain the first time a license is saved.
            if (!Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }

            // The file is written by hand with exactly two string fields, in the shape JsonField
            // reads back. Any previous license file is overwritten.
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
            public string Body;

            public bool IsSuccess
            {
                // Only 2xx codes count as success. A 4xx or 5xx reply still carries a body that
                // callers read for its message.
                get { return StatusCode >= 200 && StatusCode < 300; }
            }
        }

        /// <summary>
        /// POST с JSON-телом. Ответы 4xx/5xx тоже читаются (в них сообщение сервера);
        /// сетевые ошибки без ответа пробрасываются
        /// </summary>
        private ServerResponse Post(string path, Dictionary<string, string> body)
        {
            // Every value is sent as a JSON string, and null becomes "".
            var fields = new List<string>();
            foreach (var kv in body)
            {
                fields.Add($"\"{kv.Key}\":\"{EscapeJson(kv.Value ?? "")}\"");
            }
            byte[] data = Encoding.UTF8.GetBytes("{" + string.Join(",", fields) + "}");

            // ContentLength was set from the UTF-8 byte count, not the character count, so
            // Cyrillic characters in values are counted correctly.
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

            // Disposes the response whichever path produced it.
            using (response)
            using (var reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
            {
                return new ServerResponse { StatusCode = (int)response.StatusCode, Body = reader.ReadToEnd() };
            }
        }

        // ==================== JSON ====================

        /// <summary>
        /// Значение поля верхнего уровня JSON: строка — без кавычек и экранирования,
        /// иначе как есть (true, число); null — поля нет
        /// </summary>
        private static string JsonField(string json, string name)
        {
            // Takes the first occurrence of "name": anywhere in the text. The value is either a
            // quoted string that may contain backslash escapes, or a bare run of characters up to
            // a comma, '}' or whitespace. For {"valid": true} the v group gives "true". For
            // {"message":"a\"b"} the s group is unescaped to a"b.
            var match = Regex.Match(json ?? "", "\"" + name + "\"\\s*:\\s*(?:\"(?<s>(?:[^\"\\\\]|\\\\.)*)\"|(?<v>[^,}\\s]+))");
            if (!match.Success)
            {
                return null;
            }
            return match.Groups["s"].Success ? Regex.Unescape(match.Groups["s"].Value) : match.Groups["v"].Value;
        }

        /// <summary>
        /// Backslashes are doubled before quotes are escaped, so the backslashes added for quotes
        /// are not doubled again. For example, a"b\ becomes a\"b\\.
        /// </summary>
        private static string EscapeJson(string s)
        {
            return s.Replace("\\", "\\\\").Replace("\"", "\\\"");
        }
    }
}
