/*
 * Finds drawing frames in the model space of a drawing in three stages that share one read-only
 * transaction. Step 1 classifies named block definitions by name keywords, frame attribute tags,
 * stamp text and standard-format size, and collects the accepted names in a set. Step 2 walks
 * model space inserts and accepts those whose definition is in that set or whose extents match a
 * format, and expands anonymous dynamic-block inserts into the frames drawn inside them. Step 3
 * accepts any other entity whose extents match a format. Format sizes are multiplied by the chosen
 * scale, and overlapping or nested candidates are merged at each step so that one frame survives
 * per sheet.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using FindFramesPlugin.Constants;
using FindFramesPlugin.Models;

namespace FindFramesPlugin.Services
{
    /// <summary>
    /// Сервис для поиска рамок чертежей на листах
    /// </summary>
    public class FrameDetectionService
    {
        /// <summary>
        /// Used for entity text in step 1 and for full frame data in step 2; it is assigned only in
        /// the constructor.
        /// </summary>
        private readonly DataExtractionService _dataExtractionService;

        public FrameDetectionService(DataExtractionService dataExtractionService)
        {
            // The service is stored as given, and FindAllFrames calls it for every entity of every
            // named definition, so it must be non-null before any search runs.
            _dataExtractionService = dataExtractionService;
        }

        /// <summary>
        /// Поиск рамок на всех листах (или в указанной области)
        /// </summary>
        public List<FrameInfo> FindAllFrames(Database db, Editor ed, double selectedScale = 100, Extents3d? searchRegion = null)
        {
            // The result list grows only in steps 2 and 3, because step 1 fills only the name set.
            // Each cancellation point commits and returns what has been collected so far, so a
            // cancel during step 1 always returns an empty list. selectedScale is the scale
            // denominator: at the default 100, a 210-unit paper minimum becomes 21000 drawing
            // units.
            var allFrames = new List<FrameInfo>();
            // Names of definitions judged to be frames. The case-insensitive comparer makes
            // "Frame" and "FRAME" one entry. Both block-table passes fill it, and step 2 reads it
            // to accept inserts without a size test.
            var foundFrameBlocks = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // Метод 1: Анализ блоков (работает в видовых экранах)
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                // The block table is walked twice. The first pass classifies named definitions.
                // The second pass marks anonymous *U definitions that nest them, and it can only
                // see names that the first pass has already added.
                var bt = tr.GetObject(db.BlockTableId, OpenMode.ForRead) as BlockTable;

                ed.WriteMessage("\n=== ПОИСК РАМОК ===");
                ed.WriteMessage($"\nМасштаб: 1:{selectedScale}");
                if (searchRegion != null)
                {
                    // The region is only reported here. Its width is max minus min, so a region
                    // from (0,0) to (84000,59400) prints as "84000 x 59400".
                    var region = searchRegion.Value;
                    double regionWidth = region.MaxPoint.X - region.MinPoint.X;
                    double regionHeight = region.MaxPoint.Y - region.MinPoint.Y;
                    ed.WriteMessage($"\nОбласть поиска: {regionWidth:F0} x {regionHeight:F0} единиц");
                }
                ed.WriteMessage("\n\nШаг 1: Анализ блоков...");

                // Ищем блоки, которые выглядят как рамки по критериям
                foreach (ObjectId btrId in bt)
                {
                    // Проверяем отмену операции
                    if (Commands.IsCancellationRequested)
                    {
                        ed.WriteMessage("\n  Операция отменена на этапе анализа блоков.");
                        // This return and every other early return commit the transaction the same
                        // way as a normal finish. Everything is opened for read, so the drawing
                        // itself does not change.
                        tr.Commit();
                        return allFrames;
                    }

                    var btr = tr.GetObject(btrId, OpenMode.ForRead) as BlockTableRecord;
                    // Layout records such as model space and paper-space layouts are not frame
                    // candidates. Skipping them keeps model space itself from being sized as a
                    // frame.
                    if (btr == null || btr.IsLayout) 
                        continue;

                    string blockName = btr.Name;
                    // Anonymous definitions are left out of the four-criteria test. The second
                    // pass and the dynamic branch of step 2 handle them.
                    if (btr.IsAnonymous || blockName.StartsWith("*"))
                        continue;

                    // КРИТЕРИЙ 1: Имя блока содержит ключевые слова рамки
                    bool nameMatches = FormatConstants.FrameBlockKeywords.Any(kw => 
                        blockName.IndexOf(kw, StringComparison.OrdinalIgnoreCase) >= 0);

                    // КРИТЕРИЙ 2: Блок содержит определения атрибутов (3+ атрибутов рамки)
                    int attrCount = 0;
                    // Counts attribute definitions whose upper-cased tag contains any configured
                    // frame tag as a substring. A tag that matches several keywords still counts
                    // once. Three or more such tags make criterion 2 true.
                    foreach (ObjectId entId in btr)
                    {
                        if (tr.GetObject(entId, OpenMode.ForRead) is AttributeDefinition attrDef)
                        {
                            string tag = attrDef.Tag.ToUpperInvariant();
                            // Проверяем что тег похож на атрибуты рамки (содержит ключевые слова)
                            if (FormatConstants.FrameAttributeTags.Any(t => tag.Contains(t.ToUpperInvariant())))
                            {
                                attrCount++;
                            }
                        }
                    }
                    // Блоки с 3+ атрибутами рамки — это блоки с основной надписью
                    bool hasFrameAttributes = attrCount >= 3;

                    // КРИТЕРИЙ 3: Блок содержит ключевые текстовые элементы штампа
                    bool hasStampText = false;
                    // A second walk over the same definition that stops at the first entity whose
                    // extracted text contains a stamp keyword. One matching text is enough for
                    // criterion 3. Entities for which the service returns null or empty text are
                    // ignored.
                    foreach (ObjectId entId in btr)
                    {
                        if (tr.GetObject(entId, OpenMode.ForRead) is Entity ent)
                        {
                            string entText = _dataExtractionService.GetEntityText(ent);
                            if (!string.IsNullOrEmpty(entText))
                            {
                                bool containsKeyword = FormatConstants.StampTextKeywords.Any(kw =>
                                    entText.IndexOf(kw, StringComparison.OrdinalIgnoreCase) >= 0);
                                if (containsKeyword)
                                {
                                    hasStampText = true;
                                    break;
                                }
                            }
                        }
                    }

                    // КРИТЕРИЙ 4: Размер блока соответствует формату ГОСТ
                    bool hasStandardSize = CheckBlockHasStandardSize(btr, tr, selectedScale, ed);

                    // Блок должен иметь нужное количество совпадений
                    int matchCount = (nameMatches ? 1 : 0) + (hasFrameAttributes ? 1 : 0) + 
                                     (hasStampText ? 1 : 0) + (hasStandardSize ? 1 : 0);
                    // Any two of the four criteria are enough. A definition whose name holds a
                    // keyword and whose extents match a format is accepted with no attributes. A
                    // definition that matches only by name, or only by size, is rejected.
                    if (matchCount >= 2)
                    {
                        foundFrameBlocks.Add(blockName);
                        // The reasons list only feeds the editor log and has no effect on
                        // classification.
                        var matches = new List<string>();
                        if (nameMatches) matches.Add("имя блока");
                        if (hasFrameAttributes) matches.Add($"атрибуты ({attrCount} шт.)");
                        if (hasStampText) matches.Add("текст штампа");
                        if (hasStandardSize) matches.Add("размер по ГОСТ");
                        ed.WriteMessage($"\n  ✓ Блок рамки: {blockName}");
                        ed.WriteMessage($"\n    Причины: {string.Join(", ", matches)}");
                    }
                }

                // ДОПОЛНИТЕЛЬНО: Ищем блоки, которые содержат блоки рамки внутри
                foreach (ObjectId btrId in bt)
                {
                    // Проверяем отмену операции
                    if (Commands.IsCancellationRequested)
                    {
                        ed.WriteMessage("\n  Операция отменена на этапе анализа анонимных блоков.");
                        tr.Commit();
                        return allFrames;
                    }

                    // Only definitions whose name starts with *U are examined here. Each one is
                    // added to the set if any direct child inserts a definition already in the
                    // set. Nesting is checked one level deep. A *U definition that references
                    // another *U definition is caught only if that other one was added earlier in
                    // this same pass, so block table order matters for such chains.
                    var btr = tr.GetObject(btrId, OpenMode.ForRead) as BlockTableRecord;
                    if (btr == null) continue;
                    
                    // Проверяем только анонимные блоки
                    if (!btr.Name.StartsWith("*U"))
                        continue;
                    
                    // Проверяем, содержит ли этот блок ссылки на найденные блоки рамки
                    foreach (ObjectId entId in btr)
                    {
                        if (tr.GetObject(entId, OpenMode.ForRead) is BlockReference br)
                        {
                            var refBlock = tr.GetObject(br.BlockTableRecord, OpenMode.ForRead) as BlockTableRecord;
                            if (refBlock != null && foundFrameBlocks.Contains(refBlock.Name))
                            {
                                foundFrameBlocks.Add(btr.Name);
                                // One frame reference is enough to mark the definition, so
                                // scanning of its children stops here.
                                break;
                            }
                        }
                    }
                }

                ed.WriteMessage("\n\nШаг 2: Поиск вставок...");

                // Метод 2: Поиск вставок на ModelSpace
                var modelSpace = tr.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForRead) as BlockTableRecord;
                // Tallies for this pass. totalInserts counts every model space entity, not only
                // inserts, while blockRefCount counts only block references.
                int processedInserts = 0;
                int skippedOutside = 0;
                int skippedInvalidExtents = 0;
                int skippedNotStandardSize = 0;
                int totalInserts = 0;
                int blockRefCount = 0;
                
                // Only top-level model space entities are examined. Frames nested inside other
                // inserts are reached only through the dynamic-block branch below.
                foreach (ObjectId entId in modelSpace)
                {
                    // This is incremented before the cancellation check, so the entity reached at
                    // cancel time is still counted.
                    totalInserts++;
                    
                    // Проверяем отмену операции
                    if (Commands.IsCancellationRequested)
                    {
                        ed.WriteMessage("\n  Операция отменена на этапе поиска вставок.");
                        tr.Commit();
                        return allFrames;
                    }

                    if (!(tr.GetObject(entId, OpenMode.ForRead) is BlockReference blockRef))
                        continue;

                    blockRefCount++;

                    Extents3d extents;
                    try
                    {
                        // Reading GeometricExtents can throw for entities without measurable
                        // geometry. Such inserts are tallied and skipped instead of ending the
                        // search.
                        extents = blockRef.GeometricExtents;
                    }
                    catch
                    {
                        skippedInvalidExtents++;
                        continue;
                    }

                    // Пропускаем блоки вне области
                    if (searchRegion != null)
                    {
                        // Проверяем центр блока
                        if (!IsExtentsInRegion(extents, searchRegion.Value))
                        {
                            // The region test uses only the centre of the insert's extents (see
                            // IsExtentsInRegion). A frame that sticks partly out of the picked
                            // rectangle is still kept when its centre is inside.
                            skippedOutside++;
                            continue;
                        }
                    }

                    processedInserts++;

                    // Проверяем блок по имени или по атрибутам

                    var btrForInfo = tr.GetObject(blockRef.BlockTableRecord, OpenMode.ForRead) as BlockTableRecord;
                    if (btrForInfo == null)
                        continue;
                    
                    string btrName = btrForInfo.Name;
                    // An insert counts as anonymous when its definition is flagged anonymous or
                    // its name starts with "*". Such inserts never reach CheckInsertIsFrame or
                    // ExtractFrameInfo, and every one leaves through the continue at the end of
                    // this branch.
                    bool isAnonymousDynamicBlock = btrForInfo.IsAnonymous || btrName.StartsWith("*");
                    

                    // Специальная обработка для динамических блоков (*U*, *D* и т.д.)
                    // НЕ заменяем исходный блок — учитываем каждый экземпляр отдельно
                    if (isAnonymousDynamicBlock)
                    {
                        // Проверяем, содержит ли этот анонимный блок найденные блоки рамки
                        string referencedBlockName = null;
                        bool containsFrameBlock = false;
                        
                        try
                        {
                            // For a dynamic insert, DynamicBlockTableRecord is the named base
                            // definition that step 1 could have classified. The anonymous
                            // variant's own name is not looked up here. Any exception in this
                            // lookup is swallowed and leaves containsFrameBlock false.
                            if (blockRef.IsDynamicBlock)
                            {
                                var dynBtr = tr.GetObject(blockRef.DynamicBlockTableRecord, OpenMode.ForRead) as BlockTableRecord;
                                if (dynBtr != null)
                                {
                                    referencedBlockName = dynBtr.Name;
                                    containsFrameBlock = foundFrameBlocks.Contains(referencedBlockName);
                                }
                            }
                        }
                        catch { }
                        
                        if (containsFrameBlock)
                        {
                            // Ищем сами рамки внутри динамического блока
                            // НЕ заменяем btrForInfo — рекурсия работает на ОРИГИНАЛЬНОМ блоке
                            var innerFrames = FindFramesInsideDynamicBlock(btrForInfo, blockRef, tr, selectedScale, ed);
                            // The search runs on the anonymous variant's own geometry and is
                            // transformed by this insert. Each insert of the same base block
                            // therefore yields frames at its own position and size.
                            if (innerFrames.Count > 0)
                            {
                                foreach (var innerFrame in innerFrames)
                                {
                                    // Each inner frame takes the base block's name as its label.
                                    // Its ObjectId stays that of the outer insert set in
                                    // FindFramesInsideDynamicBlock.
                                    innerFrame.BlockName = referencedBlockName;
                                    innerFrame.DetectionMethod = "динамический блок";
                                    
                                    // Проверяем на дубликаты
                                    bool isDuplicate = allFrames.Any(f =>
                                    {
                                        // Frames from dynamic blocks are compared with earlier
                                        // frames only by nearness, not by containment. At scale
                                        // 100, corners within 10000 units in X and Y and sizes
                                        // within 1000 count as the same frame.
                                        double distX = Math.Abs(f.MinPoint.X - innerFrame.MinPoint.X);
                                        double distY = Math.Abs(f.MinPoint.Y - innerFrame.MinPoint.Y);
                                        double widthDiff = Math.Abs(f.Width - innerFrame.Width);
                                        double heightDiff = Math.Abs(f.Height - innerFrame.Height);
                                        double tolerance = 100.0 * selectedScale;
                                        double sizeTolerance = 10.0 * selectedScale;
                                        
                                        return distX < tolerance && distY < tolerance && 
                                               widthDiff < sizeTolerance && heightDiff < sizeTolerance;
                                    });
                                    
                                    if (!isDuplicate)
                                    {
                                        allFrames.Add(innerFrame);
                                        ed.WriteMessage($"\n  ✓ Найдена рамка [{innerFrame.FormatName}] {referencedBlockName} (динамический блок)");
                                    }
                                }
                            }
                        }
                        else
                        {
                            // Anonymous inserts that do not resolve to a known frame base block
                            // are tallied together with size rejects.
                            skippedNotStandardSize++;
                        }
                        continue;
                    }

                    // Обычные блоки проверяем по обычным критериям
                    bool isFrame = foundFrameBlocks.Contains(btrName);
                    if (!isFrame)
                    {
                        // Inserts of definitions that are not in the set get a pure size test on
                        // their world extents. These extents include the insert's own scale
                        // factors, unlike the definition-space size test of step 1.
                        isFrame = CheckInsertIsFrame(blockRef, tr, selectedScale);
                    }
                    if (!isFrame)
                    {
                        skippedNotStandardSize++;
                    }

                    if (!isFrame)
                        continue;

                    // Извлекаем информацию о рамке
                    var frame = _dataExtractionService.ExtractFrameInfo(blockRef, tr, selectedScale);
                    
                    // Фильтруем слишком маленькие формы
                    double minFrameSize = 210.0 * selectedScale; // Минимальный размер A4 горизонтальный
                    // ExtractFrameInfo can return null, which the null checks handle. The noise
                    // filter drops a frame only when both sides fall below 210 times the scale. At
                    // 1:100, a 20000 x 15000 frame is dropped, but a 25000 x 15000 frame is kept
                    // because one side reaches 21000.
                    if (frame != null && frame.Width < minFrameSize && frame.Height < minFrameSize)
                    {
                        frame = null; // Отбрасываем как шум
                    }
                    
                    // Frames with zero or negative width or height are not added either.
                    if (frame != null && frame.Width > 0 && frame.Height > 0)
                    {
                        // Проверяем, не является ли это дубликатом или вложенной формой
                        FrameInfo duplicateOf = null;
                        string duplicateReason = "";
                        bool shouldReplaceExisting = false;
                        
                        // Any stops at the first existing frame that triggers a rule, so at most
                        // one existing frame is cited or replaced. The rules run in this order:
                        // near-equal, new inside existing, existing inside new.
                        bool isDuplicate = allFrames.Any(f => 
                        {
                            // Проверка на близость позиции и размеров
                            double distX = Math.Abs(f.MinPoint.X - frame.MinPoint.X);
                            double distY = Math.Abs(f.MinPoint.Y - frame.MinPoint.Y);
                            double widthDiff = Math.Abs(f.Width - frame.Width);
                            double heightDiff = Math.Abs(f.Height - frame.Height);
                            // At scale 100, corners must lie within 10000 units and widths and
                            // heights within 1000 for two frames to be treated as the same frame.
                            double tolerance = 100.0 * selectedScale;
                            double sizeTolerance = 10.0 * selectedScale;
                            
                            if (distX < tolerance && distY < tolerance && 
                                widthDiff < sizeTolerance && heightDiff < sizeTolerance)
                            {
                                duplicateOf = f;
                                duplicateReason = $"близкая позиция (dX={distX:F0}, dY={distY:F0}, dW={widthDiff:F0}, dH={heightDiff:F0}, tolerance={tolerance:F0})";
                                return true;
                            }
                            
                            // Проверка, не вложена ли текущая форма в существующую
                            if (frame.MinPoint.X >= f.MinPoint.X - 100 &&
                                frame.MinPoint.Y >= f.MinPoint.Y - 100 &&
                                frame.MaxPoint.X <= f.MaxPoint.X + 100 &&
                                frame.MaxPoint.Y <= f.MaxPoint.Y + 100)
                            {
                                // Reached when the new frame lies within the existing one. The
                                // slack is a fixed 100 drawing units on each side and is not
                                // multiplied by the scale, so at 1:100 it equals 1 unit at paper
                                // size.
                                duplicateOf = f;
                                duplicateReason = "вложена в существующую (меньше)";
                                return true;
                            }
                            
                            // Проверка, не содержит ли существующая форма новую (меньше)
                            if (f.MinPoint.X >= frame.MinPoint.X - 100 &&
                                f.MinPoint.Y >= frame.MinPoint.Y - 100 &&
                                f.MaxPoint.X <= frame.MaxPoint.X + 100 &&
                                f.MaxPoint.Y <= frame.MaxPoint.Y + 100)
                            {
                                // Новая форма является родительской для существующей
                                // Выбираем БОЛЬШУЮ форму и отбрасываем меньшую (дочернюю)
                                double frameArea = frame.Width * frame.Height;
                                // Ties keep the existing frame. Two frames that contain each other
                                // within the 100-unit slack and have equal area leave the earlier
                                // one in place.
                                double existingArea = f.Width * f.Height;
                                
                                if (frameArea > existingArea)
                                {
                                    // Новая форма больше - заменяем существующую
                                    duplicateOf = f;
                                    duplicateReason = $"заменяет меньшую (площадь {frameArea:F0} > {existingArea:F0})";
                                    shouldReplaceExisting = true;
                                    return true;
                                }
                                else
                                {
                                    // Существующая форма больше - отбрасываем новую
                                    duplicateOf = f;
                                    duplicateReason = $"содержит существующую (меньше)";
                                    return true;
                                }
                            }
                            
                            return false;
                        });
                        
                        // The removal waits until Any has finished, because removing from
                        // allFrames while Any enumerates it would throw. Afterwards, isDuplicate
                        // is reset so that the larger frame is added below.
                        if (shouldReplaceExisting && duplicateOf != null)
                        {
                            // Удаляем существующую меньшую форму
                            allFrames.Remove(duplicateOf);
                            isDuplicate = false; // Добавляем новую большую форму
                            // The sizes are divided by Scale to report paper size. For example,
                            // 42000 / 100 prints as 420.
                            ed.WriteMessage($"\n  ⚠ Замена рамки: [{duplicateOf.FormatName}] ({duplicateOf.Width/duplicateOf.Scale:F0}x{duplicateOf.Height/duplicateOf.Scale:F0}мм) → [{frame.FormatName}] ({frame.Width/frame.Scale:F0}x{frame.Height/frame.Scale:F0}мм)");
                        }
                        
                        if (!isDuplicate)
                        {
                            // The label records whether the definition name was in the set or the
                            // size test accepted the insert.
                            bool isFrameByName = foundFrameBlocks.Contains(btrName);
                            frame.DetectionMethod = isFrameByName ? "по блоку" : "по размерам";
                            
                            allFrames.Add(frame);
                            ed.WriteMessage($"\n  ✓ Найдена рамка [{frame.FormatName}] {frame.BlockName}");
                        }
                    }
                }

                // The count includes frames taken from dynamic blocks.
                ed.WriteMessage($"\n  Найдено рамок (Шаг 2): {allFrames.Count}");

                // Метод 3: Поиск по геометрии (резервный метод)
                ed.WriteMessage("\n\nШаг 3: Поиск по геометрии...");
                
                // Проверяем отмену перед этапом геометрического поиска
                if (Commands.IsCancellationRequested)
                {
                    ed.WriteMessage("\n  Операция отменена перед поиском по геометрии.");
                    tr.Commit();
                    return allFrames;
                }

                // Step 3 builds its own list without looking at allFrames, so the merge below is
                // where geometry frames meet the frames from the earlier steps.
                var geoFrames = FindFramesByGeometry(modelSpace, tr, ed, selectedScale, searchRegion);
                
                // Добавляем найденные по геометрии, избегая дубликатов, вложений и замены больших на меньшие
                int addedFromGeo = 0;
                int replacedByGeo = 0;
                foreach (var geoFrame in geoFrames)
                {
                    FrameInfo frameToReplace = null;
                    bool shouldReplace = false;
                    
                    // The same three rules as step 2, in the same order, with the fixed 100-unit
                    // containment slack. A geometry frame that is no larger in area than an
                    // enclosing existing frame is dropped.
                    bool isDuplicate = allFrames.Any(f => 
                    {
                        // Проверка на близость позиции и размеров
                        double distX = Math.Abs(f.MinPoint.X - geoFrame.MinPoint.X);
                        double distY = Math.Abs(f.MinPoint.Y - geoFrame.MinPoint.Y);
                        double widthDiff = Math.Abs(f.Width - geoFrame.Width);
                        double heightDiff = Math.Abs(f.Height - geoFrame.Height);
                        double tolerance = 100.0 * selectedScale;
                        double sizeTolerance = 10.0 * selectedScale;
                        
                        if (distX < tolerance && distY < tolerance && 
                            widthDiff < sizeTolerance && heightDiff < sizeTolerance)
                        {
                            return true;
                        }
                        
                        // Проверяем, не вложена ли новая форма в существующую
                        if (geoFrame.MinPoint.X >= f.MinPoint.X - 100 &&
                            geoFrame.MinPoint.Y >= f.MinPoint.Y - 100 &&
                            geoFrame.MaxPoint.X <= f.MaxPoint.X + 100 &&
                            geoFrame.MaxPoint.Y <= f.MaxPoint.Y + 100)
                        {
                            return true;
                        }
                        
                        // Проверяем, не вложена ли существующая форма в новую
                        if (f.MinPoint.X >= geoFrame.MinPoint.X - 100 &&
                            f.MinPoint.Y >= geoFrame.MinPoint.Y - 100 &&
                            f.MaxPoint.X <= geoFrame.MaxPoint.X + 100 &&
                            f.MaxPoint.Y <= geoFrame.MaxPoint.Y + 100)
                        {
                            // Выбираем БОЛЬШУЮ форму
                            double geoFrameArea = geoFrame.Width * geoFrame.Height;
                            double existingArea = f.Width * f.Height;
                            
                            if (geoFrameArea > existingArea)
                            {
                                // Новая форма больше - заменяем существующую
                                frameToReplace = f;
                                shouldReplace = true;
                                return true;
                            }
                            else
                            {
                                // Существующая форма больше - отбрасываем новую
                                return true;
                            }
                        }
                        
                        return false;
                    });
                    
                    if (shouldReplace && frameToReplace != null)
                    {
                        // The replacement happens after Any has completed, for the same
                        // enumeration reason as in step 2. replacedByGeo is only a tally.
                        allFrames.Remove(frameToReplace);
                        replacedByGeo++;
                        isDuplicate = false; // Добавляем новую большую форму
                    }
                    
                    if (!isDuplicate)
                    {
                        allFrames.Add(geoFrame);
                        addedFromGeo++;
                    }
                }
                
                // Three outcomes are logged: frames were added, nothing was found, or everything
                // found had already been covered by steps 1 and 2.
                if (addedFromGeo > 0)
                {
                    ed.WriteMessage($"\n  Добавлено по геометрии: {addedFromGeo}");
                }
                else if (geoFrames.Count == 0)
                {
                    ed.WriteMessage($"\n  Рамки по геометрии не найдены");
                }
                else
                {
                    ed.WriteMessage($"\n  Все {geoFrames.Count} рамок по геометрии уже найдены ранее");
                }

                tr.Commit();
            }

            return allFrames;
        }

        /// <summary>
        /// Проверка, содержит ли блок размер рамки по ГОСТ (client-side фильтрация)
        /// </summary>
        private bool CheckBlockHasStandardSize(BlockTableRecord block, Transaction tr, double selectedScale, Editor ed = null)
        {
            // Takes the union of extents of all entities in the definition. This box is in the
            // definition's own coordinates, without insertion scale or rotation. The method
            // accepts when the box matches any standard format at the chosen scale, in either
            // orientation. Entities whose extents throw are left out of the union, and any other
            // exception makes the method return false.
            try
            {
                double minX = double.MaxValue, minY = double.MaxValue;
                double maxX = double.MinValue, maxY = double.MinValue;
                
                // Собираем все геометрические данные из блока
                foreach (ObjectId entId in block)
                {
                    if (!(tr.GetObject(entId, OpenMode.ForRead) is Entity ent))
                        continue;
                    
                    try
                    {
                        var extents = ent.GeometricExtents;
                        minX = Math.Min(minX, extents.MinPoint.X);
                        minY = Math.Min(minY, extents.MinPoint.Y);
                        maxX = Math.Max(maxX, extents.MaxPoint.X);
                        maxY = Math.Max(maxY, extents.MaxPoint.Y);
                    }
                    catch { }
                }
                
                // No entity contributed extents, either because the definition is empty or because
                // every read threw, so minX is still MaxValue.
                if (minX == double.MaxValue)
                    return false;
                
                // Рассчитываем размер блока
                double blockWidth = maxX - minX;
                double blockHeight = maxY - minY;
                
                // Отфильтровываем слишком маленькие блоки
                double minValidSize = 210.0 * selectedScale; // Минимальный размер A4
                // A block is rejected only when both sides are below the minimum. A thin 25000 x
                // 100 box at 1:100 passes this filter and is judged by the format test alone.
                if (blockWidth < minValidSize && blockHeight < minValidSize)
                {
                    return false;
                }
                
                // Проверяем соответствие одному из стандартных форматов
                foreach (var kvp in FormatConstants.StandardFormats)
                {
                    double expectedWidth = kvp.Value.X * selectedScale;
                    double expectedHeight = kvp.Value.Y * selectedScale;
                    // The tolerance is 5% of the expected width and applies to both sides in both
                    // orientations. For an entry with X 420 and Y 297 at scale 100, the expected
                    // size is 42000 x 29700 and the tolerance is 2100. A 41000 x 30500 box
                    // matches, with differences of 1000 and 800, and a 30500 x 41000 box matches
                    // through the rotated branch.
                    double tolerance = expectedWidth * 0.05;
                    
                    // Проверяем оба варианта ориентации
                    if ((Math.Abs(blockWidth - expectedWidth) < tolerance && 
                         Math.Abs(blockHeight - expectedHeight) < tolerance) ||
                        (Math.Abs(blockWidth - expectedHeight) < tolerance && 
                         Math.Abs(blockHeight - expectedWidth) < tolerance))
                    {
                        return true; // Размер соответствует стандарту!
                    }
                }
            }
            catch { }
            
            return false;
        }

        /// <summary>
        /// Проверка, является ли вставка рамкой (для блоков вида, которые обычно не содержат атрибутов)
        /// </summary>
        private bool CheckInsertIsFrame(BlockReference blockRef, Transaction tr, double selectedScale, Editor ed = null)
        {
            // Uses the insert's world-space extents, so a definition drawn at half size and
            // inserted at scale 2 still matches. Failures are reported only when an editor is
            // passed. FindAllFrames passes none, so an exception here simply returns false.
            try
            {
                var extents = blockRef.GeometricExtents;
                double width = extents.MaxPoint.X - extents.MinPoint.X;
                double height = extents.MaxPoint.Y - extents.MinPoint.Y;
                
                // Фильтруем слишком маленькие блоки
                double minValidSize = 210.0 * selectedScale;
                if (width < minValidSize && height < minValidSize)
                    return false;
                
                // Проверяем соответствие стандартному формату (с учетом масштаба)
                foreach (var kvp in FormatConstants.StandardFormats)
                {
                    double expectedWidth = kvp.Value.X * selectedScale;
                    double expectedHeight = kvp.Value.Y * selectedScale;
                    // This is the same 5%-of-width rule as in CheckBlockHasStandardSize, checked
                    // in both orientations.
                    double tolerance = expectedWidth * 0.05;
                    
                    // Проверяем оба варианта ориентации
                    if ((Math.Abs(width - expectedWidth) < tolerance && 
                         Math.Abs(height - expectedHeight) < tolerance) ||
                        (Math.Abs(width - expectedHeight) < tolerance && 
                         Math.Abs(height - expectedWidth) < tolerance))
                    {
                        return true; // Размер соответствует стандарту!
                    }
                }
            }
            catch (Exception ex)
            {
                ed?.WriteMessage($"\n      Ошибка проверки размера: {ex.Message}");
            }
            
            return false;
        }

        /// <summary>
        /// Поиск рамок по геометрии (резервный метод)
        /// </summary>
        private List<FrameInfo> FindFramesByGeometry(BlockTableRecord modelSpace, Transaction tr, Editor ed, double selectedScale, Extents3d? searchRegion = null)
        {
            // Turns every top-level model space entity whose extents match a standard format
            // within 3% into a frame. Text and anonymous-block inserts are excluded, while named
            // block references are included. Within one entity, the first matching format wins.
            // Frames are deduplicated among themselves here, and FindAllFrames merges them with
            // the earlier steps.
            var frames = new List<FrameInfo>();
            int entityTotal = 0;
            int entityMText = 0;
            int entityInvalid = 0;
            int entityOutside = 0;
            int entityTooSmall = 0;
            int validSizes = 0;
            
            foreach (ObjectId entId in modelSpace)
            {
                var ent = tr.GetObject(entId, OpenMode.ForRead) as Entity;
                if (ent == null) continue;
                entityTotal++;

                // Пропускаем текст
                if (ent is MText || ent is DBText)
                {
                    // This counter counts text, which is skipped because its extents are never
                    // treated as a frame.
                    entityMText++;
                    continue;
                }

                // НИКОГДА не пропускаем блоки рамки (фольга* и т.п.)!
                if (ent is BlockReference blockRef)
                {
                    var btr = tr.GetObject(blockRef.BlockTableRecord, OpenMode.ForRead) as BlockTableRecord;
                    if (btr != null)
                    {
                        // Пропускаем только анонимные динамические блоки (*U, *D и т.д.)
                        if (btr.IsAnonymous || btr.Name.StartsWith("*"))
                        {
                            // Anonymous inserts are added to the same counter as text and skipped,
                            // because step 2 has already expanded them.
                            entityMText++;
                            continue;
                        }
                    }
                }

                Extents3d? extents = null;
                try
                {
                    extents = ent.GeometricExtents;
                }
                catch
                {
                    entityInvalid++;
                    continue;
                }

                if (extents == null)
                    continue;

                // ВАЖНО: Если указана область поиска, проверяем попадание в неё
                if (searchRegion != null)
                {
                    // Проверяем центр объекта
                    if (!IsExtentsInRegion(extents.Value, searchRegion.Value))
                    {
                        // The region test is the same centre-point test as in step 2.
                        entityOutside++;
                        continue; // Пропускаем объекты вне выбранной области
                    }
                }

                double width = extents.Value.MaxPoint.X - extents.Value.MinPoint.X;
                double height = extents.Value.MaxPoint.Y - extents.Value.MinPoint.Y;

                // Проверяем минимальный размер (210мм у A4)
                double minSize = 210.0 * selectedScale;
                // This is the same minimum as in the other size tests: an entity is dropped only
                // when both sides are below 210 times the scale.
                if (width < minSize && height < minSize)
                {
                    entityTooSmall++;
                    continue;
                }

                validSizes++;

                // Проверяем соответствие стандартным форматам с учетом масштаба
                foreach (var format in FormatConstants.StandardFormats)
                {
                    double expectedWidth = format.Value.X * selectedScale;
                    double expectedHeight = format.Value.Y * selectedScale;
                    // The tolerance is tighter than the 5% used elsewhere. For an expected width
                    // of 42000 it is 1260, so a 41000-wide entity is rejected here even though the
                    // insert tests would accept it.
                    double tolerance = expectedWidth * 0.03; // 3% допуск

                    bool matchesPortrait = Math.Abs(width - expectedWidth) < tolerance && 
                                          Math.Abs(height - expectedHeight) < tolerance;
                    bool matchesLandscape = Math.Abs(width - expectedHeight) < tolerance && 
                                           Math.Abs(height - expectedWidth) < tolerance;

                    if (matchesPortrait || matchesLandscape)
                    {
                        // BlockName holds the entity's CLR type name, for example "Line" or
                        // "Polyline", because a geometric match need not come from a block.
                        var frame = new FrameInfo
                        {
                            ObjectId = entId,
                            FormatName = format.Key,
                            MinPoint = extents.Value.MinPoint,
                            MaxPoint = extents.Value.MaxPoint,
                            Width = width,
                            Height = height,
                            Scale = selectedScale,
                            BlockName = ent.GetType().Name,
                            IsLandscape = width > height,
                            DetectionMethod = "геометрия (резервный поиск)"
                        };

                        // Проверяем, не вложена ли уже найденная рамка
                        FrameInfo frameToReplace = null;
                        bool shouldReplace = false;
                        
                        // The same three rules as in step 2 are applied within this method's own
                        // list. The containment slack is again a fixed 100 units.
                        bool isDuplicate = frames.Any(f => 
                        {
                            // Проверка на близость позиции и размеров
                            double distX = Math.Abs(f.MinPoint.X - frame.MinPoint.X);
                            double distY = Math.Abs(f.MinPoint.Y - frame.MinPoint.Y);
                            double widthDiff = Math.Abs(f.Width - frame.Width);
                            double heightDiff = Math.Abs(f.Height - frame.Height);
                            double posTolerance = 100.0 * selectedScale;
                            double sizeTolerance = 10.0 * selectedScale;

                            // Фреймы слишком близко (дубликаты)
                            if (distX < posTolerance && distY < posTolerance && 
                                widthDiff < sizeTolerance && heightDiff < sizeTolerance)
                            {
                                return true;
                            }

                            // Фрейм вложен в уже найденный
                            if (frame.MinPoint.X >= f.MinPoint.X - 100 &&
                                frame.MinPoint.Y >= f.MinPoint.Y - 100 &&
                                frame.MaxPoint.X <= f.MaxPoint.X + 100 &&
                                frame.MaxPoint.Y <= f.MaxPoint.Y + 100)
                            {
                                return true;
                            }

                            // Новый фрейм содержит найденный (меньший)
                            if (f.MinPoint.X >= frame.MinPoint.X - 100 &&
                                f.MinPoint.Y >= frame.MinPoint.Y - 100 &&
                                f.MaxPoint.X <= frame.MaxPoint.X + 100 &&
                                f.MaxPoint.Y <= frame.MaxPoint.Y + 100)
                            {
                                var newArea = frame.Width * frame.Height;
                                var foundArea = f.Width * f.Height;

                                if (newArea > foundArea)
                                {
                                    frameToReplace = f;
                                    shouldReplace = true;
                                    return true;
                                }
                                else
                                {
                                    return true;
                                }
                            }

                            return false;
                        });

                        if (shouldReplace && frameToReplace != null)
                        {
                            frames.Remove(frameToReplace);
                            isDuplicate = false;
                        }

                        // A duplicate ends the format loop, so the entity contributes nothing.
                        // Otherwise the entity is added and the loop also ends, so each entity
                        // gives at most one frame.
                        if (isDuplicate)
                            break;

                        frames.Add(frame);
                        // Логируем формат каждой найденной рамки
                        ed.WriteMessage($"\n  ✓ Найдена рамка [{frame.FormatName}] по геометрии");
                        break;
                    }
                }

            }

            ed.WriteMessage($"\n  Найдено рамок (Шаг 3): {frames.Count}");
            return frames;
        }

        /// <summary>
        /// Поиск рамок внутри динамического блока
        /// </summary>
        private List<FrameInfo> FindFramesInsideDynamicBlock(BlockTableRecord block, BlockReference blockRef, Transaction tr, double selectedScale, Editor ed)
        {
            // Walks the entities of the anonymous definition and maps each visible non-text
            // entity's extents to world coordinates through the insert. It keeps those that match
            // a format within 5%. When none match, it falls back to rebuilding rectangles from
            // lines. Every result carries the outer insert's ObjectId and Position.
            var innerFrames = new List<FrameInfo>();
            // BlockTransform maps definition coordinates to world coordinates, including the
            // insertion point, the scale factors and the rotation.
            var transform = blockRef.BlockTransform;
            int totalEntities = 0;
            int validEntities = 0;
            
            // Ищем все блоки рамки ВНУТРИ динамического блока
            foreach (ObjectId entId in block)
            {
                var ent = tr.GetObject(entId, OpenMode.ForRead) as Entity;
                if (ent == null)
                    continue;
                    
                // totalEntities counts before the visibility filter. Entities whose Visible flag
                // is false are skipped next, and so are text, attribute definitions and tables.
                totalEntities++;
                
                // Пропускаем невидимые объекты, которые не являются элементами рамки
                if (!ent.Visible)
                    continue;
                    
                // Пропускаем текст и атрибуты
                if (ent is MText || ent is DBText || ent is AttributeDefinition || ent is Table)
                    continue;
                
                // Получаем геометрию объекта
                Extents3d extents;
                try
                {
                    extents = ent.GeometricExtents;
                }
                catch
                {
                    continue;
                }
                
                // Трансформируем границы в мировые координаты
                Point3d minPt = extents.MinPoint.TransformBy(transform);
                Point3d maxPt = extents.MaxPoint.TransformBy(transform);
                
                double minX = Math.Min(minPt.X, maxPt.X);
                double minY = Math.Min(minPt.Y, maxPt.Y);
                double maxX = Math.Max(minPt.X, maxPt.X);
                double maxY = Math.Max(minPt.Y, maxPt.Y);
                
                double width = maxX - minX;
                double height = maxY - minY;
                
                // Фильтруем слишком маленькие объекты
                double minSize = 210.0 * selectedScale;
                if (width < minSize && height < minSize)
                    continue;
                
                validEntities++;
                
                // Проверяем, соответствуют ли размеры какому-либо формату
                foreach (var kvp in FormatConstants.StandardFormats)
                {
                    double expectedWidth = kvp.Value.X * selectedScale;
                    double expectedHeight = kvp.Value.Y * selectedScale;
                    // The 5%-of-width tolerance is the same as in the insert size tests.
                    double tolerance = expectedWidth * 0.05;
                    
                    bool matchesPortrait = Math.Abs(width - expectedWidth) < tolerance && 
                                          Math.Abs(height - expectedHeight) < tolerance;
                    bool matchesLandscape = Math.Abs(width - expectedHeight) < tolerance && 
                                           Math.Abs(height - expectedWidth) < tolerance;
                    
                    if (matchesPortrait || matchesLandscape)
                    {
                        // ВАЖНО: Проверяем дубликаты и вложения ДО добавления
                        bool isDuplicate = false;
                        FrameInfo duplicateToRemove = null;
                        
                        // An entity is skipped when it is near an existing frame (scaled
                        // tolerances) or lies within one with no slack. When it encloses an
                        // existing frame, that frame is replaced. The loop stops at the first hit,
                        // so at most one existing frame is removed.
                        foreach (var existing in innerFrames)
                        {
                            // Проверяем близость размеров и позиции
                            bool posMatch = Math.Abs(existing.MinPoint.X - minX) < 100 * selectedScale && 
                                          Math.Abs(existing.MinPoint.Y - minY) < 100 * selectedScale;
                            bool sizeMatch = Math.Abs(existing.Width - width) < 10 * selectedScale && 
                                           Math.Abs(existing.Height - height) < 10 * selectedScale;
                            
                            if (posMatch && sizeMatch)
                            {
                                isDuplicate = true;
                                break;
                            }
                            
                            // Текущий объект вложен в существующий фрейм: пропускаем
                            if (minX >= existing.MinPoint.X && minY >= existing.MinPoint.Y && 
                                maxX <= existing.MaxPoint.X && maxY <= existing.MaxPoint.Y)
                            {
                                isDuplicate = true;
                                break;
                            }
                            
                            // Текущий объект содержит существующий фрейм: заменяем существующий
                            if (existing.MinPoint.X >= minX && existing.MinPoint.Y >= minY && 
                                existing.MaxPoint.X <= maxX && existing.MaxPoint.Y <= maxY)
                            {
                                // Unlike step 2, there is no area comparison: containment alone
                                // decides the replacement.
                                duplicateToRemove = existing;
                                break;
                            }
                        }
                        
                        if (duplicateToRemove != null)
                        {
                            innerFrames.Remove(duplicateToRemove);
                            isDuplicate = false;
                        }
                        
                        if (!isDuplicate)
                        {
                            innerFrames.Add(new FrameInfo
                            {
                                ObjectId = blockRef.ObjectId,
                                FormatName = kvp.Key,
                                MinPoint = new Point3d(minX, minY, 0),
                                MaxPoint = new Point3d(maxX, maxY, 0),
                                Width = width,
                                Height = height,
                                Scale = selectedScale,
                                IsLandscape = width > height,
                                InsertPoint = blockRef.Position
                            });
                        }
                        // The first matching format ends the search for this entity, so one entity
                        // yields at most one frame.
                        break;
                    }
                }
            }
            
            // Альтернативный метод: реконструкция из примитивов
            if (innerFrames.Count == 0)
            {
                // The line-based rebuild runs only when no single entity matched a format.
                var reconstructedFrames = ReconstructFramesFromLines(block, blockRef, tr, transform, selectedScale, ed);
                foreach (var rf in reconstructedFrames)
                {
                    // Проверяем, не дубликат ли это
                    bool isDup = innerFrames.Any(f =>
                        Math.Abs(f.MinPoint.X - rf.MinPoint.X) < 100 * selectedScale &&
                        Math.Abs(f.MinPoint.Y - rf.MinPoint.Y) < 100 * selectedScale &&
                        Math.Abs(f.Width - rf.Width) < 10 * selectedScale &&
                        Math.Abs(f.Height - rf.Height) < 10 * selectedScale);
                    
                    if (!isDup)
                    {
                        innerFrames.Add(rf);
                    }
                }
            }
            
            return innerFrames;
        }

        /// <summary>
        /// Реконструкция рамки из примитивов (линий) внутри динамического блока
        /// </summary>
        private List<FrameInfo> ReconstructFramesFromLines(BlockTableRecord block, BlockReference blockRef, 
            Transaction tr, Matrix3d transform, double selectedScale, Editor ed)
        {
            // Collects axis-aligned Line entities in world coordinates and pairs them. Two
            // vertical lines with matching ends form a rectangle whose width is their distance
            // apart and whose height is their common overlap. Horizontal pairs are tried only when
            // the vertical pairs yield nothing. Polylines and other curves are not considered
            // here.
            var frames = new List<FrameInfo>();
            
            // Собираем все линии внутри блока
            double tolerance = 200 * selectedScale;
            // At scale 100, lines shorter than 20000 units are ignored, and a line whose ends
            // differ by less than 100 across its axis counts as vertical or horizontal.
            double parallelTolerance = 1.0 * selectedScale;
            
            var verticalLines = new List<(double x, double minY, double maxY)>();
            var horizontalLines = new List<(double y, double minX, double maxX)>();
            
            foreach (ObjectId entId in block)
            {
                var ent = tr.GetObject(entId, OpenMode.ForRead) as Entity;
                if (ent == null || !ent.Visible)
                    continue;
                    
                if (ent is Line line)
                {
                    var p1 = line.StartPoint.TransformBy(transform);
                    var p2 = line.EndPoint.TransformBy(transform);
                    
                    double dx = Math.Abs(p2.X - p1.X);
                    double dy = Math.Abs(p2.Y - p1.Y);
                    
                    if (dx < parallelTolerance && dy >= tolerance)
                    {
                        // Вертикальная линия
                        double x = (p1.X + p2.X) / 2;
                        // The line's position is the mean X of its two ends. Its Y range is stored
                        // sorted, so the drawing direction does not matter.
                        verticalLines.Add((x, Math.Min(p1.Y, p2.Y), Math.Max(p1.Y, p2.Y)));
                    }
                    else if (dy < parallelTolerance && dx >= tolerance)
                    {
                        // Горизонтальная линия
                        double y = (p1.Y + p2.Y) / 2;
                        horizontalLines.Add((y, Math.Min(p1.X, p2.X), Math.Max(p1.X, p2.X)));
                    }
                }
            }
            
            // Допуск совпадения концов линий
            double minLineTolerance = 5 * selectedScale;
            
            // Вертикальные линии - ищем пары с совпадающими minY, maxY
            for (int i = 0; i < verticalLines.Count; i++)
            {
                // Every unordered pair is tested. A pair needs an overlap of at least the
                // 200-times-scale length and both of its ends within 5 times the scale of each
                // other, which is 500 units at 1:100.
                for (int j = i + 1; j < verticalLines.Count; j++)
                {
                    double refMinY = Math.Max(verticalLines[i].minY, verticalLines[j].minY);
                    double refMaxY = Math.Min(verticalLines[i].maxY, verticalLines[j].maxY);
                    double overlapHeight = refMaxY - refMinY;
                    
                    if (overlapHeight < tolerance)
                        continue;
                    
                    bool sameMaxY = Math.Abs(verticalLines[i].maxY - verticalLines[j].maxY) < minLineTolerance;
                    bool sameMinY = Math.Abs(verticalLines[i].minY - verticalLines[j].minY) < minLineTolerance;
                    
                    if (sameMaxY && sameMinY)
                    {
                        double xLeft = Math.Min(verticalLines[i].x, verticalLines[j].x);
                        double xRight = Math.Max(verticalLines[i].x, verticalLines[j].x);
                        // An A3-sized landscape frame at 1:100 needs two vertical lines about
                        // 42000 apart, each about 29700 long, if the format table holds 420 by
                        // 297.
                        double width = Math.Abs(xRight - xLeft);
                        double height = overlapHeight;
                        
                        // Проверяем соответствие стандартному формату
                        foreach (var f in FormatConstants.StandardFormats)
                        {
                            double expW = f.Value.X * selectedScale;
                            double expH = f.Value.Y * selectedScale;
                            double t = expW * 0.05;
                            
                            if ((Math.Abs(width - expW) < t && Math.Abs(height - expH) < t) ||
                                (Math.Abs(width - expH) < t && Math.Abs(height - expW) < t))
                            {
                                double minX = Math.Min(verticalLines[i].x, verticalLines[j].x);
                                double maxX = Math.Max(verticalLines[i].x, verticalLines[j].x);
                                double minY = refMinY;
                                double maxY = refMaxY;
                                
                                // Rebuilt frames are deduplicated among themselves only by
                                // nearness, with the same scaled 100 and 10 tolerances as
                                // elsewhere.
                                bool isDup = frames.Any(frame =>
                                    Math.Abs(frame.MinPoint.X - minX) < 100 * selectedScale &&
                                    Math.Abs(frame.MinPoint.Y - minY) < 100 * selectedScale &&
                                    Math.Abs(frame.Width - width) < 10 * selectedScale &&
                                    Math.Abs(frame.Height - height) < 10 * selectedScale);
                                
                                if (!isDup)
                                {
                                    frames.Add(new FrameInfo
                                    {
                                        ObjectId = blockRef.ObjectId,
                                        FormatName = f.Key,
                                        MinPoint = new Point3d(minX, minY, 0),
                                        MaxPoint = new Point3d(maxX, maxY, 0),
                                        Width = width,
                                        Height = height,
                                        Scale = selectedScale,
                                        IsLandscape = width > height,
                                        InsertPoint = blockRef.Position,
                                        DetectionMethod = "реконструкция из линий"
                                    });
                                }
                                // The first matching format is taken for this pair.
                                break;
                            }
                        }
                    }
                }
            }
            
            // Горизонтальные линии - ищем пары (если вертикальные не дали результата)
            if (frames.Count == 0)
            {
                // This mirrors the vertical case: the width is the common overlap and the height
                // is the distance between the two lines.
                for (int i = 0; i < horizontalLines.Count; i++)
                {
                    for (int j = i + 1; j < horizontalLines.Count; j++)
                    {
                        double refMinX = Math.Max(horizontalLines[i].minX, horizontalLines[j].minX);
                        double refMaxX = Math.Min(horizontalLines[i].maxX, horizontalLines[j].maxX);
                        double overlapWidth = refMaxX - refMinX;
                        
                        if (overlapWidth < tolerance)
                            continue;
                        
                        bool sameMinX = Math.Abs(horizontalLines[i].minX - horizontalLines[j].minX) < minLineTolerance;
                        bool sameMaxX = Math.Abs(horizontalLines[i].maxX - horizontalLines[j].maxX) < minLineTolerance;
                        
                        if (sameMinX && sameMaxX)
                        {
                            double yBottom = Math.Min(horizontalLines[i].y, horizontalLines[j].y);
                            double yTop = Math.Max(horizontalLines[i].y, horizontalLines[j].y);
                            double width = overlapWidth;
                            double height = Math.Abs(yTop - yBottom);
                            
                            foreach (var f in FormatConstants.StandardFormats)
                            {
                                double expW = f.Value.X * selectedScale;
                                double expH = f.Value.Y * selectedScale;
                                double t = expW * 0.05;
                                
                                if ((Math.Abs(width - expW) < t && Math.Abs(height - expH) < t) ||
                                    (Math.Abs(width - expH) < t && Math.Abs(height - expW) < t))
                                {
                                    double minX = refMinX;
                                    double maxX = refMaxX;
                                    double minY = Math.Min(horizontalLines[i].y, horizontalLines[j].y);
                                    double maxY = Math.Max(horizontalLines[i].y, horizontalLines[j].y);
                                    
                                    bool isDup = frames.Any(frame =>
                                        Math.Abs(frame.MinPoint.X - minX) < 100 * selectedScale &&
                                        Math.Abs(frame.MinPoint.Y - minY) < 100 * selectedScale &&
                                        Math.Abs(frame.Width - width) < 10 * selectedScale &&
                                        Math.Abs(frame.Height - height) < 10 * selectedScale);
                                    
                                    if (!isDup)
                                    {
                                        frames.Add(new FrameInfo
                                        {
                                            ObjectId = blockRef.ObjectId,
                                            FormatName = f.Key,
                                            MinPoint = new Point3d(minX, minY, 0),
                                            MaxPoint = new Point3d(maxX, maxY, 0),
                                            Width = width,
                                            Height = height,
                                            Scale = selectedScale,
                                            IsLandscape = width > height,
                                            InsertPoint = blockRef.Position,
                                            DetectionMethod = "реконструкция из линий"
                                        });
                                    }
                                    break;
                                }
                            }
                        }
                    }
                }
            }
            
            return frames;
        }

        /// <summary>
        /// Проверка, находится ли центр extent внутри области
        /// </summary>
        private bool IsExtentsInRegion(Extents3d extents, Extents3d region)
        {
            // Проверяем только центр блока, а не все углы
            // Потому что блок может выступать за границы области, но основная часть должна быть внутри
            double centerX = (extents.MinPoint.X + extents.MaxPoint.X) / 2;
            // The test uses the centre only and includes the boundaries; Z is ignored. Extents
            // from (0,0) to (42000,29700) have their centre at (21000,14850), which lies inside a
            // region from (20000,10000) to (60000,40000) even though the left edge is outside it.
            double centerY = (extents.MinPoint.Y + extents.MaxPoint.Y) / 2;
            
            return centerX >= region.MinPoint.X && 
                   centerX <= region.MaxPoint.X &&
                   centerY >= region.MinPoint.Y && 
                   centerY <= region.MaxPoint.Y;
        }

        /// <summary>
        /// Запрос области поиска у пользователя - возвращает Extents3d в мировых координатах
        /// </summary>
        public Extents3d? PromptForSearchRegion(Editor ed)
        {
            // Asks for two corners and returns a flat rectangle at Z 0. It returns null when
            // either prompt does not end with OK or when anything throws.
            try
            {
                ed.WriteMessage("\nВыберите первый угол области поиска:");

                var ptOpt = new PromptPointOptions("\nУкажите первый угол области поиска: ")
                {
                    AllowNone = false
                };

                // With AllowNone false, pressing Enter without picking does not return OK, so it
                // goes to the cancel branch.
                var ptResult = ed.GetPoint(ptOpt);
                if (ptResult.Status != PromptStatus.OK)
                {
                    ed.WriteMessage("\nВыбор области отменен.");
                    return null;
                }

                Point3d firstPoint = ptResult.Value;

                var cornerOpt = new PromptCornerOptions("\nУкажите противоположный угол области поиска: ", firstPoint)
                {
                    AllowNone = false,
                    UseDashedLine = true
                };

                // GetCorner draws a dashed rectangle from the first point while the second point
                // is picked.
                var cornerResult = ed.GetCorner(cornerOpt);
                if (cornerResult.Status != PromptStatus.OK)
                {
                    ed.WriteMessage("\nВыбор области отменен.");
                    return null;
                }

                Point3d secondPoint = cornerResult.Value;
                
                // Преобразуем координаты из текущей UCS в МИРОВЫЕ координаты
                var ucs = ed.CurrentUserCoordinateSystem;
                // Picked points come back in current UCS coordinates. Transforming them by the UCS
                // matrix gives world coordinates, which is the system that entity extents use.
                // Under a rotated UCS, only the two picked corners are transformed, so the box
                // built from them can differ from the rectangle shown on screen.
                Point3d worldPoint1 = firstPoint.TransformBy(ucs);
                Point3d worldPoint2 = secondPoint.TransformBy(ucs);

                // Нормализуем координаты
                double minX = Math.Min(worldPoint1.X, worldPoint2.X);
                // Sorting each axis makes corners picked in any order give min below max.
                double maxX = Math.Max(worldPoint1.X, worldPoint2.X);
                double minY = Math.Min(worldPoint1.Y, worldPoint2.Y);
                double maxY = Math.Max(worldPoint1.Y, worldPoint2.Y);

                // Создаем Extents3d в мировых координатах
                var extents = new Extents3d(
                    new Point3d(minX, minY, 0),
                    new Point3d(maxX, maxY, 0)
                );

                ed.WriteMessage($"\nОбласть выбрана: {maxX - minX:F0} x {maxY - minY:F0} единиц");

                return extents;
            }
            catch (Exception ex)
            {
                ed.WriteMessage($"\nОшибка выбора области: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Преобразование координат из PAPER SPACE в МОДЕЛЬ через активный вьюпорт
        /// </summary>
        private Point3d PaperSpaceToModelSpace(Editor ed, Database db, Point3d psPoint)
        {
            // Maps a point given in paper coordinates into model coordinates through a viewport of
            // the current space. It offsets the point from the viewport centre, undoes the twist,
            // divides by CustomScale and adds ViewCenter. The input point comes back unchanged
            // when no viewport is found or when anything throws.
            try
            {
                using (var tr = db.TransactionManager.StartTransaction())
                {
                    // Получаем активное пространство
                    BlockTableRecord space = tr.GetObject(db.CurrentSpaceId, OpenMode.ForRead) as BlockTableRecord;
                    
                    // Ищем активный вьюпорт в текущем листе
                    Viewport activeViewport = null;
                    foreach (ObjectId viewportId in space)
                    {
                        var vp = tr.GetObject(viewportId, OpenMode.ForRead) as Viewport;
                        // A viewport is taken as the active one when its Number equals the handle
                        // value of the editor's current viewport object.
                        if (vp != null && vp.Number == ed.CurrentViewportObjectId.Handle.Value)
                        {
                            activeViewport = vp;
                            break;
                        }
                    }
                    
                    if (activeViewport == null)
                    {
                        // Если активный вьюпорт не найден, пробуем любой вьюпорт с номером > 1
                        foreach (ObjectId viewportId in space)
                        {
                            var vp = tr.GetObject(viewportId, OpenMode.ForRead) as Viewport;
                            // The fallback takes the first viewport, in the space's enumeration
                            // order, whose Number is above 1.
                            if (vp != null && vp.Number > 1)
                            {
                                activeViewport = vp;
                                break;
                            }
                        }
                    }
                    
                    tr.Commit();
                    
                    if (activeViewport == null)
                    {
                        // Если не найден вьюпорт, возвращаем исходную точку
                        return psPoint;
                    }
                    
                    // Получаем параметры преобразования
                    Point3d viewCenter = activeViewport.CenterPoint;
                    Point2d viewTarget = activeViewport.ViewCenter;
                    double scale = activeViewport.CustomScale;
                    double rotation = activeViewport.TwistAngle;
                    
                    // Преобразуем координаты
                    // Paper Space координаты относительно центра вьюпорта
                    double dx = psPoint.X - viewCenter.X;
                    // The offset is measured from the viewport's centre point on the sheet.
                    double dy = psPoint.Y - viewCenter.Y;
                    
                    // Применяем поворот обратный (выровняем до мирового направления)
                    double cos = Math.Cos(-rotation);
                    double sin = Math.Sin(-rotation);
                    // This is a 2D rotation by minus the twist angle. With a twist of 90° and an
                    // offset of (10,0), cos is 0 and sin is -1, which gives rx 0 and ry -10.
                    double rx = dx * cos - dy * sin;
                    double ry = dx * sin + dy * cos;
                    
                    // Применяем масштаб обратный и смещение
                    double modelX = viewTarget.X + (rx / scale);
                    // Dividing by CustomScale converts paper length to model length. At 0.01, an
                    // offset of -10 becomes -1000 model units from ViewCenter.
                    double modelY = viewTarget.Y + (ry / scale);
                    
                    return new Point3d(modelX, modelY, 0);
                }
            }
            catch
            {
                // В случае ошибки возвращаем исходную точку
                return psPoint;
            }
        }
    }
}
