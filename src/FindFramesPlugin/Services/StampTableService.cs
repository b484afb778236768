/*
 * Builds GOST title-block tables in model space at a frame's lower-right corner and writes text
 * into their cells. CreateGostStampTable builds an 11 x 10 grid scaled by the frame's scale, gives
 * every cell the font style and alignment, merges fixed cell ranges and writes the static header
 * labels. It then appends the table inside the caller's transaction, so committing is left to the
 * caller. The two TrySet methods write values later; the formatting-preserving one reads the old
 * text and hands the combined result to TrySetTableCell. Failures are reported on the command line
 * and returned as ObjectId.Null or false rather than thrown.
 */
using System;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using FindFramesPlugin.Models;

namespace FindFramesPlugin.Services
{
    /// <summary>
    /// Создание и заполнение табличных штампов ГОСТ (основная надпись 185 x 55 мм)
    /// </summary>
    public class StampTableService
    {
        /// <summary>
        /// Eleven rows of 5 mm make up the 55 mm stamp height.
        /// </summary>
        private const int StampRows = 11;
        private const double StampRowHeight = 5.0;

        // Ширины колонок штампа, мм (в сумме 185)
        private static readonly double[] StampColumnWidths = { 10, 10, 10, 10, 15, 10, 70, 15, 15, 20 };

        // Заголовки граф строки 4 (колонки 0-5)
        private static readonly string[] SignatureHeaders = { "Изм.", "Кол.уч.", "Лист", "№ док.", "Подп.", "Дата" };

        /// <summary>
        /// Создаёт таблицу штампа ГОСТ в правом нижнем углу рамки и возвращает её ObjectId
        /// (ObjectId.Null при ошибке)
        /// </summary>
        public ObjectId CreateGostStampTable(Database db, Transaction tx, FrameInfo frame, string fontName, StampParameters stampParams, Editor ed)
        {
            try
            {
                // A missing or non-positive scale falls back to 1, so the stamp is never built at
                // zero size. Example: at scale 100 each row is 500 units high and the 70 mm column
                // is 7000 units wide.
                double s = frame.Scale > 0 ? frame.Scale : 1.0;
                int cols = StampColumnWidths.Length;

                var table = new Table();
                table.SetSize(StampRows, cols);

                // Левый верхний угол: 190 мм от правого края рамки, 60 мм от нижнего
                table.Position = new Point3d(frame.MaxPoint.X - 190 * s, frame.MinPoint.Y + 60 * s, 0);

                // With the top-left corner 190 x 60 from the frame's bottom-right and a table of
                // 185 x 55, the stamp ends 5 mm (times scale) inside both the right and the bottom
                // edge.
                for (int r = 0; r < StampRows; r++)
                {
                    table.Rows[r].Height = StampRowHeight * s;
                }
                for (int c = 0; c < cols; c++)
                {
                    table.Columns[c].Width = StampColumnWidths[c] * s;
                }

                // Текстовый стиль выбранного шрифта и выравнивание для всех ячеек
                ObjectId styleId = GetFontStyleId(db, tx, fontName);
                for (int r = 0; r < StampRows; r++)
                {
                    for (int c = 0; c < cols; c++)
                    {
                        var cell = table.Cells[r, c];
                        // With no font name or no transaction the style id is Null, and the cells
                        // keep the table's default text style.
                        if (styleId != ObjectId.Null)
                        {
                            cell.TextStyleId = styleId;
                        }

                        // Должность и фамилия в строках подписей — по левому краю
                        bool isSignatureText = r >= 5 && (c == 0 || c == 2);
                        cell.Alignment = isSignatureText ? CellAlignment.MiddleLeft : CellAlignment.MiddleCenter;
                    }
                }

                // Строки подписей 5-10: должность (колонки 0-1), фамилия (колонки 2-3)
                for (int r = 5; r < StampRows; r++)
                {
                    // Columns 4 and 5 stay single cells in these rows, for the signature and the
                    // date.
                    Merge(table, r, 0, r, 1);
                    Merge(table, r, 2, r, 3);
                }

                // Ranges are inclusive, given as top row, left column, bottom row, right column.
                // For example, rows 0-1 by columns 6-9 form one 2 x 4 block for the code.
                Merge(table, 0, 6, 1, 9);   // шифр
                Merge(table, 2, 6, 4, 9);   // объект
                Merge(table, 5, 6, 7, 6);   // комплект
                Merge(table, 6, 7, 7, 7);   // стадия
                Merge(table, 6, 8, 7, 8);   // лист
                Merge(table, 6, 9, 7, 9);   // листов
                Merge(table, 8, 6, 10, 6);  // наименование чертежа
                Merge(table, 8, 7, 10, 9);  // организация

                // Заголовки граф
                double headerHeight = stampParams.SignatureHeadersTextHeight * s;
                // Header height is scaled as well: the default of 1.8 at scale 100 gives text 180
                // units high.
                for (int c = 0; c < SignatureHeaders.Length; c++)
                {
                    SetHeader(table, 4, c, SignatureHeaders[c], headerHeight);
                }
                // Row 5 of columns 7-9 was left unmerged for these labels, while rows 6-7 beneath
                // them were merged for the values.
                SetHeader(table, 5, 7, "Стадия", headerHeight);
                SetHeader(table, 5, 8, "Лист", headerHeight);
                SetHeader(table, 5, 9, "Листов", headerHeight);

                // The table always goes into model space, whichever space is current.
                var bt = (BlockTable)tx.GetObject(db.BlockTableId, OpenMode.ForRead);
                var ms = (BlockTableRecord)tx.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForWrite);
                ObjectId tableId = ms.AppendEntity(table);
                tx.AddNewlyCreatedDBObject(table, true);

                ed.WriteMessage($"\n  ✓ Создан штамп {StampRows}x{cols} в точке ({table.Position.X:F0}, {table.Position.Y:F0})");
                return tableId;
            }
            catch (Exception ex)
            {
                // Any exception, including one raised after the table was appended, ends up here;
                // callers must check for ObjectId.Null.
                ed.WriteMessage($"\n  ✗ Не удалось создать штамп для рамки {frame.FormatName}: {ex.Message}");
                return ObjectId.Null;
            }
        }

