// Заглушка (stand-in) AutoCAD .NET API: приложение и документы (Autodesk.AutoCAD.ApplicationServices
// и ApplicationServices.Core). Это не AutoCAD: документы открываются из текстовых файлов чертежа
// (см. DrawingFile.cs), главное окно — скрытое окно WinForms, сообщения печатаются в консоль.
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.ApplicationServices
{
    public class DocumentLock : IDisposable
    {
        /// <summary>
        /// Locking does nothing here: the object returned by LockDocument guards nothing, unlike
        /// AutoCAD's document lock.
        /// </summary>
        public void Dispose()
        {
        }
    }

    public class Document
    {
        internal Document(Database database)
        {
            Database = database;
            Editor = new Editor(this);
        }

        public Database Database { get; }
        public Editor Editor { get; }
        public string Name => Database.Filename;

        public DocumentLock LockDocument() => new DocumentLock();

        /// <summary>Текст ставится в очередь командной строки и выполняется после текущей команды.</summary>
        public void SendStringToExecute(string command, bool activate, bool wrapUpInactiveDoc, bool echoCommand)
        {
            // The activate, wrapUpInactiveDoc and echoCommand arguments are ignored; the text is
            // only queued for the console host.
            CommandLine.Enqueue(command);
        }
    }

    public class DocumentCollectionEventArgs : EventArgs
    {
        internal DocumentCollectionEventArgs(Document document)
        {
            Document = document;
        }

        public Document Document { get; }
    }

    public delegate void DocumentCollectionEventHandler(object sender, DocumentCollectionEventArgs e);

    public class DocumentCollection
    {
        private readonly List<Document> _documents = new List<Document>();

        public Document MdiActiveDocument { get; private set; }

        public event DocumentCollectionEventHandler DocumentActivated;

        /// <summary>Открывает файл чертежа и делает его активным документом.</summary>
        public Document Open(string fileName)
        {
            return Activate(new Document(DrawingFile.Read(fileName)));
        }

        /// <summary>Новый пустой чертёж (шаблон не используется).</summary>
        public Document Add(string templateFileName)
        {
            // The template name is ignored and a blank database is used, whereas AutoCAD builds
            // the new drawing from the given template.
            return Activate(new Document(new Database(true, false)));
        }

        private Document Activate(Document document)
        {
            _documents.Add(document);
            MdiActiveDocument = document;
            HostApplicationServices.WorkingDatabase = document.Database;
            DocumentActivated?.Invoke(this, new DocumentCollectionEventArgs(document));
            return document;
        }
    }

    public static class Application
    {
        public static DocumentCollection DocumentManager => Core.Application.DocumentManager;

        public static Form MainWindow => Core.Application.MainWindow;

        public static void ShowAlertDialog(string message) => Core.Application.ShowAlertDialog(message);

        public static DialogResult ShowModalDialog(Form formToShow) => Core.Application.ShowModalDialog(formToShow);

        public static object GetSystemVariable(string name) => Core.Application.GetSystemVariable(name);

        public static void SetSystemVariable(string name, object value) => Core.Application.SetSystemVariable(name, value);

        public static void UpdateScreen() => Core.Application.UpdateScreen();
    }
}

namespace Autodesk.AutoCAD.ApplicationServices.Core
{
    public static class Application
    {
        private static Form _mainWindow;

        private static readonly Dictionary<string, object> _systemVariables = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase)
        {
            { "LAYOUTREGENCTL", (short)2 }
        };

        public static DocumentCollection DocumentManager { get; } = new DocumentCollection();

        /// <summary>Скрытое окно WinForms — владелец модальных диалогов; как окно AutoCAD, занимает рабочую область экрана.</summary>
        public static Form MainWindow
        {
            get
            {
                if (_mainWindow == null)
                {
                    _mainWindow = new Form { Text = "AutoCAD (заглушка)", ShowInTaskbar = false, Bounds = Screen.PrimaryScreen.WorkingArea };
                }
                return _mainWindow;
            }
        }

        public static void ShowAlertDialog(string message)
        {
            // This prints the message to the console instead of showing AutoCAD's modal alert box.
            Console.Out.Write($"\n[AutoCAD] {message}\n");
        }

        public static DialogResult ShowModalDialog(Form formToShow) => formToShow.ShowDialog(MainWindow);

        public static object GetSystemVariable(string name)
        {
            if (!_systemVariables.TryGetValue(name, out var value))
            {
                // Only LAYOUTREGENCTL is defined, so any other name throws here, whereas AutoCAD
                // knows many system variables.
                throw new Runtime.Exception(ErrorStatus.InvalidInput, $"eInvalidInput: системная переменная {name}");
            }
            return value;
        }

        public static void SetSystemVariable(string name, object value)
        {
            GetSystemVariable(name);
            _systemVariables[name] = value;
        }

        /// <summary>Экрана нет: обновлять нечего.</summary>
        public static void UpdateScreen()
        {
        }
    }
}
