// Заглушка (stand-in) AutoCAD: чтение файла чертежа вместо DWG. Это не формат AutoCAD, а простой
// текст: одна запись в строке, сначала числа, после "|" — текстовые поля; "#" — комментарий.
//   STYLE | имя | файл шрифта          BLOCK | имя [| имя динамического блока] … END
//   LINE x1 y1 x2 y2                   PLINE x1 y1 x2 y2 … [| closed]
//   TEXT x y h | текст                 MTEXT x y h | содержимое        ATTDEF x y h | тег | значение
//   (последнее текстовое поле TEXT, MTEXT, CELL, ATTDEF, ATTRIB — до конца строки, вместе с "|")
//   INSERT x y [масштаб [поворот°]] | блок, за ней строки ATTRIB | тег | значение
//   TABLE x y строк столбцов высотаСтроки ширинаСтолбца, за ней строки CELL строка столбец | текст
//   LAYOUT | имя                       существующий лист
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices
{
    internal static class DrawingFile
    {
        /// <summary>
        /// Real AutoCAD loads a drawing with Database.ReadDwgFile from a DWG file. This stub
        /// instead reads the line-based text format described above.
        /// </summary>
        public static Database Read(string path)
        {
            var db = new Database(true, false) { Filename = Path.GetFullPath(path) };
            var styles = (TextStyleTable)db.TextStyleTableId.Target;
            BlockTableRecord space = db.ModelSpace;
            BlockReference lastInsert = null;
            Table lastTable = null;
            int lineNumber = 0;

            foreach (string rawLine in File.ReadAllLines(path))
            {
                lineNumber++;
                string line = rawLine.Trim();
                if (line.Length == 0 || line.StartsWith("#"))
                {
                    continue;
                }
                int bar = line.IndexOf('|');
                string[] head = (bar < 0 ? line : line.Substring(0, bar)).Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                string[] fields = bar < 0 ? new string[0] : line.Substring(bar + 1).Split('|').Select(f => f.Trim()).ToArray();
                double[] n;
                try
                {
                    n = head.Skip(1).Select(s => double.Parse(s, CultureInfo.InvariantCulture)).ToArray();
                }
                catch (FormatException)
                {
                    throw new FormatException($"{path}:{lineNumber}: ожидались числа: {line}");
                }
                string field(int i) => i < fields.Length ? fields[i] : "";
                // последнее текстовое поле записи — до конца строки, вместе с "|" (коды шрифта MText: {\fArial|b1;…})
                string rest(int i) => bar < 0 ? "" : line.Substring(bar + 1).Split(new[] { '|' }, i + 1).ElementAtOrDefault(i)?.Trim() ?? "";
                Point3d at(int i) => new Point3d(n[i], n[i + 1], 0);

                switch (head.Length > 0 ? head[0].ToUpperInvariant() : "")
                {
                    case "STYLE":
                        styles.Add(new TextStyleTableRecord { Name = field(0), FileName = field(1) });
                        break;
                    case "BLOCK":
                        var block = new BlockTableRecord { Name = field(0) };
                        db.Blocks.Add(block);
                        if (field(1).Length > 0)
                        {
                            block.DynamicBlockId = db.Blocks[field(1)];
                        }
                        space = block;
                        break;
                    case "END":
                        space = db.ModelSpace;
                        break;
                    case "LINE":
                        space.AppendEntity(new Line(at(0), at(2)));
                        break;
                    case "PLINE":
                        var polyline = new Polyline { Closed = field(0).Equals("closed", StringComparison.OrdinalIgnoreCase) };
                        for (int i = 0; i + 1 < n.Length; i += 2)
                        {
                            polyline.AddVertexAt(i / 2, new Point2d(n[i], n[i + 1]), 0, 0, 0);
                        }
                        space.AppendEntity(polyline);
                        break;
                    case "TEXT":
                        space.AppendEntity(new DBText { Position = at(0), Height = n[2], TextString = rest(0) });
                        break;
                    case "MTEXT":
                        space.AppendEntity(new MText { Location = at(0), TextHeight = n[2], Contents = rest(0) });
                        break;
                    case "ATTDEF":
                        space.AppendEntity(new AttributeDefinition { Position = at(0), Height = n[2], Tag = field(0), TextString = rest(1) });
                        break;
                    case "INSERT":
                        lastInsert = new BlockReference(at(0), db.Blocks[field(0)])
                        {
                            ScaleFactor = n.Length > 2 ? n[2] : 1.0,
                            Rotation = n.Length > 3 ? n[3] * Math.PI / 180.0 : 0.0
                        };
                        space.AppendEntity(lastInsert);
                        break;
                    case "ATTRIB":
                        if (lastInsert == null)
                        {
                            throw new FormatException($"{path}:{lineNumber}: ATTRIB без INSERT");
                        }
                        lastInsert.AttributeCollection.AppendAttribute(new AttributeReference { Position = lastInsert.Position, Tag = field(0), TextString = rest(1) });
                        break;
                    case "TABLE":
                        lastTable = new Table { Position = at(0) };
                        lastTable.SetSize((int)n[2], (int)n[3]);
                        lastTable.Height = n[2] * n[4];
                        lastTable.Width = n[3] * n[5];
                        space.AppendEntity(lastTable);
                        break;
                    case "CELL":
                        if (lastTable == null)
                        {
                            throw new FormatException($"{path}:{lineNumber}: CELL без TABLE");
                        }
                        lastTable.Cells[(int)n[0], (int)n[1]].TextString = rest(0);
                        break;
                    case "LAYOUT":
                        db.CreateLayout(field(0));
                        break;
                    default:
                        throw new FormatException($"{path}:{lineNumber}: неизвестная запись: {line}");
                }
            }
            return db;
        }
    }
}