        /// <summary>
        /// Записывает текст в ячейку с заданной высотой и шрифтом. Возвращает false, если ячейку записать нельзя
        /// </summary>
        public bool TrySetTableCell(Table table, int row, int col, string text, string fieldName, Editor ed, double textHeight, string fontName)
        {
            try
            {
                // Text and height are assigned before the style lookup. If a later step throws,
                // the earlier assignments stay in the cell even though false is returned.
                var cell = table.Cells[row, col];
                cell.TextString = text;
                cell.TextHeight = textHeight;

                Database db = table.Database;
                // The style is looked up through the database's top transaction. Called with no
                // transaction open, this writes the text and height but leaves the cell's style
                // unchanged.
                ObjectId styleId = db != null
                    ? GetFontStyleId(db, db.TransactionManager.TopTransaction, fontName)
                    : ObjectId.Null;
                if (styleId != ObjectId.Null)
                {
                    cell.TextStyleId = styleId;
                }

                ed.WriteMessage($"\n    {fieldName} [{row},{col}] = '{text}' (высота {textHeight:F2})");
                return true;
            }
            catch (Exception ex)
            {
                ed.WriteMessage($"\n    ✗ {fieldName} [{row},{col}]: не удалось записать ячейку: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// То же, что TrySetTableCell, но сохраняет собственное форматирование ячейки ({\f...;})
        /// </summary>
        public bool TrySetTableCellPreserveFormatting(Table table, int row, int col, string text, string fieldName, Editor ed, double textHeight, string fontName)
        {
            string oldText;
            try
            {
                // The read is done separately so that a cell which cannot be read returns false
                // before anything is written.
                oldText = table.Cells[row, col].TextString;
            }
            catch (Exception ex)
            {
                ed.WriteMessage($"\n    ✗ {fieldName} [{row},{col}]: не удалось прочитать ячейку: {ex.Message}");
                return false;
            }

            string newText = DataExtractionService.PreserveFormatting(oldText, text);
            // The combined text goes through the same write path, so the height and style are
            // applied exactly as in TrySetTableCell.
            return TrySetTableCell(table, row, col, newText, fieldName, ed, textHeight, fontName);
        }

        /// <summary>
        /// Takes the two corner cells of the block to merge, in the order CellRange.Create expects.
        /// </summary>
        private static void Merge(Table table, int topRow, int leftCol, int bottomRow, int rightCol)
        {
            table.MergeCells(CellRange.Create(table, topRow, leftCol, bottomRow, rightCol));
        }

        /// <summary>
        /// Sets only text and height; the style and alignment come from the styling loop that runs
        /// earlier in CreateGostStampTable.
        /// </summary>
        private static void SetHeader(Table table, int row, int col, string text, double textHeight)
        {
            var cell = table.Cells[row, col];
            cell.TextString = text;
            cell.TextHeight = textHeight;
        }

        // Текстовый стиль шрифта (создаётся при отсутствии); без шрифта или транзакции — не задаётся
        private static ObjectId GetFontStyleId(Database db, Transaction tr, string fontName)
        {
            if (string.IsNullOrEmpty(fontName) || tr == null)
            {
                return ObjectId.Null;
            }
            return Commands.FontService.GetOrCreateFontStyle(db, tr, fontName);
        }
    }
}
