/*
 * Reads title-block frames and tables from an AutoCAD drawing, using a transaction supplied by the
 * caller. ExtractFrameInfo measures a block reference, matches its size against the standard sheet
 * formats multiplied by the drawing scale, and copies code, title and sheet-number attributes into
 * a FrameInfo. The other methods take that FrameInfo to decide where to look for tables.
 * ExtractTableData and PrintStampContent report table contents as text lines or editor messages.
 * FindStampTable and ReplaceStampTitle look in model space for a table whose size, grid and
 * position fit a title block inside the frame, and ReplaceStampTitle writes a new title into cell
 * [8,6], keeping that cell's leading formatting codes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;

namespace FindFramesPlugin.Services
{
    public class DataExtractionService
    {
        /// <summary>
        /// Returns null if any step throws, so callers must check the result. The sizes in
        /// FormatConstants are multiplied by selectedScale; with the default of 100, a format of
        /// 420 x 297 is expected to measure 42000 x 29700 drawing units.
        /// </summary>
        public Models.FrameInfo ExtractFrameInfo(BlockReference blockRef, Transaction tr, double selectedScale = 100.0)
        {
            try
            {
                // These are the axis-aligned bounds in world space. For a rotated block, they
                // describe the box around the block, not the sheet's own side lengths.
                Extents3d extents = blockRef.GeometricExtents;
                double width = extents.MaxPoint.X - extents.MinPoint.X;
                double height = extents.MaxPoint.Y - extents.MinPoint.Y;

                string formatName = "Unknown";

                // The first matching entry, in the dictionary's enumeration order, wins. If no
                // entry matches, FormatName stays "Unknown".
                foreach (var format in Constants.FormatConstants.StandardFormats)
                {
                    double expectedWidth = format.Value.X * selectedScale;
                    double expectedHeight = format.Value.Y * selectedScale;
                    // Both axes use 5% of the scaled width as the tolerance. For 42000 x 29700
                    // this is 2100, so a 41000 x 30500 block matches (differences of 1000 and
                    // 800), while a 44200 block is off by 2200 and does not.
                    double tolerance = expectedWidth * 0.05;

                    // The second clause accepts the same format turned by 90 degrees, with width
                    // and height swapped.
                    if ((Math.Abs(width - expectedWidth) < tolerance && Math.Abs(height - expectedHeight) < tolerance) ||
                        (Math.Abs(width - expectedHeight) < tolerance && Math.Abs(height - expectedWidth) < tolerance))
                    {
                        formatName = format.Key;
                        break;
                    }
                }

                // The definition is used only for its name, and a null result falls back to
                // "Unknown".
                BlockTableRecord blockDef = tr.GetObject(blockRef.BlockTableRecord, OpenMode.ForRead) as BlockTableRecord;
                // Equal width and height count as portrait.
                bool isLandscape = width > height;

                var frame = new Models.FrameInfo
                {
                    ObjectId = blockRef.ObjectId,
                    FormatName = formatName,
                    MinPoint = extents.MinPoint,
                    MaxPoint = extents.MaxPoint,
                    Width = width,
                    Height = height,
                    Scale = selectedScale,
                    BlockName = blockDef?.Name ?? "Unknown",
                    InsertPoint = blockRef.Position,
                    IsLandscape = isLandscape
                };

                if (blockRef.AttributeCollection != null)
                {
                    foreach (ObjectId attId in blockRef.AttributeCollection)
                    {
                        AttributeReference att = tr.GetObject(attId, OpenMode.ForRead) as AttributeReference;
                        if (att != null)
                        {
                            // Tags are upper-cased so the checks ignore case. Code and title are
                            // matched by substring and code is checked first, so a tag containing
                            // both keywords sets SheetCode. The sheet number needs an exact tag
                            // match and a value that parses as an integer; otherwise SheetNumber
                            // is left as it was.
                            string tag = att.Tag.ToUpperInvariant();
                            string value = att.TextString?.Trim();
                            // Blank values are skipped, so they never clear a field. A later
                            // attribute in the same category overwrites an earlier one.
                            if (!string.IsNullOrEmpty(value))
                            {
                                if (tag.Contains("ШИФР") || tag.Contains("CODE"))
                                    frame.SheetCode = value;
                                else if (tag.Contains("ЧЕРТЕЖ") || tag.Contains("НАЗВАНИЕ") || tag.Contains("TITLE"))
                                    frame.SheetName = value;
                                else if (tag == "ЛИСТ" || tag == "SHEET")
                                {
                                    if (int.TryParse(value, out int sheetNum))
                                        frame.SheetNumber = sheetNum;
                                }
                            }
                        }
                    }
                }

                return frame;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Builds display lines in two passes. The first collects model-space tables whose
        /// insertion point lies in the frame's bottom-right corner; the second collects every table
        /// inside the frame's own block definition. Any exception adds an error line and stops the
        /// search, so the list can end with both data lines and that message.
        /// </summary>
        public List<string> ExtractTableData(Models.FrameInfo frame, Transaction tr)
        {
            List<string> result = new List<string>();

            try
            {
                // Model space is taken from the current working database, so the transaction must
                // belong to that database.
                Database db = HostApplicationServices.WorkingDatabase;
                BlockTableRecord modelSpace = tr.GetObject(
                    SymbolUtilityServices.GetBlockModelSpaceId(db),
                    OpenMode.ForRead) as BlockTableRecord;

                // The search area is 30% of the frame on each axis, capped at 50000 by 30000. A
                // frame of 84100 x 59400 gives 25230 x 17820; a frame 200000 wide gives 60000,
                // which is capped to 50000.
                double stampWidth = Math.Min(frame.Width * 0.3, 50000);
                double stampHeight = Math.Min(frame.Height * 0.3, 30000);

                // The area extends leftwards from the frame's right edge and upwards from its
                // bottom edge.
                Point3d stampMin = new Point3d(
                    frame.MaxPoint.X - stampWidth,
                    frame.MinPoint.Y,
                    frame.MinPoint.Z
                );
                Point3d stampMax = new Point3d(
                    frame.MaxPoint.X,
                    frame.MinPoint.Y + stampHeight,
                    frame.MaxPoint.Z
                );

                foreach (ObjectId objId in modelSpace)
                {
                    Entity ent = tr.GetObject(objId, OpenMode.ForRead) as Entity;
                    if (ent == null) continue;

                    if (ent is Table table)
                    {
                        Point3d pos = table.Position;

                        // Only the insertion point is tested, and the bounds are inclusive, so a
                        // table that starts inside the area and extends beyond it is still
                        // included.
                        if (pos.X >= stampMin.X && pos.X <= stampMax.X &&
                            pos.Y >= stampMin.Y && pos.Y <= stampMax.Y)
                        {
                            result.Add($"=== Таблица найдена (позиция: {pos.X:F0}, {pos.Y:F0}) ===");

                            for (int row = 0; row < table.Rows.Count; row++)
                            {
                                List<string> rowData = new List<string>();
                                for (int col = 0; col < table.Columns.Count; col++)
                                {
                                    try
                                    {
                                        // A blank cell becomes "-" and a cell that throws becomes
                                        // "?", so every row keeps one entry per column.
                                        string cellText = table.Cells[row, col].TextString?.Trim();
                                        if (!string.IsNullOrEmpty(cellText))
                                            rowData.Add(cellText);
                                        else
                                            rowData.Add("-");
                                    }
                                    catch
                                    {
                                        rowData.Add("?");
                                    }
                                }
                                // Rows made only of "-" and "?" are left out, but the row index is
                                // still printed, so the numbering can show gaps.
                                if (rowData.Any(r => r != "-" && r != "?"))
                                    result.Add($"  Строка {row}: {string.Join(" | ", rowData)}");
                            }
                        }
                    }
                }

                // The second pass needs the frame's block reference. With a null ObjectId, only
                // model-space tables are returned.
                if (frame.ObjectId != ObjectId.Null)
                {
                    BlockReference blockRef = tr.GetObject(frame.ObjectId, OpenMode.ForRead) as BlockReference;
                    if (blockRef != null)
                    {
                        BlockTableRecord blockDef = tr.GetObject(blockRef.BlockTableRecord, OpenMode.ForRead) as BlockTableRecord;

                        // No area filter is applied here; every table in the definition is listed.
                        foreach (ObjectId objId in blockDef)
                        {
                            Entity ent = tr.GetObject(objId, OpenMode.ForRead) as Entity;
                            if (ent == null) continue;

                            if (ent is Table table)
                            {
                                result.Add($"=== Таблица в блоке '{blockDef.Name}' ===");

                                for (int row = 0; row < table.Rows.Count; row++)
                                {
                                    List<string> rowData = new List<string>();
                                    for (int col = 0; col < table.Columns.Count; col++)
                                    {
                                        try
                                        {
                                            string cellText = table.Cells[row, col].TextString?.Trim();
                                            if (!string.IsNullOrEmpty(cellText))
                                                rowData.Add(cellText);
                                            else
                                                rowData.Add("-");
                                        }
                                        catch
                                        {
                                            rowData.Add("?");
                                        }
                                    }
                                    if (rowData.Any(r => r != "-" && r != "?"))
                                        result.Add($"  Строка {row}: {string.Join(" | ", rowData)}");
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                result.Add($"Ошибка при извлечении данных таблицы: {ex.Message}");
            }

            return result;
        }

        /// <summary>
        /// Returns the entity's raw text, which for MText includes inline formatting codes. Any
        /// other entity type returns null.
        /// </summary>
        public string GetEntityText(Entity ent)
        {
            if (ent is DBText dbText) return dbText.TextString;
            if (ent is MText mText) return mText.Contents;
            if (ent is AttributeDefinition attrDef) return attrDef.TextString;
            return null;
        }

        /// <summary>
        /// Writes diagnostic output to the editor. The title-block area is 185 x 55 units times the
        /// scale, set in by 5 x scale from the frame's right and bottom edges. At scale 1, with
        /// MaxPoint.X = 420 and MinPoint.Y = 0, this gives X 230..415 and Y 5..60. Every
        /// model-space table is listed, and the area is used only to print a yes/no flag.
        /// </summary>
        public void PrintStampContent(Models.FrameInfo frame, Database db, Transaction tr, Editor ed)
        {
            ed.WriteMessage($"\n  === КОНТЕНТ ШТАМПА ===");

            try
            {
                // Only the entity's type name is printed from this object; the rest comes from the
                // FrameInfo.
                Entity frameEntity = tr.GetObject(frame.ObjectId, OpenMode.ForRead) as Entity;

                ed.WriteMessage($"\n  Тип рамки: {frameEntity.GetType().Name}");
                ed.WriteMessage($"\n  Размеры рамки: {frame.Width:F0} x {frame.Height:F0} мм");
                ed.WriteMessage($"\n  Координаты рамки: ({frame.MinPoint.X:F0},{frame.MinPoint.Y:F0}) - ({frame.MaxPoint.X:F0},{frame.MaxPoint.Y:F0})");
                ed.WriteMessage($"\n  Масштаб: {frame.Scale}");

                // ГОСТ размеры штампа (185 x 55 мм × масштаб)
                double stampWidth = 185 * frame.Scale;
                double stampHeight = 55 * frame.Scale;

                // Область штампа по ГОСТ
                Point3d stampMin = new Point3d(
                    frame.MaxPoint.X - stampWidth - 5 * frame.Scale,
                    frame.MinPoint.Y + 5 * frame.Scale,
                    0
                );
                Point3d stampMax = new Point3d(
                    frame.MaxPoint.X - 5 * frame.Scale,
                    frame.MinPoint.Y + stampHeight + 5 * frame.Scale,
                    0
                );

                ed.WriteMessage($"\n  Область штампа (ГОСТ 185x55мм): ({stampMin.X:F0},{stampMin.Y:F0}) - ({stampMax.X:F0},{stampMax.Y:F0})");

                // Ищем таблицы во всем модели спейсе
                BlockTable bt = tr.GetObject(db.BlockTableId, OpenMode.ForRead) as BlockTable;
                BlockTableRecord btr = tr.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForRead) as BlockTableRecord;

                ed.WriteMessage($"\n\n  === ПОИСК ТАБЛИЦ В ОБЛАСТИ ШТАМПА ===");
                int tableCount = 0;

                foreach (ObjectId objId in btr)
                {
                    // The as-cast yields null for anything that is not a table, so only tables are
                    // counted.
                    Table table = tr.GetObject(objId, OpenMode.ForRead) as Table;

                    if (table != null)
                    {
                        try
                        {
                            tableCount++;
                            ed.WriteMessage($"\n\n  ТАБЛИЦА #{tableCount} найдена");

                            // Попытка получить свойства
                            Point3d pos;
                            // Each property is read in its own try block, so one failure does not
                            // hide the others. If reading the position fails, the origin is used
                            // for the area test below.
                            try
                            {
                                pos = table.Position;
                                ed.WriteMessage($"\n    Позиция: ({pos.X:F0}, {pos.Y:F0})");
                            }
                            catch (System.Exception ex)
                            {
                                ed.WriteMessage($"\n    Позиция: ОШИБКА ({ex.Message})");
                                pos = Point3d.Origin;
                            }

                            try
                            {
                                double width = table.Width;
                                double height = table.Height;
                                ed.WriteMessage($"\n    Размер: {width:F0} x {height:F0} мм");
                            }
                            catch (System.Exception ex)
                            {
                                ed.WriteMessage($"\n    Размер: ОШИБКА ({ex.Message})");
                            }

                            // If reading these fails they stay 0, and the contents dump is
                            // skipped.
                            int rows = 0, cols = 0;
                            try
                            {
                                rows = table.Rows.Count;
                                cols = table.Columns.Count;
                                ed.WriteMessage($"\n    Строк: {rows}, Столбцов: {cols}");
                            }
                            catch (System.Exception ex)
                            {
                                ed.WriteMessage($"\n    Строк/Столбцов: ОШИБКА ({ex.Message})");
                            }

                            // The area is widened by 50 x scale on every side; at scale 100 that
                            // is 5000 units.
                            bool isInStampRegion = pos.X >= stampMin.X - 50 * frame.Scale &&
                                                    pos.X <= stampMax.X + 50 * frame.Scale &&
                                                    pos.Y >= stampMin.Y - 50 * frame.Scale &&
                                                    pos.Y <= stampMax.Y + 50 * frame.Scale;

                            ed.WriteMessage($"\n    В области штампа: {(isInStampRegion ? "ДА" : "НЕТ")}");

                            // Выводим содержимое ВСЕХ таблиц (для отладки)
                            if (rows > 0 && cols > 0)
                            {
                                ed.WriteMessage($"\n    Содержимое:");
                                // Output is limited to the first 20 rows and 20 columns, and cell
                                // text is cut to 60 characters plus "...".
                                for (int row = 0; row < rows && row < 20; row++)
                                {
                                    for (int col = 0; col < cols && col < 20; col++)
                                    {
                                        try
                                        {
                                            string cellText = table.Cells[row, col].TextString;
                                            if (!string.IsNullOrWhiteSpace(cellText))
                                            {
                                                if (cellText.Length > 60) cellText = cellText.Substring(0, 60) + "...";
                                                ed.WriteMessage($"\n      [{row},{col}] = \"{cellText}\"");
                                            }
                                        }
                                        catch (System.Exception ex)
                                        {
                                            // Cell errors are printed only for [0,0], so a table
                                            // whose cells all fail adds one line instead of up to
                                            // 400.
                                            if (row == 0 && col == 0)
                                                ed.WriteMessage($"\n      [{row},{col}] ОШИБКА: {ex.Message}");
                                        }
                                    }
                                }
                            }
                        }
                        catch (System.Exception ex)
                        {
                            ed.WriteMessage($"\n  ОШИБКА при обработке таблицы: {ex.Message}");
                        }
                    }
                }

                if (tableCount == 0)
                {
                    ed.WriteMessage($"\n  (ТАБЛИЦЫ НЕ НАЙДЕНЫ во всем Model Space)");
                }

                ed.WriteMessage($"\n  === КОНЕЦ КОНТЕНТА ШТАМПА ===");
            }
            catch (System.Exception ex)
            {
                ed.WriteMessage($"\n  Ошибка при выводе контента штампа: {ex.Message}");
                // The stack trace is printed with the message to help trace the failure.
                ed.WriteMessage($"\n  Стек: {ex.StackTrace}");
            }
        }

        /// <summary>
        /// Returns the first model-space table that matches a title block for this frame, or
        /// ObjectId.Null. The out values are always set first, with row 8, column 6 and an empty
        /// title, so a failed search returns those defaults. On success, currentTitle holds the raw
        /// cell text, including any formatting codes.
        /// </summary>
        public ObjectId FindStampTable(Models.FrameInfo frame, Database db, Transaction tr, Editor ed,
            out int titleRow, out int titleCol, out string currentTitle)
        {
            titleRow = 8;
            titleCol = 6;
            currentTitle = "";

            try
            {
                ed.WriteMessage($"\n  Поиск таблицы штампа...");

                BlockTable bt = tr.GetObject(db.BlockTableId, OpenMode.ForRead) as BlockTable;
                BlockTableRecord btr = tr.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForRead) as BlockTableRecord;

                // The size must be within 10% of 185 x 55 times the scale. At scale 100 the
                // expected size is 18500 x 5500, so the width must fall strictly between 16650 and
                // 20350.
                double expectedWidth = 185 * frame.Scale;
                double expectedHeight = 55 * frame.Scale;
                int expectedRows = 11;
                int expectedCols = 10;

                foreach (ObjectId objId in btr)
                {
                    Table table = tr.GetObject(objId, OpenMode.ForRead) as Table;

                    if (table != null)
                    {
                        // Any exception while reading a table, including reading the title cell,
                        // skips that table without a message, and the search continues.
                        try
                        {
                            double w = table.Width;
                            double h = table.Height;
                            int rows = table.Rows.Count;
                            int cols = table.Columns.Count;

                            bool sizeMatches = Math.Abs(w - expectedWidth) < expectedWidth * 0.1 &&
                                              Math.Abs(h - expectedHeight) < expectedHeight * 0.1;
                            // The grid must be exactly 11 rows by 10 columns; any other table is
                            // skipped even if its size matches.
                            bool dimMatches = rows == expectedRows && cols == expectedCols;
                            // Штамп принадлежит рамке, в которой лежит его левый верхний угол
                            bool inFrame = table.Position.X >= frame.MinPoint.X && table.Position.X <= frame.MaxPoint.X &&
                                           table.Position.Y >= frame.MinPoint.Y && table.Position.Y <= frame.MaxPoint.Y;

                            // All three conditions must hold. The position check ties the table to
                            // this frame when several frames share model space.
                            if (sizeMatches && dimMatches && inFrame)
                            {
                                ed.WriteMessage($"\n  ✓ Найдена таблица штампа: {rows}x{cols}");

                                currentTitle = table.Cells[titleRow, titleCol].TextString;
                                // Only the plain-text form is shown. The returned currentTitle
                                // keeps the original formatting.
                                ed.WriteMessage($"\n  Текущий заголовок: \"{ExtractPlainText(currentTitle)}\"");

                                return objId;
                            }
                        }
                        catch { }
                    }
                }

                ed.WriteMessage($"\n  Таблица штампа не найдена");
            }
            catch (System.Exception ex)
            {
                ed.WriteMessage($"\n  Ошибка поиска: {ex.Message}");
            }

            return ObjectId.Null;
        }

        /// <summary>
        /// Uses the same matching rules as FindStampTable and writes a new title into cell [8,6],
        /// keeping the cell's leading formatting codes. Returns 1 if a write succeeded, otherwise
        /// 0. The table is opened for write through the caller's transaction, so the change is kept
        /// only if the caller commits.
        /// </summary>
        public int ReplaceStampTitle(Models.FrameInfo frame, Database db, Transaction tr, Editor ed,
            string newTitle = "Стандартный чертеж")
        {
            int replaced = 0;

            try
            {
                ed.WriteMessage($"\n  Поиск таблицы штампа для замены заголовка...");

                BlockTable bt = tr.GetObject(db.BlockTableId, OpenMode.ForRead) as BlockTable;
                BlockTableRecord btr = tr.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForRead) as BlockTableRecord;

                double expectedWidth = 185 * frame.Scale;
                double expectedHeight = 55 * frame.Scale;

                int expectedRows = 11;
                int expectedCols = 10;

                // Используем фиксированные координаты (8, 6) как по ГОСТ
                int titleRowIdx = 8;
                int titleColIdx = 6;

                foreach (ObjectId objId in btr)
                {
                    Table table = tr.GetObject(objId, OpenMode.ForRead) as Table;

                    if (table != null)
                    {
                        try
                        {
                            ed.WriteMessage($"\n  Проверка таблицы...");

                            // If reading the size or grid fails, the continue skips to the next
                            // table.
                            double w = 0, h = 0;
                            int rows = 0, cols = 0;

                            try
                            {
                                w = table.Width;
                                h = table.Height;
                                rows = table.Rows.Count;
                                cols = table.Columns.Count;
                                ed.WriteMessage($"\n    Размер: {w:F0}x{h:F0}, ячеек: {rows}x{cols}");
                            }
                            catch (System.Exception ex)
                            {
                                ed.WriteMessage($"\n    ОШИБКА при чтении размеров: {ex.Message}");
                                continue;
                            }

                            bool sizeMatches = Math.Abs(w - expectedWidth) < expectedWidth * 0.1 &&
                                              Math.Abs(h - expectedHeight) < expectedHeight * 0.1;
                            bool dimMatches = rows == expectedRows && cols == expectedCols;
                            // Штамп принадлежит рамке, в которой лежит его левый верхний угол
                            bool inFrame = table.Position.X >= frame.MinPoint.X && table.Position.X <= frame.MaxPoint.X &&
                                           table.Position.Y >= frame.MinPoint.Y && table.Position.Y <= frame.MaxPoint.Y;

                            if (sizeMatches && dimMatches && inFrame)
                            {
                                ed.WriteMessage($"\n  ✓ Найдена таблица штампа!");

                                // Читаем форматированный текст
                                string formattedText = "";
                                try
                                {
                                    // If the title cell cannot be read, the continue moves on to
                                    // the next table instead of stopping.
                                    formattedText = table.Cells[titleRowIdx, titleColIdx].TextString;
                                    ed.WriteMessage($"\n  Текущий заголовок: \"{ExtractPlainText(formattedText)}\"");
                                }
                                catch (System.Exception ex)
                                {
                                    ed.WriteMessage($"\n  ОШИБКА при чтении ячейки [{titleRowIdx},{titleColIdx}]: {ex.Message}");
                                    continue;
                                }

                                // For "{\fArial|b0;Old}" and "New", this gives "{\fArial|b0;New}".
                                // Unformatted or empty old text is replaced by newTitle as is.
                                string preservedText = PreserveFormatting(formattedText, newTitle);
                                ed.WriteMessage($"\n  Новый текст (с форматированием): \"{preservedText}\"");

                                // Попытка 1: Cell.TextString
                                try
                                {
                                    ed.WriteMessage($"\n  [ТЕСТ] Попытка записи способом 1 (ForWrite)...");
                                    // The object is reopened in write mode within the same
                                    // transaction, which is required before the cell can be
                                    // changed.
                                    Table tableForWrite = tr.GetObject(objId, OpenMode.ForWrite) as Table;
                                    ed.WriteMessage($"\n  [ТЕСТ] Таблица открыта для записи");

                                    tableForWrite.Cells[titleRowIdx, titleColIdx].TextString = preservedText;
                                    ed.WriteMessage($"\n  ✓ Заголовок успешно заменен!");
                                    replaced++;
                                }
                                catch (System.Exception ex)
                                {
                                    ed.WriteMessage($"\n  ✗ Способ 1 не сработал: {ex.Message}");

                                    // Попытка 2: Заново открываем и используем SetTextString
                                    try
                                    {
                                        ed.WriteMessage($"\n  [ТЕСТ] Попытка записи способом 2 (SetTextString)...");
                                        // The second attempt opens the table for write again and
                                        // uses the table-level setter on the same cell.
                                        Table tableForWrite = tr.GetObject(objId, OpenMode.ForWrite) as Table;
                                        tableForWrite.SetTextString(titleRowIdx, titleColIdx, preservedText);
                                        ed.WriteMessage($"\n  ✓ Заголовок заменен через SetTextString!");
                                        replaced++;
                                    }
                                    catch (System.Exception ex2)
                                    {
                                        ed.WriteMessage($"\n  ✗ Способ 2 не сработал: {ex2.Message}");
                                        ed.WriteMessage($"\n  [ИТОГ] Автоматическая замена невозможна - используйте ячейку [{titleRowIdx},{titleColIdx}] вручную");
                                    }
                                }
                                // The search stops after the first matching table, even if both
                                // writes failed, so no other table is tried.
                                break;
                            }
                        }
                        catch (System.Exception ex)
                        {
                            ed.WriteMessage($"\n  Общая ошибка при обработке таблицы: {ex.Message}");
                        }
                    }
                }

                // This message is printed whenever nothing was written, including when a table
                // matched but both writes failed.
                if (replaced == 0)
                {
                    ed.WriteMessage($"\n  Таблица штампа не найдена (ожидается {expectedRows}x{expectedCols}, размер ~{expectedWidth:F0}x{expectedHeight:F0})");
                }
            }
            catch (System.Exception ex)
            {
                ed.WriteMessage($"\n  Ошибка замены заголовка: {ex.Message}");
            }

            return replaced;
        }

        /// <summary>
        /// Returns the text after the last semicolon, with all trailing '}' characters removed, but
        /// only when the string contains both "{\f" and ";". "{\fArial|b0;Title}" gives "Title",
        /// and "{\fArial;A;B}" gives "B". If the semicolon is the last character, or the string is
        /// unformatted, the input is returned unchanged; null gives "".
        /// </summary>
        public static string ExtractPlainText(string formattedText)
        {
            if (string.IsNullOrEmpty(formattedText)) return "";

            if (formattedText.Contains("{\\f") && formattedText.Contains(";"))
            {
                int lastSemicolon = formattedText.LastIndexOf(';');
                if (lastSemicolon >= 0 && lastSemicolon < formattedText.Length - 1)
                {
                    return formattedText.Substring(lastSemicolon + 1).TrimEnd('}');
                }
            }

            return formattedText;
        }

        /// <summary>
        /// Keeps everything up to and including the last semicolon, then appends newText and a
        /// single '}'. This assumes the original has one formatting group that ends the string.
        /// </summary>
        public static string PreserveFormatting(string originalText, string newText)
        {
            if (string.IsNullOrEmpty(originalText)) return newText;

            if (originalText.Contains("{\\f") && originalText.Contains(";"))
            {
                int lastSemicolon = originalText.LastIndexOf(';');
                if (lastSemicolon >= 0)
                {
                    return originalText.Substring(0, lastSemicolon + 1) + newText + "}";
                }
            }

            return newText;
        }
    }
}
