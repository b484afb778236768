// Заглушка (stand-in) AutoCAD .NET API: пространство имён Autodesk.AutoCAD.Runtime.
// Это не AutoCAD: NETLOAD (ExtensionLoader) и командная строка (CommandLine) в объёме,
// нужном консольному хосту stubs/AcadConsole и тестам.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace Autodesk.AutoCAD.Runtime
{
    public enum ErrorStatus
    {
        OK = 0,
        NullObjectId,
        WasErased,
        KeyNotFound,
        DuplicateKey,
        InvalidInput,
        InvalidIndex,
        InvalidExtents
    }

    public class Exception : System.Exception
    {
        public Exception(ErrorStatus errorStatus)
            : this(errorStatus, "e" + errorStatus)
        {
        }

        public Exception(ErrorStatus errorStatus, string message)
            : base(message)
        {
            ErrorStatus = errorStatus;
        }

        public ErrorStatus ErrorStatus { get; }
    }

    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public sealed class CommandMethodAttribute : Attribute
    {
        /// <summary>
        /// Only a global-name constructor exists in this stub, while the AutoCAD attribute also has
        /// constructors that take a group name, a local name and command flags.
        /// </summary>
        public CommandMethodAttribute(string globalName)
        {
            GlobalName = globalName;
        }

        public string GlobalName { get; }
    }

    public interface IExtensionApplication
    {
        void Initialize();
        void Terminate();
    }

    /// <summary>NETLOAD: регистрирует команды сборки и вызывает Initialize.</summary>
    public static class ExtensionLoader
    {
        private static readonly List<Assembly> _loaded = new List<Assembly>();
        private static readonly List<IExtensionApplication> _applications = new List<IExtensionApplication>();

        public static Assembly Load(string path)
        {
            var assembly = Assembly.LoadFrom(Path.GetFullPath(path));
            if (_loaded.Contains(assembly))
            {
                return assembly;
            }
            _loaded.Add(assembly);

            foreach (var type in assembly.GetTypes().Where(t => t.IsClass && !t.IsAbstract))
            {
                // Один экземпляр на класс: общий для команд и IExtensionApplication
                object instance = null;
                Func<object> getInstance = () => instance ?? (instance = Activator.CreateInstance(type));

                foreach (var method in type.GetMethods(BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static))
                {
                    foreach (var attribute in method.GetCustomAttributes<CommandMethodAttribute>())
                    {
                        var m = method;
                        CommandLine.Register(attribute.GlobalName, () => m.Invoke(m.IsStatic ? null : getInstance(), null));
                    }
                }

                if (typeof(IExtensionApplication).IsAssignableFrom(type))
                {
                    var application = (IExtensionApplication)getInstance();
                    _applications.Add(application);
                    application.Initialize();
                }
            }
            return assembly;
        }

        /// <summary>Выгрузка при выходе: Terminate для каждого приложения.</summary>
        public static void Unload()
        {
            foreach (var application in _applications)
            {
                application.Terminate();
            }
            _applications.Clear();
        }
    }

    /// <summary>
    /// Командная строка: имя команды запускает её метод, следующие строки ввода отвечают на её запросы,
    /// текст SendStringToExecute ставится в очередь и выполняется после текущей команды.
    /// </summary>
    public static class CommandLine
    {
        private static readonly Dictionary<string, Action> _commands = new Dictionary<string, Action>(StringComparer.OrdinalIgnoreCase);
        private static readonly Queue<string> _queue = new Queue<string>();

        /// <summary>Откуда запросы (GetPoint, GetKeywords…) читают ответы.</summary>
        public static TextReader Input { get; set; } = Console.In;

        internal static void Register(string name, Action command)
        {
            _commands[name] = command;
        }

        internal static void Enqueue(string text)
        {
            foreach (var token in text.Split(new[] { ' ', '\n', '\r', '\t' }, StringSplitOptions.RemoveEmptyEntries))
            {
                _queue.Enqueue(token);
            }
        }

        /// <summary>Выполняет команду по имени; false, если такой команды нет.</summary>
        public static bool Execute(string commandName)
        {
            if (!_commands.TryGetValue(commandName.Trim(), out var command))
            {
                Console.Out.Write($"\nНеизвестная команда \"{commandName.Trim().ToUpperInvariant()}\".");
                return false;
            }
            try
            {
                command();
            }
            catch (TargetInvocationException ex)
            {
                Console.Out.Write($"\nНеобработанное исключение в команде {commandName.Trim().ToUpperInvariant()}: {ex.InnerException?.Message}");
            }
            return true;
        }

        /// <summary>Выполняет следующую команду из очереди SendStringToExecute; false, если очередь пуста.</summary>
        public static bool RunNext()
        {
            if (_queue.Count == 0)
            {
                return false;
            }
            Execute(_queue.Dequeue());
            return true;
        }
    }
}
