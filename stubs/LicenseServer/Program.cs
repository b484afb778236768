// Заглушка (stand-in) сервера лицензий: заменяет настоящий сервер лицензий плагина.
// Слушает http://127.0.0.1:<порт>/ и отклоняет каждый запрос (HTTP 403, JSON).
// Запуск: mono LicenseServer.exe <порт>; работает, пока процесс не завершат.
using System;
using System.Net;
using System.Text;

namespace LicenseServer
{
    /// <summary>
    /// Exits with code 1 on a bad port argument (one integer from 1 to 65535), a failed listener
    /// start or a failed accept. Requests are answered one at a time and each is logged; an error
    /// while replying is only logged.
    /// </summary>
    internal static class Program
    {
        private const string ResponseJson =
            "{\"success\":false,\"valid\":false,\"message\":\"Лицензия отклонена: сервер лицензий недоступен (заглушка)\"}";

        private static int Main(string[] args)
        {
            Console.OutputEncoding = new UTF8Encoding(false);

            int port;
            if (args.Length != 1 || !int.TryParse(args[0], out port) || port < 1 || port > 65535)
            {
                Console.Error.WriteLine("Использование: LicenseServer.exe <порт>");
                return 1;
            }

            string prefix = "http://127.0.0.1:" + port + "/";
            var listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            try
            {
                listener.Start();
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("Не удалось запустить сервер на " + prefix + ": " + ex.Message);
                return 1;
            }

            Console.WriteLine("Заглушка сервера лицензий слушает " + prefix);
            byte[] body = new UTF8Encoding(false).GetBytes(ResponseJson);

            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine("Ошибка приёма запроса: " + ex.Message);
                    return 1;
                }

                Console.WriteLine(DateTime.Now.ToString("HH:mm:ss") + " " + context.Request.HttpMethod + " "
                    + context.Request.Url.PathAndQuery + " -> 403 (лицензия отклонена)");

                try
                {
                    var response = context.Response;
                    response.StatusCode = 403;
                    response.ContentType = "application/json; charset=utf-8";
                    response.ContentLength64 = body.Length;
                    response.OutputStream.Write(body, 0, body.Length);
                    response.Close();
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine("Ошибка ответа: " + ex.Message);
                }
            }
        }
    }
}
