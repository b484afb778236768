// Заглушка (stand-in) AutoCAD .NET API: листы и параметры печати (Autodesk.AutoCAD.DatabaseServices).
// Это не AutoCAD: устройства печати — файлы *.pc3 папки Plotters рядом со сборкой (текст, одно
// каноническое имя бумаги в строке) и "None"; таблицы стилей — файлы папки Plot Styles;
// размер бумаги читается из её имени (…_(420.00_x_297.00_MM), дюймы переводятся в мм).
using System;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum PlotPaperUnit
    {
        Inches = 0,
        Millimeters = 1,
        Pixels = 2
    }

    public enum PlotRotation
    {
        Degrees000 = 0,
        Degrees090 = 1,
        Degrees180 = 2,
        Degrees270 = 3
    }

    public enum PlotType
    {
        Display = 0,
        Extents = 1,
        Limits = 2,
        View = 3,
        Window = 4,
        Layout = 5
    }

    public enum StdScaleType
    {
        ScaleToFit = 0,
        StdScale1To1 = 16
    }

    public struct CustomScale
    {
        public CustomScale(double numerator, double denominator)
        {
            Numerator = numerator;
            Denominator = denominator;
        }

        public double Numerator { get; }
        public double Denominator { get; }
    }

    public class PlotSettings : DBObject
    {
        /// <summary>
        /// modelType is ignored in this stub, unlike AutoCAD, where it decides whether the settings
        /// are for model space or a layout.
        /// </summary>
        public PlotSettings(bool modelType)
        {
        }

        internal PlotSettings()
        {
        }

        public string PlotConfigurationName { get; internal set; } = "None";
        public string CanonicalMediaName { get; internal set; } = "";
        public PlotRotation PlotRotation { get; internal set; }
        public PlotType PlotType { get; internal set; } = PlotType.Layout;
        public string CurrentStyleSheet { get; internal set; } = "";
        public PlotPaperUnit PlotPaperUnits { get; internal set; } = PlotPaperUnit.Millimeters;
        public bool UseStandardScale { get; internal set; }
        public StdScaleType StdScaleType { get; internal set; }
        public CustomScale CustomPrintScale { get; internal set; } = new CustomScale(1, 1);
        public bool PlotCentered { get; internal set; }
        public Point2d PlotOrigin { get; internal set; }
        public bool PlotPlotStyles { get; set; }
        public bool ShowPlotStyles { get; set; }

        /// <summary>Размер бумаги в мм по имени носителя, в его собственной ориентации.</summary>
        public Point2d PlotPaperSize
        {
            get
            {
                var match = Regex.Match(CanonicalMediaName ?? "", @"\((\d+(?:\.\d+)?)_x_(\d+(?:\.\d+)?)_(MM|Inches)\)", RegexOptions.IgnoreCase);
                if (!match.Success)
                {
                    // A name without a size in parentheses gives a size of 0 by 0 here, unlike
                    // AutoCAD, which takes the size from the device's media definition.
                    return new Point2d(0, 0);
                }
                double k = match.Groups[3].Value.Equals("MM", StringComparison.OrdinalIgnoreCase) ? 1.0 : 25.4;
                return new Point2d(
                    double.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture) * k,
                    double.Parse(match.Groups[2].Value, CultureInfo.InvariantCulture) * k);
            }
        }

        public void CopyFrom(PlotSettings source)
        {
            PlotConfigurationName = source.PlotConfigurationName;
            CanonicalMediaName = source.CanonicalMediaName;
            PlotRotation = source.PlotRotation;
            PlotType = source.PlotType;
            CurrentStyleSheet = source.CurrentStyleSheet;
            PlotPaperUnits = source.PlotPaperUnits;
            UseStandardScale = source.UseStandardScale;
            StdScaleType = source.StdScaleType;
            CustomPrintScale = source.CustomPrintScale;
            PlotCentered = source.PlotCentered;
            PlotOrigin = source.PlotOrigin;
            PlotPlotStyles = source.PlotPlotStyles;
            ShowPlotStyles = source.ShowPlotStyles;
        }
    }

    public class Layout : PlotSettings
    {
        public string LayoutName { get; internal set; }
        public ObjectId BlockTableRecordId { get; internal set; }
        public bool DrawViewportsFirst { get; set; }

        /// <summary>Лист уже был текущим (получил свой видовой экран листа №1).</summary>
        internal bool Initialized { get; set; }
    }

    public class PlotSettingsValidator
    {
        public static PlotSettingsValidator Current { get; } = new PlotSettingsValidator();

        private static string Folder(string name) =>
            Path.Combine(Path.GetDirectoryName(typeof(PlotSettingsValidator).Assembly.Location), name);

        private static string[] Files(string folder, params string[] patterns) =>
            Directory.Exists(Folder(folder))
                ? patterns.SelectMany(p => Directory.GetFiles(Folder(folder), p)).Select(Path.GetFileName).OrderBy(n => n, StringComparer.OrdinalIgnoreCase).ToArray()
                : new string[0];

        private static StringCollection Collection(string[] items)
        {
            var collection = new StringCollection();
            collection.AddRange(items);
            return collection;
        }

        /// <summary>Списки читаются из папок при каждом запросе.</summary>
        public void RefreshLists(PlotSettings plotSettings)
        {
        }

        /// <summary>
        /// Windows system printers are not listed in this stub, unlike AutoCAD, where they appear
        /// next to the PC3 configurations.
        /// </summary>
        public StringCollection GetPlotDeviceList() => Collection(new[] { "None" }.Concat(Files("Plotters", "*.pc3")).ToArray());

        public StringCollection GetPlotStyleSheetList() => Collection(Files("Plot Styles", "*.ctb", "*.stb"));

        public StringCollection GetCanonicalMediaNameList(PlotSettings plotSettings) => Collection(MediaOf(plotSettings.PlotConfigurationName));

        private static string[] MediaOf(string device)
        {
            string path = Path.Combine(Folder("Plotters"), device ?? "");
            // The None device has no paper sizes in this stub, unlike AutoCAD, where None still
            // offers a list of media names.
            if (string.Equals(device, "None", StringComparison.OrdinalIgnoreCase) || !File.Exists(path))
            {
                return new string[0];
            }
            return File.ReadAllLines(path).Select(l => l.Trim()).Where(l => l.Length > 0 && !l.StartsWith("#")).ToArray();
        }

        public void SetPlotConfigurationName(PlotSettings plotSettings, string plotDeviceName, string mediaName)
        {
            var device = GetPlotDeviceList().Cast<string>().FirstOrDefault(d => string.Equals(d, plotDeviceName, StringComparison.OrdinalIgnoreCase));
            if (device == null)
            {
                throw new Runtime.Exception(ErrorStatus.InvalidInput, $"eInvalidInput: устройство '{plotDeviceName}' не найдено");
            }
            plotSettings.PlotConfigurationName = device;
            plotSettings.CanonicalMediaName = mediaName ?? MediaOf(device).FirstOrDefault() ?? "";
        }

        public void SetCanonicalMediaName(PlotSettings plotSettings, string mediaName)
        {
            var media = MediaOf(plotSettings.PlotConfigurationName).FirstOrDefault(m => string.Equals(m, mediaName, StringComparison.OrdinalIgnoreCase));
            plotSettings.CanonicalMediaName = media ?? throw new Runtime.Exception(ErrorStatus.InvalidInput, $"eInvalidInput: бумага '{mediaName}' не найдена");
        }

        public void SetCurrentStyleSheet(PlotSettings plotSettings, string styleSheetName)
        {
            var sheet = GetPlotStyleSheetList().Cast<string>().FirstOrDefault(s => string.Equals(s, styleSheetName, StringComparison.OrdinalIgnoreCase));
            plotSettings.CurrentStyleSheet = sheet ?? throw new Runtime.Exception(ErrorStatus.InvalidInput, $"eInvalidInput: стиль '{styleSheetName}' не найден");
        }

        public void SetPlotPaperUnits(PlotSettings plotSettings, PlotPaperUnit units) => plotSettings.PlotPaperUnits = units;

        public void SetPlotRotation(PlotSettings plotSettings, PlotRotation rotation) => plotSettings.PlotRotation = rotation;

        public void SetPlotType(PlotSettings plotSettings, PlotType plotType) => plotSettings.PlotType = plotType;

        public void SetUseStandardScale(PlotSettings plotSettings, bool useStandard) => plotSettings.UseStandardScale = useStandard;

        public void SetStdScaleType(PlotSettings plotSettings, StdScaleType scaleType) => plotSettings.StdScaleType = scaleType;

        public void SetCustomPrintScale(PlotSettings plotSettings, CustomScale scale) => plotSettings.CustomPrintScale = scale;

        public void SetPlotCentered(PlotSettings plotSettings, bool isCentered) => plotSettings.PlotCentered = isCentered;

        public void SetPlotOrigin(PlotSettings plotSettings, Point2d origin) => plotSettings.PlotOrigin = origin;
    }

    /// <summary>Листы рабочей базы: создание, переключение, поиск и удаление.</summary>
    public class LayoutManager
    {
        public static LayoutManager Current { get; } = new LayoutManager();

        private static Database Db => HostApplicationServices.WorkingDatabase;

        public ObjectId CreateLayout(string newLayoutName) => Db.CreateLayout(newLayoutName);

        public ObjectId GetLayoutId(string layoutName) => Db.Layouts.Contains(layoutName) ? Db.Layouts.GetAt(layoutName) : ObjectId.Null;

        public string CurrentLayout
        {
            get => Db.CurrentLayoutName;
            set
            {
                var layout = (Layout)Db.Layouts.GetAt(value).Target;
                if (!layout.Initialized)
                {
                    // Первый показ листа: видовой экран самого листа получает номер 1
                    layout.Initialized = true;
                    var size = layout.PlotPaperSize;
                    var paperSpace = (BlockTableRecord)layout.BlockTableRecordId.Target;
                    paperSpace.AppendEntity(new Viewport
                    {
                        CenterPoint = new Point3d(size.X / 2, size.Y / 2, 0),
                        Width = size.X,
                        Height = size.Y
                    });
                }
                Db.CurrentLayoutName = layout.LayoutName;
            }
        }

        public void DeleteLayout(string layoutName)
        {
            if (string.Equals(layoutName, "Model", StringComparison.OrdinalIgnoreCase))
            {
                throw new Runtime.Exception(ErrorStatus.InvalidInput, "Лист Model удалить нельзя");
            }
            var layout = (Layout)Db.Layouts.GetAt(layoutName).Target;
            if (string.Equals(Db.CurrentLayoutName, layout.LayoutName, StringComparison.OrdinalIgnoreCase))
            {
                Db.CurrentLayoutName = "Model";
            }
            layout.BlockTableRecordId.Target.Erase();
            layout.Erase();
            Db.Layouts.Remove(layout.LayoutName);
        }
    }
}
