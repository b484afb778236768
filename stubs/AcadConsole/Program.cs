// Заглушка (stand-in) AutoCAD: консольный хост, заменяющий само приложение AutoCAD.
// Делает только то, что делает AutoCAD для плагина: NETLOAD, открытие чертежа,
// командная строка (ввод со stdin), выполнение очереди SendStringToExecute, выгрузка при выходе.
// Запуск: mono AcadConsole.exe <FindListPlugin.dll> [файл чертежа]
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using Autodesk.AutoCAD.Runtime;
using AcadApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using WinFormsApp = System.Windows.Forms.Application;

namespace AcadConsole
{
    internal static class Program
    {
        [STAThread]
        private static int Main(string[] args)
        {
            Console.OutputEncoding = new UTF8Encoding(false);
            // Исключения в обработчиках событий форм — в наш catch, а не в окно ошибки WinForms
            WinFormsApp.SetUnhandledExceptionMode(System.Windows.Forms.UnhandledExceptionMode.ThrowException);

            if (args.Length < 1 || args.Length > 2)
            {
                Console.Error.WriteLine("Использование: AcadConsole.exe <FindListPlugin.dll> [файл чертежа]");
                return 1;
            }

            string pluginPath = Path.GetFullPath(args[0]);
            if (!File.Exists(pluginPath))
            {
                Console.Error.WriteLine("Файл плагина не найден: " + pluginPath);
                return 1;
            }

            string drawingPath = args.Length == 2 ? Path.GetFullPath(args[1]) : null;
            if (drawingPath != null && !File.Exists(drawingPath))
            {
                Console.Error.WriteLine("Файл чертежа не найден: " + drawingPath);
                return 1;
            }

            try
            {
                ExtensionLoader.Load(pluginPath);
                if (drawingPath != null)
                {
                    AcadApp.DocumentManager.Open(drawingPath);
                }
                else
                {
                    AcadApp.DocumentManager.Add(null);
                }
            }
            catch (System.Exception ex)
            {
                Console.Error.WriteLine("Ошибка запуска: " + ex);
                return 1;
            }

            var input = new PumpingStdinReader();
            CommandLine.Input = input;

            while (true)
            {
                try
                {
                    // Сначала — текст, поставленный в очередь SendStringToExecute
                    while (CommandLine.RunNext())
                    {
                        WinFormsApp.DoEvents();
                    }

                    Console.Write("\nCommand: ");
                    Console.Out.Flush();
                    string line = input.ReadLine();

                    // Typing QUIT or reaching the end of input ends the session at once, whereas
                    // AutoCAD's QUIT first asks whether to save a changed drawing.
                    if (line == null || string.Equals(line.Trim(), "QUIT", StringComparison.OrdinalIgnoreCase))
                    {
                        break;
                    }

                    if (line.Trim().Length == 0)
                    {
                        continue;
                    }

                    CommandLine.Execute(line.Trim());
                }
                catch (System.Exception ex)
                {
                    Console.WriteLine();
                    Console.WriteLine("Ошибка выполнения команды: " + ex);
                }
            }

            Console.WriteLine();
            try
            {
                ExtensionLoader.Unload();
            }
            catch (System.Exception ex)
            {
                Console.WriteLine("Ошибка выгрузки плагина: " + ex);
            }

            return 0;
        }
    }

    /// <summary>
    /// Чтение строк stdin, при котором окна WinForms остаются отзывчивыми:
    /// stdin читается в фоновом потоке, а ReadLine на главном потоке крутит DoEvents.
    /// </summary>
    internal sealed class PumpingStdinReader : TextReader
    {
        private readonly object _lock = new object();
        private readonly Queue<string> _lines = new Queue<string>();
        private bool _endOfInput;

        public PumpingStdinReader()
        {
            var thread = new Thread(ReadStdin);
            thread.IsBackground = true;
            thread.Start();
        }

        public override string ReadLine()
        {
            while (true)
            {
                lock (_lock)
                {
                    if (_lines.Count > 0)
                    {
                        return _lines.Dequeue();
                    }

                    if (_endOfInput)
                    {
                        return null;
                    }
                }

                WinFormsApp.DoEvents();
                Thread.Sleep(20);
            }
        }

        private void ReadStdin()
        {
            var reader = new StreamReader(Console.OpenStandardInput(), new UTF8Encoding(false));
            string line;
            while ((line = reader.ReadLine()) != null)
            {
                lock (_lock)
                {
                    _lines.Enqueue(line);
                }
            }

            lock (_lock)
            {
                _endOfInput = true;
            }
        }
    }
}
