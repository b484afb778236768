using System.Collections.Generic;
using Autodesk.AutoCAD.Geometry;

namespace FindFramesPlugin.Constants
{
    /// <summary>
    /// Форматы листов ГОСТ 2.301 и признаки блоков рамок
    /// </summary>
    public static class FormatConstants
    {
        // Ширина x высота, мм. Сначала основные форматы A0-A5, затем дополнительные
        public static readonly Dictionary<string, Point2d> StandardFormats = new Dictionary<string, Point2d>
        {
            { "A0", new Point2d(841, 1189) },
            { "A1", new Point2d(594, 841) },
            { "A2", new Point2d(420, 594) },
            { "A3", new Point2d(297, 420) },
            { "A4", new Point2d(210, 297) },
            { "A5", new Point2d(148, 210) },

            { "A4x3", new Point2d(297, 630) },
            { "A4x4", new Point2d(297, 841) },
            { "A4x5", new Point2d(297, 1051) },
            { "A4x6", new Point2d(297, 1261) },
            { "A4x7", new Point2d(297, 1471) },
            { "A4x8", new Point2d(297, 1682) },
            { "A4x9", new Point2d(297, 1892) },
            { "A3x3", new Point2d(420, 891) },
            { "A3x4", new Point2d(420, 1189) },
            { "A3x5", new Point2d(420, 1486) },
            { "A3x6", new Point2d(420, 1783) },
            { "A3x7", new Point2d(420, 2080) },
            { "A2x3", new Point2d(594, 1261) },
            { "A2x4", new Point2d(594, 1682) },
            { "A2x5", new Point2d(594, 2102) },
            { "A1x3", new Point2d(841, 1783) },
            { "A1x4", new Point2d(841, 2378) },
            { "A0x2", new Point2d(1189, 1682) },
            { "A0x3", new Point2d(1189, 2523) }
        };

        // Имена бумаги AutoCAD (без полей)
        public static readonly Dictionary<string, string> FormatToCanonicalName = new Dictionary<string, string>
        {
            { "A0", "ISO_full_bleed_A0_(1189.00_x_841.00_MM)" },
            { "A1", "ISO_full_bleed_A1_(841.00_x_594.00_MM)" },
            { "A2", "ISO_full_bleed_A2_(594.00_x_420.00_MM)" },
            { "A3", "ISO_full_bleed_A3_(420.00_x_297.00_MM)" },
            { "A4", "ISO_full_bleed_A4_(297.00_x_210.00_MM)" }
        };

        // Имена бумаги AutoCAD (с полями)
        public static readonly Dictionary<string, string> FormatToCanonicalNameAlt = new Dictionary<string, string>
        {
            { "A0", "ISO_A0_(1189.00_x_841.00_MM)" },
            { "A1", "ISO_A1_(841.00_x_594.00_MM)" },
            { "A2", "ISO_A2_(594.00_x_420.00_MM)" },
            { "A3", "ISO_A3_(420.00_x_297.00_MM)" },
            { "A4", "ISO_A4_(297.00_x_210.00_MM)" }
        };

        // Слова в имени блока рамки
        public static readonly string[] FrameBlockKeywords =
        {
            "рамка", "ramka", "frame", "формат", "format", "штамп", "stamp"
        };

        // Теги атрибутов рамки с основной надписью
        public static readonly string[] FrameAttributeTags =
        {
            "ШИФР", "ЛИСТ", "ЛИСТОВ", "НАЗВАНИЕ", "ЧЕРТЕЖ", "СТАДИЯ", "ОРГАНИЗАЦИЯ",
            "РАЗРАБ", "ПРОВЕР", "CODE", "TITLE", "SHEET"
        };

        // Надписи граф основной надписи
        public static readonly string[] StampTextKeywords =
        {
            "Изм.", "Кол.уч.", "№ док.", "Подп.", "Дата", "Стадия", "Листов",
            "Разраб.", "Пров.", "Н.контр.", "Утв."
        };
    }
}
