/*
 * Sets up one plugin environment shared by every test, plus the helpers that drive it. The static
 * constructor, forced at module load, creates a unique temp root, points XDG_CONFIG_HOME at it,
 * reserves a loopback port for the license URL and only then loads the plugin. Open copies
 * drawings, Run captures console output and feeds prompt answers, and OnDialog timers act on modal
 * windows that Run later tears down. Tests run one at a time because all of this is static state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using Document = Autodesk.AutoCAD.ApplicationServices.Document;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;
using FindFramesPlugin.Services;
using Xunit;
using AcadApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FindListPlugin.Tests
{
    /// <summary>
    /// Среда тестов, как в AutoCAD: плагин загружен через NETLOAD заглушки, команды идут через её
    /// командную строку. Файлы плагина (масштабы, лицензия, журналы) — во временной папке.
    /// </summary>
    internal static class Acad
    {
        /// <summary>
        /// Armed by OnDialog and disposed by Run, so a watcher set before one Run never fires in a
        /// later one.
        /// </summary>
        private static readonly List<Timer> _dialogWatchers = new List<Timer>();

        public static readonly string TempRoot = Path.Combine(Path.GetTempPath(), "FindListPluginTests-" + Guid.NewGuid().ToString("N"));
        public static readonly int LicensePort;

        /// <summary>Папка настроек задаётся до первого обращения к классам плагина, какой бы тест ни шёл первым.</summary>
        [ModuleInitializer]
        internal static void Start() => RuntimeHelpers.RunClassConstructor(typeof(Acad).TypeHandle);

        static Acad()
        {
            Directory.CreateDirectory(TempRoot);
            // Mono берёт ApplicationData из XDG_CONFIG_HOME
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", TempRoot);
            // Port 0 lets the OS pick a free port; the listener stops at once so the license
            // server can bind that port later.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            LicensePort = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            // Set before the plugin assembly is loaded on the next line.
            Environment.SetEnvironmentVariable("FINDLIST_LICENSE_URL", $"http://127.0.0.1:{LicensePort}");
            ExtensionLoader.Load(typeof(FindFramesPlugin.Commands).Assembly.Location);
        }

        /// <summary>Открывает копию чертежа из Drawings; масштаб (если задан) сохранён для неё заранее.</summary>
        public static Document Open(string drawing, double scale = 0)
        {
            // The GUID prefix gives each call its own file and its own saved scale: frames.txt
            // opened with 50 reads 50, and opened again with no scale reads 0.
            string copy = Path.Combine(TempRoot, Guid.NewGuid().ToString("N") + "-" + drawing);
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Drawings", drawing), copy);
            if (scale > 0)
            {
                DrawingScaleStorage.Save(copy, scale);
            }
            return AcadApp.DocumentManager.Open(copy);
        }

        /// <summary>
        /// Выполняет команду (если задана) с ответами на её запросы, затем команды из очереди SendStringToExecute
        /// (перед каждой — betweenSteps); возвращает вывод командной строки.
        /// </summary>
        public static string Run(string command, string[] answers = null, Action betweenSteps = null)
        {
            var output = new StringWriter();
            var console = Console.Out;
            Console.SetOut(output);
            // Gives one answer per line to the prompts; with no answers the reader is empty.
            CommandLine.Input = new StringReader(string.Join("\n", answers ?? new string[0]));
            try
            {
                if (command != null)
                {
                    CommandLine.Execute(command);
                }
                // A do-while, so betweenSteps runs once even with an empty queue, and once before
                // each queued command until RunNext returns false.
                do
                {
                    betweenSteps?.Invoke();
                }
                while (CommandLine.RunNext());
            }
            finally
            {
                // Runs even when a command throws, so no captured console, watcher or progress
                // dialog outlives this run into the next test.
                Console.SetOut(console);
                foreach (var watcher in _dialogWatchers)
                {
                    watcher.Dispose();
                }
                _dialogWatchers.Clear();
                FindFramesPlugin.Commands.CurrentProgressDialog?.Close();
                FindFramesPlugin.Commands.CurrentProgressDialog = null;
            }
            return output.ToString();
        }

        /// <summary>Когда откроется окно, подходящее под match, выполняет с ним action (один раз).</summary>
        public static void OnDialog<T>(Action<T> action, Func<Form, bool> match = null) where T : Form
        {
            // A Windows Forms timer ticks through the message loop, so it still fires while a
            // modal dialog runs its own loop during Run.
            var watcher = new Timer { Interval = 50 };
            watcher.Tick += (s, e) =>
            {
                var form = Application.OpenForms.OfType<T>().FirstOrDefault(f => f.Visible && (match == null || match(f)));
                if (form != null)
                {
                    // Stopped first so the action runs only once.
                    watcher.Stop();
                    action(form);
                }
            };
            _dialogWatchers.Add(watcher);
            watcher.Start();
        }

        /// <summary>Окно сообщения (MessageBox) закрывается ответом result.</summary>
        public static void AnswerMessageBox(DialogResult result)
        {
            // Matched by runtime type name because T is plain Form here; setting DialogResult
            // closes the modal form.
            OnDialog<Form>(f => f.DialogResult = result, f => f.GetType().Name == "MessageBoxForm");
        }

        public static IEnumerable<Control> AllControls(Control parent) =>
            parent.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(AllControls(c)));

        public static void Click(Form form, string buttonText)
        {
            AllControls(form).OfType<Button>().First(b => b.Text == buttonText).PerformClick();
        }

        public static T Get<T>(ObjectId id) where T : DBObject
        {
            using (var tr = id.Database.TransactionManager.StartTransaction())
            {
                return (T)tr.GetObject(id, OpenMode.ForRead);
            }
        }

        /// <summary>
        /// Keeps model-space objects of type T; Table derives from BlockReference, so asking for
        /// BlockReference also returns tables.
        /// </summary>
        public static List<T> ModelSpace<T>(Database db) where T : Entity =>
            Get<BlockTableRecord>(SymbolUtilityServices.GetBlockModelSpaceId(db)).Cast<ObjectId>().Select(Get<DBObject>).OfType<T>().ToList();

        public static Layout Layout(string name) => Get<Layout>(LayoutManager.Current.GetLayoutId(name));

        public static List<string> LayoutNames(Database db) =>
            Get<DBDictionary>(db.LayoutDictionaryId).Cast<DBDictionaryEntry>().Select(e => e.Key).ToList();
    }
}

namespace System.Runtime.CompilerServices
{
    /// <summary>В .NET Framework 4.8 этого атрибута нет; компилятор ищет его по имени.</summary>
    internal sealed class ModuleInitializerAttribute : Attribute
    {
    }
}
