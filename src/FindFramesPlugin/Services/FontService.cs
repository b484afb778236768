/*
 * Collects, chooses and enforces a single text font across an AutoCAD drawing database.
 * GetAvailableFonts and FindBestFont offer a font name and pick one. ReplaceAllFontsWithFont then,
 * in one transaction, gets or creates a text style named after that font and repoints the other
 * text styles to it. It then walks model space and the block definitions, passing each entity to
 * ProcessEntity. ProcessEntity moves texts, attributes, leaders and tables onto the target style
 * and strips inline font codes through RemoveMTextFontFormatting. IsTrueTypeFont decides from a
 * fixed list whether a font is set by typeface or by .shx file name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.GraphicsInterface;

namespace FindFramesPlugin.Services
{
    /// <summary>
    /// Has no fields. Each method works on the database, transaction and editor handed to it.
    /// </summary>
    public class FontService
    {
        /// <summary>
        /// Returns the file names of the drawing's text styles with .shx or .SHX removed, plus six
        /// standard names, sorted. The set compares case-sensitively, so txt and TXT can both
        /// appear. A style with only a TrueType typeface and an empty FileName adds nothing.
        /// </summary>
        public List<string> GetAvailableFonts(Database db)
        {
            HashSet<string> fonts = new HashSet<string>();

            try
            {
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    TextStyleTable textStyleTable = tr.GetObject(db.TextStyleTableId, OpenMode.ForRead) as TextStyleTable;

                    foreach (ObjectId styleId in textStyleTable)
                    {
                        TextStyleTableRecord style = tr.GetObject(styleId, OpenMode.ForRead) as TextStyleTableRecord;
                        if (style != null && !string.IsNullOrEmpty(style.FileName))
                        {
                            // Убираем расширение .shx если есть
                            string fontName = style.FileName.Replace(".shx", "").Replace(".SHX", "");
                            if (!string.IsNullOrEmpty(fontName))
                            {
                                fonts.Add(fontName);
                            }
                        }
                    }

                    tr.Commit();
                }

                // Добавляем стандартные шрифты AutoCAD
                fonts.Add("ISOCPEUR");
                fonts.Add("txt");
                fonts.Add("simplex");
                fonts.Add("romans");
                fonts.Add("gost_a");
                fonts.Add("gost_b");
            }
            catch
            {
                // On any failure, only ISOCPEUR and txt are added to whatever names were gathered
                // before the error.
                fonts.Add("ISOCPEUR");
                fonts.Add("txt");
            }

            List<string> fontList = new List<string>(fonts);
            // Uses the default string sort, so the order depends on the current culture.
            fontList.Sort();
            return fontList;
        }

        /// <summary>
        /// Tries ISOCPEUR, gost_a, txt and simplex in that order, comparing case-insensitively, and
        /// returns the name as spelled in the list. Otherwise it returns the first element, or txt
        /// for an empty list. Example: [romans, TXT] gives TXT.
        /// </summary>
        public string FindBestFont(List<string> fonts)
        {
            // Приоритет: ISOCPEUR > gost_a > txt > simplex > первый
            string[] preferred = { "ISOCPEUR", "isocpeur", "gost_a", "GOST_A", "txt", "simplex" };

            foreach (string pref in preferred)
            {
                string match = fonts.FirstOrDefault(f => f.Equals(pref, StringComparison.OrdinalIgnoreCase));
                if (match != null)
                    return match;
            }

            return fonts.Count > 0 ? fonts[0] : "txt";
        }

        /// <summary>
        /// Everything runs in one transaction that is committed only on normal completion or on
        /// cancellation. Any exception other than a per-entity AutoCAD runtime error leaves the
        /// transaction uncommitted, so nothing is kept and only the error message is written.
        /// </summary>
        public void ReplaceAllFontsWithFont(Database db, Editor ed, string targetFont)
        {
            int totalStyleChanges = 0;
            int totalTextChanges = 0;
            int totalAttribChanges = 0;
            int totalMTextFormatChanges = 0;
            int totalTablesChanges = 0;

            try
            {
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    // Resolved before the style loop so the target style exists. An existing style
                    // with that name is reused with whatever font it already has.
                    ObjectId targetStyleId = GetOrCreateFontStyle(db, tr, targetFont);

                    TextStyleTable textStyleTable = tr.GetObject(db.TextStyleTableId, OpenMode.ForRead) as TextStyleTable;
                    foreach (ObjectId styleId in textStyleTable)
                    {
                        TextStyleTableRecord style = tr.GetObject(styleId, OpenMode.ForWrite) as TextStyleTableRecord;
                        if (style == null) continue;

                        string styleName = style.Name;
                        string fileName = style.FileName?.ToUpperInvariant() ?? "";
                        string typeFace = style.Font.TypeFace ?? "";

                        // A style counts as already converted when its upper-cased file name
                        // contains the target as a substring or its typeface equals the target. A
                        // freshly created target style therefore passes through unchanged.
                        if (!fileName.Contains(targetFont.ToUpperInvariant()) && !typeFace.Equals(targetFont, StringComparison.OrdinalIgnoreCase))
                        {
                            string oldFont = style.FileName;
                            if (style.Font.TypeFace != null && style.Font.TypeFace.Length > 0)
                                oldFont = style.Font.TypeFace;

                            // Определяем тип шрифта — TrueType или SHX
                            if (IsTrueTypeFont(targetFont))
                            {
                                // TrueType: используем Font.TypeFace, очищаем FileName
                                style.Font = new FontDescriptor(targetFont, false, false, 0, 0);
                                style.FileName = "";
                                style.BigFontFileName = "";
                                ed.WriteMessage($"\n  Стиль '{styleName}': {oldFont} -> TTF '{targetFont}'");
                            }
                            else
                            {
                                // SHX: используем FileName
                                string shxFile = targetFont.ToLower() + ".shx";
                                // Example: ISOCPEUR is not in the TrueType list, so the style gets
                                // the file isocpeur.shx and an empty typeface.
                                style.Font = new FontDescriptor("", false, false, 0, 0);
                                style.FileName = shxFile;
                                style.BigFontFileName = "";
                                ed.WriteMessage($"\n  Стиль '{styleName}': {oldFont} -> {shxFile}");
                            }
                            totalStyleChanges++;
                        }
                    }

                    BlockTable blockTable = tr.GetObject(db.BlockTableId, OpenMode.ForRead) as BlockTable;

                    BlockTableRecord modelSpace = tr.GetObject(blockTable[BlockTableRecord.ModelSpace], OpenMode.ForWrite) as BlockTableRecord;
                    foreach (ObjectId entId in modelSpace)
                    {
                        // Проверяем отмену операции
                        if (Commands.IsCancellationRequested)
                        {
                            // Cancellation is checked before each entity. It commits the changes
                            // already made and returns without printing the totals or calling
                            // Regen.
                            ed.WriteMessage("\n  Операция отменена.");
                            tr.Commit();
                            return;
                        }

                        try
                        {
                            // An entity that cannot be opened for write raises an AutoCAD runtime
                            // exception and is skipped. Any other exception type ends the whole
                            // operation.
                            Entity ent = tr.GetObject(entId, OpenMode.ForWrite) as Entity;
                            ProcessEntity(ent, tr, targetStyleId, ref totalTextChanges, ref totalAttribChanges, ref totalMTextFormatChanges, ref totalTablesChanges);
                        }
                        catch (Autodesk.AutoCAD.Runtime.Exception)
                        {
                            // Пропускаем объекты которые не удаётся открыть для записи
                        }
                    }

                    // Также проверяем блоки
                    foreach (ObjectId btrId in blockTable)
                    {
                        // Проверяем отмену операции
                        if (Commands.IsCancellationRequested)
                        {
                            ed.WriteMessage("\n  Операция отменена.");
                            tr.Commit();
                            return;
                        }

                        // Model space and paper space are also records of this table, so
                        // model-space entities are visited a second time here. ProcessEntity
                        // counts only when something differs, so they are not counted twice.
                        BlockTableRecord btr = tr.GetObject(btrId, OpenMode.ForWrite) as BlockTableRecord;
                        if (btr == null) continue;
                        // Block records whose name starts with *T in either case are not walked.
                        // Table content is reached through the Table entity in ApplyStyleToTable
                        // instead.
                        if (btr.Name.StartsWith("*T") || btr.Name.StartsWith("*t")) continue;

                        foreach (ObjectId entId in btr)
                        {
                            try
                            {
                                Entity ent = tr.GetObject(entId, OpenMode.ForWrite) as Entity;
                                ProcessEntity(ent, tr, targetStyleId, ref totalTextChanges, ref totalAttribChanges, ref totalMTextFormatChanges, ref totalTablesChanges);
                            }
                            catch (Autodesk.AutoCAD.Runtime.Exception)
                            {
                                // Пропускаем объекты которые не удаётся открыть для записи
                            }
                        }
                    }

                    tr.Commit();
                }

                ed.WriteMessage($"\n  Изменено стилей: {totalStyleChanges}");
                ed.WriteMessage($"\n  Изменено текстов: {totalTextChanges}");
                ed.WriteMessage($"\n  Изменено атрибутов: {totalAttribChanges}");
                ed.WriteMessage($"\n  Изменено таблиц (штампов): {totalTablesChanges}");
                if (totalMTextFormatChanges > 0)
                    ed.WriteMessage($"\n  Очищено MText форматирования: {totalMTextFormatChanges}");
                // Regen redraws the drawing so the new fonts become visible.
                ed.Regen();
            }
            catch (System.Exception ex)
            {
                ed.WriteMessage($"\n  Ошибка замены шрифтов: {ex.Message}");
            }
        }

        /// <summary>
        /// The counters are passed by ref so that many calls add to totals held by the caller. Null
        /// entities and types not listed below fall through unchanged.
        /// </summary>
        private void ProcessEntity(Entity ent, Transaction tr, ObjectId targetStyleId, ref int textsChanged, ref int attribsChanged, ref int mtextFormatChanged, ref int tablesChanged)
        {
            if (ent == null) return;

            switch (ent)
            {
                // AttributeDefinition derives from DBText, so this case must come before the
                // DBText case for definitions to be counted as attributes.
                case AttributeDefinition attDef:
                    if (attDef.TextStyleId != targetStyleId)
                    {
                        attDef.TextStyleId = targetStyleId;
                        attribsChanged++;
                    }
                    break;

                case DBText dbText:
                    if (dbText.TextStyleId != targetStyleId)
                    {
                        dbText.TextStyleId = targetStyleId;
                        textsChanged++;
                    }
                    break;

                case MText mText:
                    if (mText.TextStyleId != targetStyleId)
                    {
                        mText.TextStyleId = targetStyleId;
                        textsChanged++;
                    }

                    // Удаляем font-форматирование \f...; из содержимого MText
                    string contents = mText.Contents;
                    if (contents != null && (contents.Contains("\\f") || contents.Contains("\\F")))
                    {
                        // Example: \fArial|b0;Title becomes Title. The style change and this
                        // cleanup are counted separately.
                        string cleaned = RemoveMTextFontFormatting(contents);
                        if (cleaned != contents)
                        {
                            mText.Contents = cleaned;
                            mtextFormatChanged++;
                        }
                    }
                    break;

                case Table table:
                    ApplyStyleToTable(table, targetStyleId, ref tablesChanged);
                    break;

                case BlockReference blockRef:
                    // Attribute references are separate objects opened through the transaction.
                    // Each one that fails to open for write is skipped on its own.
                    if (blockRef.AttributeCollection != null)
                    {
                        foreach (ObjectId attrId in blockRef.AttributeCollection)
                        {
                            try
                            {
                                AttributeReference attrRef = tr.GetObject(attrId, OpenMode.ForWrite) as AttributeReference;
                                if (attrRef != null && attrRef.TextStyleId != targetStyleId)
                                {
                                    attrRef.TextStyleId = targetStyleId;
                                    attribsChanged++;
                                }
                            }
                            catch (Autodesk.AutoCAD.Runtime.Exception)
                            {
                                // Пропускаем атрибуты которые не удаётся открыть для записи
                            }
                        }
                    }
                    break;

                case MLeader mLeader:
                    // Выноски с текстом должны использовать тот же шрифт
                    if (mLeader.TextStyleId != targetStyleId)
                    {
                        mLeader.TextStyleId = targetStyleId;
                        textsChanged++;
                    }

                    // Чиним форматирование MText внутри MLeader
                    try
                    {
                        // Any exception while reading or writing the leader text is swallowed. The
                        // style change made above is kept.
                        MText leaderMText = mLeader.MText;
                        if (leaderMText != null)
                        {
                            string leaderContents = leaderMText.Contents ?? "";
                            if (leaderContents.Contains("\\f") || leaderContents.Contains("\\F"))
                            {
                                string cleaned = RemoveMTextFontFormatting(leaderContents);
                                if (cleaned != leaderContents)
                                {
                                    leaderMText.Contents = cleaned;
                                    // The edited MText is assigned back through the property so
                                    // that the leader stores the new contents.
                                    mLeader.MText = leaderMText;
                                    mtextFormatChanged++;
                                }
                            }
                        }
                    }
                    catch
                    {
                        // MLeader без текста - пропускаем
                    }
                    break;
            }
        }

        /// <summary>
        /// Применяет стиль шрифта ко всем ячейкам таблицы (штампа).
        /// Так же чистит в текстах ячеек конфликтующие \f...; коды.
        /// </summary>
        private void ApplyStyleToTable(Table table, ObjectId targetStyleId, ref int tablesChanged)
        {
            if (table == null) return;

            // anyChange makes each table count once, however many of its cells change.
            bool anyChange = false;
            try
            {
                int rows = table.Rows.Count;
                int cols = table.Columns.Count;

                for (int r = 0; r < rows; r++)
                {
                    for (int c = 0; c < cols; c++)
                    {
                        try
                        {
                            // Each cell has its own try block, so one failing cell does not stop
                            // the rest.
                            Cell cell = table.Cells[r, c];

                            // Сбрасываем текстовый стиль ячейки
                            anyChange |= cell.TextStyleId != targetStyleId;
                            // The style is assigned even when it is already equal. Only a real
                            // difference is recorded in anyChange.
                            cell.TextStyleId = targetStyleId;

                            // Чистим только конфликтные \f...; оставляем \H, \W, \C и другие форматы
                            try
                            {
                                string cellText = cell.TextString ?? "";
                                // The test is case-insensitive, so it matches both \f and \F
                                // codes.
                                if (cellText.IndexOf("\\f", StringComparison.OrdinalIgnoreCase) >= 0)
                                {
                                    string cleanedText = RemoveMTextFontFormatting(cellText);
                                    if (cleanedText != cellText)
                                    {
                                        cell.TextString = cleanedText;
                                        anyChange = true;
                                    }
                                }
                            }
                            catch
                            {
                                // TextString может не поддерживаться — пропускаем
                            }
                        }
                        catch
                        {
                            // Ошибка в конкретной ячейке — пропускаем
                        }
                    }
                }
            }
            catch
            {
                // Ошибка доступа к таблице — пропускаем
            }

            // A table is counted when at least one cell changed, even if other cells failed.
            if (anyChange)
                tablesChanged++;
        }

        /// <summary>
        /// Convenience wrapper that uses ISOCPEUR as the target font.
        /// </summary>
        public void ReplaceAllFontsWithIsocpeur(Database db, Editor ed)
        {
            ReplaceAllFontsWithFont(db, ed, "ISOCPEUR");
        }

        /// <summary>
        /// Needs an open transaction, and opens the text style table for write so a style can be
        /// added. The style name is the upper-cased font name, so arial and Arial share the style
        /// ARIAL.
        /// </summary>
        public ObjectId GetOrCreateFontStyle(Database db, Transaction tr, string fontName)
        {
            TextStyleTable textStyleTable = tr.GetObject(db.TextStyleTableId, OpenMode.ForWrite) as TextStyleTable;

            string styleName = fontName.ToUpperInvariant();
            // An existing style is returned without checking or changing its font.
            if (textStyleTable.Has(styleName))
            {
                return textStyleTable[styleName];
            }

            TextStyleTableRecord newStyle = new TextStyleTableRecord();
            newStyle.Name = styleName;

            // Определяем: это TrueType или SHX шрифт
            bool isTTF = IsTrueTypeFont(fontName);

            if (isTTF)
            {
                // TrueType: используем Font.TypeFace, FileName = ""
                newStyle.Font = new FontDescriptor(fontName, false, false, 0, 0);
                newStyle.FileName = "";
                newStyle.BigFontFileName = "";
            }
            else
            {
                // SHX: используем FileName
                newStyle.FileName = fontName.ToLower() + ".shx";
                newStyle.BigFontFileName = "";
            }

            ObjectId newStyleId = textStyleTable.Add(newStyle);
            // Registers the new record with the transaction, so it is committed or discarded
            // together with the other changes.
            tr.AddNewlyCreatedDBObject(newStyle, true);

            // The message goes to the active document's editor, which may not be the document that
            // owns db.
            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            doc.Editor.WriteMessage($"\n  Создан текстовый стиль {styleName} ({(isTTF ? "TTF" : "SHX")})");

            return newStyleId;
        }

        private bool IsTrueTypeFont(string fontName)
        {
            // Известные TrueType шрифты Windows/AutoCAD
            string[] knownTTF = {
                "Arial", "Times New Roman", "Calibri", "Tahoma", "Verdana",
                "Georgia", "Courier New", "Comic Sans MS", "Trebuchet MS",
                "Segoe UI", "Consolas", "Cambria", "Candara", "Century Gothic",
                "Franklin Gothic", "Garamond", "Impact", "Lucida Console",
                "Palatino", "Book Antiqua"
            };
            // Exact, case-insensitive match against the fixed list. Any other name, including
            // ISOCPEUR and gost_a, is treated as SHX.
            return knownTTF.Any(ttf => string.Equals(ttf, fontName, StringComparison.OrdinalIgnoreCase));
        }

        private string RemoveMTextFontFormatting(string contents)
        {
            // Removes each \f or \F code up to and including the next semicolon; a code with no
            // semicolon after it stays. Example: {\fArial|b0|i0;Title} becomes {Title}, while
            // \H2.5; is kept.
            if (string.IsNullOrEmpty(contents)) return contents;
            // Удаляем любые \F/\f...; коды (\H, \W, \C и другие остаются)
            return Regex.Replace(contents, @"\\[fF][^;]*;", "");
        }
    }
}
