// Заглушка (stand-in) AutoCAD .NET API: командная строка редактора (Autodesk.AutoCAD.EditorInput).
// Это не AutoCAD: WriteMessage пишет в стандартный вывод, запросы читают следующую строку
// CommandLine.Input ("x,y" или ключевое слово; пустая строка — ключевое слово по умолчанию;
// непонятный ответ — запрос повторяется; конец ввода — отмена).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.EditorInput
{
    public enum PromptStatus
    {
        None = 5000,
        OK = 5100,
        Cancel = -5002,
        Error = -5001
    }

    public abstract class PromptOptions
    {
        protected PromptOptions(string message)
        {
            Message = message;
        }

        public string Message { get; set; }
        public bool AllowNone { get; set; }
    }

    public class PromptPointOptions : PromptOptions
    {
        public PromptPointOptions(string message)
            : base(message)
        {
        }
    }

    public class PromptCornerOptions : PromptOptions
    {
        /// <summary>
        /// The base point is dropped, so no rubber-band rectangle from it is shown and GetCorner
        /// reads input just like GetPoint, unlike AutoCAD, which keeps it as BasePoint and draws
        /// the rectangle from it.
        /// </summary>
        public PromptCornerOptions(string message, Point3d basePoint)
            : base(message)
        {
        }

        public bool UseDashedLine { get; set; }
    }

    public class KeywordCollection : IEnumerable<string>
    {
        private readonly List<string> _keywords = new List<string>();

        public string Default { get; set; }

        public void Add(string globalName) => _keywords.Add(globalName);

        public IEnumerator<string> GetEnumerator() => _keywords.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class PromptKeywordOptions : PromptOptions
    {
        public PromptKeywordOptions(string message)
            : base(message)
        {
        }

        public KeywordCollection Keywords { get; } = new KeywordCollection();
    }

    public class PromptResult
    {
        internal PromptResult(PromptStatus status, string stringResult)
        {
            Status = status;
            StringResult = stringResult;
        }

        public PromptStatus Status { get; }
        public string StringResult { get; }
    }

    public class PromptPointResult : PromptResult
    {
        internal PromptPointResult(PromptStatus status, Point3d value)
            : base(status, null)
        {
            Value = value;
        }

        public Point3d Value { get; }
    }

    public class Editor
    {
        private readonly Document _document;

        internal Editor(Document document)
        {
            _document = document;
        }

        /// <summary>
        /// Always the identity matrix in this stub, unlike AutoCAD, where this property reflects
        /// the current user coordinate system.
        /// </summary>
        public Matrix3d CurrentUserCoordinateSystem { get; } = Matrix3d.Identity;

        /// <summary>Видовой экран текущего пространства (первый в его блоке).</summary>
        public ObjectId CurrentViewportObjectId
        {
            get
            {
                var space = (BlockTableRecord)_document.Database.CurrentSpaceId.Target;
                return space.Entities.OfType<Viewport>().Select(v => v.ObjectId).FirstOrDefault();
            }
        }

        public void WriteMessage(string message)
        {
            Console.Out.Write(message);
            Console.Out.Flush();
        }

        /// <summary>Графики нет: регенерировать нечего.</summary>
        public void Regen()
        {
        }

        public PromptPointResult GetPoint(PromptPointOptions options) => AskPoint(options);

        public PromptPointResult GetCorner(PromptCornerOptions options) => AskPoint(options);

        private PromptPointResult AskPoint(PromptOptions options)
        {
            while (true)
            {
                string answer = Ask(options.Message);
                if (answer == null)
                {
                    return new PromptPointResult(PromptStatus.Cancel, Point3d.Origin);
                }
                if (answer.Length == 0 && options.AllowNone)
                {
                    return new PromptPointResult(PromptStatus.None, Point3d.Origin);
                }
                var parts = answer.Split(',');
                var numbers = new List<double>();
                foreach (var part in parts)
                {
                    if (double.TryParse(part.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double value))
                    {
                        numbers.Add(value);
                    }
                }
                if ((parts.Length == 2 || parts.Length == 3) && numbers.Count == parts.Length)
                {
                    return new PromptPointResult(PromptStatus.OK, new Point3d(numbers[0], numbers[1], numbers.Count == 3 ? numbers[2] : 0));
                }
                WriteMessage("\nТребуется точка (x,y).");
            }
        }

        public PromptResult GetKeywords(PromptKeywordOptions options)
        {
            string prompt = $"{options.Message} [{string.Join("/", options.Keywords)}]" +
                (options.Keywords.Default != null ? $" <{options.Keywords.Default}>" : "") + ": ";
            while (true)
            {
                string answer = Ask(prompt);
                if (answer == null)
                {
                    return new PromptResult(PromptStatus.Cancel, null);
                }
                if (answer.Length == 0 && options.Keywords.Default != null)
                {
                    return new PromptResult(PromptStatus.OK, options.Keywords.Default);
                }
                // Only a whole keyword, ignoring case, is accepted here, unlike AutoCAD, which
                // also takes the keyword's capitalized abbreviation.
                string keyword = options.Keywords.FirstOrDefault(k => string.Equals(k, answer, StringComparison.OrdinalIgnoreCase));
                if (keyword != null)
                {
                    return new PromptResult(PromptStatus.OK, keyword);
                }
                WriteMessage("\nНеверный ответ: требуется ключевое слово.");
            }
        }

        /// <summary>Показывает запрос и читает следующую строку ввода; null — конец ввода.</summary>
        private string Ask(string message)
        {
            WriteMessage(message);
            return CommandLine.Input.ReadLine()?.Trim();
        }
    }
}
