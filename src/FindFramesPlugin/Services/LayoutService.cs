/*
 * Creates one paper-space layout per detected frame and gives it a name, plot settings and a
 * single locked viewport that shows the frame's model-space area at the frame's scale.
 * GenerateLayoutName builds the base name. CreateLayoutForFrame makes that name unique, creates
 * the layout and makes it current, then calls BuildPlotSettings and copies the result into the
 * layout inside a write transaction. BuildPlotSettings picks the plotter and paper through the
 * shared PlotterService, records a PaperApplyResult with Commands, and sets rotation, scale and
 * style sheet, reporting each choice to the editor. CreateLayoutForFrame owns and disposes the
 * PlotSettings that BuildPlotSettings returns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using FindFramesPlugin.Constants;
using FindFramesPlugin.Models;

namespace FindFramesPlugin.Services
{
    public class LayoutService
    {
        private readonly PlotterService _plotterService;
        
        public LayoutService(PlotterService plotterService)
        {
            _plotterService = plotterService;
        }
        
        /// <summary>
        /// Uses the first non-empty value among SheetName and SheetCode, and falls back to
        /// FormatName. The index is padded to at least two digits, so 3 gives "03" and 123 stays
        /// "123".
        /// </summary>
        public string GenerateLayoutName(FrameInfo frame, int index)
        {
            if (!string.IsNullOrEmpty(frame.SheetName))
            {
                // Each character from the set <>:"/\|?* becomes an underscore. For example, "Plan:
                // 1/2" becomes "Plan_ 1_2", which gives "03_Plan_ 1_2" for index 3.
                string cleanName = Regex.Replace(frame.SheetName, @"[<>:""/\\|?*]", "_");
                // Truncation happens after the replacement and applies only to SheetName. The
                // index prefix is added on top, so for indexes below 100 the name can reach 33
                // characters.
                if (cleanName.Length > 30)
                    cleanName = cleanName.Substring(0, 30);
                return $"{index:D2}_{cleanName}";
            }
            else if (!string.IsNullOrEmpty(frame.SheetCode))
            {
                // SheetCode gets the same character replacement but has no length limit.
                return $"{index:D2}_{Regex.Replace(frame.SheetCode, @"[<>:""/\\|?*]", "_")}";
            }
            else
            {
                // With neither name set, the result is a fixed prefix, the padded index and
                // FormatName as it stands, with no character replacement.
                return $"Лист_{index:D2}_{frame.FormatName}";
            }
        }
        
        /// <summary>
        /// Returns true once the layout's plot settings and viewport are committed, and false if
        /// that stage throws. The layout is created and made current before that stage, so it
        /// remains even when false is returned.
        /// </summary>
        public bool CreateLayoutForFrame(Database db, FrameInfo frame, string layoutName, PlotConfiguration config, Editor ed)
        {
            string finalLayoutName = layoutName;
            using (var trans = db.TransactionManager.StartTransaction())
            {
                var layoutDict = trans.GetObject(db.LayoutDictionaryId, OpenMode.ForRead) as DBDictionary;
                int counter = 1;
                // Suffixes are added to the original name rather than stacked. If "03_Plan" and
                // "03_Plan_1" both exist, the loop tries "03_Plan_1" and then settles on
                // "03_Plan_2".
                while (layoutDict.Contains(finalLayoutName))
                {
                    finalLayoutName = $"{layoutName}_{counter}";
                    counter++;
                }
                trans.Commit();
            }

            var lm = LayoutManager.Current;
            var newLayoutId = lm.CreateLayout(finalLayoutName);
            
            // LAYOUTREGENCTL is set to 0 around the switch to the new layout and then restored,
            // but only if the first read succeeded. Each call swallows its own errors, so a system
            // variable failure never stops layout creation.
            object oldSysvar = null;
            try { oldSysvar = Application.GetSystemVariable("LAYOUTREGENCTL"); } catch { }
            try { Application.SetSystemVariable("LAYOUTREGENCTL", 0); } catch { }
            try { Application.UpdateScreen(); } catch { }
            
            lm.CurrentLayout = finalLayoutName;
            
            try { if (oldSysvar != null) Application.SetSystemVariable("LAYOUTREGENCTL", oldSysvar); } catch { }
            
            // The plotter list is read on every call, so the plotter check in BuildPlotSettings
            // sees the devices present at that moment.
            var availablePlotters = _plotterService.GetAvailablePlotters();
            PlotSettings plotSet = BuildPlotSettings(frame, finalLayoutName, config, availablePlotters, ed);
            
            try
            {
                using (var trans = db.TransactionManager.StartTransaction())
                {
                    var layout = trans.GetObject(newLayoutId, OpenMode.ForWrite) as Layout;
                    
                    // Settings are copied only when a PlotSettings object exists. The three
                    // display flags sit in their own try, so a failure there does not abort the
                    // viewport setup.
                    if (plotSet != null)
                    {
                        layout.CopyFrom(plotSet);
                        try
                        {
                            layout.PlotPlotStyles = config.UseStyleSheet;
                            layout.ShowPlotStyles = true;
                            layout.DrawViewportsFirst = true;
                        }
                        catch { }
                    }
                    
                    var btr = trans.GetObject(layout.BlockTableRecordId, OpenMode.ForWrite) as BlockTableRecord;

                    // A scale of zero or less is treated as 1:1. Frame sizes are in model units,
                    // so an 8410 x 5940 frame at scale 10 gives an 841 x 594 mm viewport.
                    double scale = frame.Scale > 0 ? frame.Scale : 1.0;
                    double viewportWidth = frame.Width / scale;
                    double viewportHeight = frame.Height / scale;

                    ed.WriteMessage($"\n  Размер viewport: {viewportWidth:F0} x {viewportHeight:F0} мм");

                    Point3d frameCenter = new Point3d(
                        (frame.MinPoint.X + frame.MaxPoint.X) / 2.0,
                        (frame.MinPoint.Y + frame.MaxPoint.Y) / 2.0,
                        0);

                    Viewport existingViewport = null;
                    var viewportIdsToDelete = new List<ObjectId>();

                    // Skips the viewport numbered 1, which is the layout's own paper-space
                    // viewport. The first other viewport is kept and reopened for write, and every
                    // later one is collected. Erasure waits until the loop has finished walking
                    // the block, and the layout ends with one model viewport.
                    foreach (ObjectId id in btr)
                    {
                        var vp = trans.GetObject(id, OpenMode.ForRead) as Viewport;
                        if (vp != null && vp.Number != 1)
                        {
                            if (existingViewport == null)
                            {
                                existingViewport = trans.GetObject(id, OpenMode.ForWrite) as Viewport;
                            }
                            else
                            {
                                viewportIdsToDelete.Add(id);
                            }
                        }
                    }

                    foreach (ObjectId deleteId in viewportIdsToDelete)
                    {
                        var vpToDelete = trans.GetObject(deleteId, OpenMode.ForWrite) as Viewport;
                        vpToDelete.Erase();
                    }

                    // The reused viewport and a new one get the same settings: a plan view with no
                    // twist or perspective, its lower-left corner at the paper origin, and a model
                    // view centred on the frame.
                    if (existingViewport != null)
                    {
                        existingViewport.ViewDirection = new Vector3d(0, 0, 1);
                        existingViewport.TwistAngle = 0;
                        existingViewport.ViewTarget = new Point3d(0, 0, 0);
                        existingViewport.PerspectiveOn = false;

                        existingViewport.CenterPoint = new Point3d(viewportWidth / 2, viewportHeight / 2, 0);
                        existingViewport.Width = viewportWidth;
                        existingViewport.Height = viewportHeight;
                        // ViewHeight is in model units, and CustomScale is paper units per model
                        // unit. For the 5940-high frame at scale 10, 594 mm of paper at 0.1 shows
                        // exactly 5940 model units, so the frame fills the viewport.
                        existingViewport.ViewCenter = new Point2d(frameCenter.X, frameCenter.Y);
                        existingViewport.ViewHeight = frame.Height;
                        existingViewport.CustomScale = 1.0 / scale;

                        existingViewport.Locked = true;
                    }
                    else
                    {
                        var vp = new Viewport();

                        vp.ViewDirection = new Vector3d(0, 0, 1);
                        vp.TwistAngle = 0;
                        vp.ViewTarget = new Point3d(0, 0, 0);
                        vp.PerspectiveOn = false;

                        vp.CenterPoint = new Point3d(viewportWidth / 2, viewportHeight / 2, 0);
                        vp.Width = viewportWidth;
                        vp.Height = viewportHeight;
                        vp.ViewCenter = new Point2d(frameCenter.X, frameCenter.Y);
                        vp.ViewHeight = frame.Height;
                        vp.CustomScale = 1.0 / scale;

                        vp.Locked = true;
                        btr.AppendEntity(vp);
                        trans.AddNewlyCreatedDBObject(vp, true);
                    }

                    trans.Commit();
                }
                return true;
            }
            catch (System.Exception ex)
            {
                // The transaction is disposed without Commit, so its viewport changes are rolled
                // back and the error is reported. The unique name and the current-layout switch
                // made earlier are not undone.
                ed.WriteMessage($"\nОшибка настройки листа: {ex.Message}");
                return false;
            }
            finally
            {
                // Disposes the PlotSettings on every path, including after its values were copied
                // into the layout.
                plotSet?.Dispose();
            }
        }
        
        /// <summary>
        /// Builds a paper-space PlotSettings; the false argument means it is not for model space.
        /// Most steps swallow their own errors, so one rejected setting does not stop the rest. The
        /// outer catch only logs, so a partly configured object is returned and the result is never
        /// null.
        /// </summary>
        private PlotSettings BuildPlotSettings(FrameInfo frame, string layoutName, PlotConfiguration config, 
            List<string> cachedPlotters, Editor ed)
        {
            var plotSet = new PlotSettings(false);
            var psv = PlotSettingsValidator.Current;
            
            try
            {
                string plotterToUse = config.PlotterName;
                // The configured plotter is kept only if it appears in the list, compared
                // case-insensitively. Otherwise FindBestPdfPlotter chooses a replacement, which
                // can be "None".
                if (!cachedPlotters.Any(p => string.Equals(p, plotterToUse, StringComparison.OrdinalIgnoreCase)))
                {
                    plotterToUse = _plotterService.FindBestPdfPlotter(cachedPlotters);
                    ed.WriteMessage($"\n  Принтер '{config.PlotterName}' не найден, использую '{plotterToUse}'");
                }
                
                // The plotter must be set and the lists refreshed before the plotter's media names
                // can be queried.
                psv.SetPlotConfigurationName(plotSet, plotterToUse, null);
                psv.RefreshLists(plotSet);

                // Ищем бумагу под формат рамки.
                string actualMediaName = _plotterService.GetBestMediaName(
                    plotSet, frame.FormatName, psv);

                // Эталонный размер бумаги из именованного формата, иначе — по размерам рамки.
                double paperWidth, paperHeight;
                // A format that is a StandardFormats key uses its fixed size. Any other format,
                // such as a custom WxH frame, uses the frame extents divided by the frame scale.
                if (FormatConstants.StandardFormats.TryGetValue(frame.FormatName, out Point2d stdFmt))
                {
                    paperWidth = stdFmt.X;
                    paperHeight = stdFmt.Y;
                }
                else
                {
                    paperWidth = frame.Width / frame.Scale;
                    paperHeight = frame.Height / frame.Scale;
                }
                ed.WriteMessage($"\n  Размеры рамки: {paperWidth:F0}x{paperHeight:F0} мм, " +
                    $"{(frame.IsLandscape ? "альбомная" : "книжная")}");
                
                try { psv.SetPlotPaperUnits(plotSet, PlotPaperUnit.Millimeters); } catch { }

                string appliedMediaName = null;
                string sourceDescription = null;
                // Media are tried in order: GetBestMediaName, then a name containing both sizes,
                // then FindClosestMediaSize. If all three fail, no media name is set and
                // appliedMediaName stays null.
                if (!string.IsNullOrEmpty(actualMediaName))
                {
                    psv.SetCanonicalMediaName(plotSet, actualMediaName);
                    appliedMediaName = actualMediaName;
                    sourceDescription = "GetBestMediaName";
                }
                else
                {
                    try
                    {
                        var availableMedia = psv.GetCanonicalMediaNameList(plotSet)
                            .Cast<string>().ToList();

                        // Ищем бумагу, в названии которой есть оба размера рамки, в любом порядке.
                        double widthInches = paperWidth * 0.0393701;
                        double heightInches = paperHeight * 0.0393701;

                        // A plain substring test on the lower-cased name, with millimetres at 0 or
                        // 2 decimals or inches at 1 or 2 decimals. For example, 420 x 297 mm
                        // becomes 16.54 x 11.69 in, tried as "16.5"/"11.7" and "16.54"/"11.69".
                        // The first media in list order that matches wins.
                        string sameSizeMedia = availableMedia.FirstOrDefault(m =>
                        {
                            string lower = m.ToLower();
                            bool hasMm = (lower.Contains($"{paperWidth:F0}") && lower.Contains($"{paperHeight:F0}")) ||
                                         (lower.Contains($"{paperWidth:F2}") && lower.Contains($"{paperHeight:F2}")) ||
                                         (lower.Contains($"{paperHeight:F0}") && lower.Contains($"{paperWidth:F0}")) ||
                                         (lower.Contains($"{paperHeight:F2}") && lower.Contains($"{paperWidth:F2}"));
                            bool hasInch = (lower.Contains($"{widthInches:F1}") && lower.Contains($"{heightInches:F1}")) ||
                                           (lower.Contains($"{widthInches:F2}") && lower.Contains($"{heightInches:F2}")) ||
                                           (lower.Contains($"{heightInches:F1}") && lower.Contains($"{widthInches:F1}")) ||
                                           (lower.Contains($"{heightInches:F2}") && lower.Contains($"{widthInches:F2}"));
                            return hasMm || hasInch;
                        });

                        if (!string.IsNullOrEmpty(sameSizeMedia))
                        {
                            psv.SetCanonicalMediaName(plotSet, sameSizeMedia);
                            appliedMediaName = sameSizeMedia;
                            sourceDescription = "fallback: имя содержит размер";
                        }
                        else if (!string.IsNullOrEmpty(sameSizeMedia = _plotterService.FindClosestMediaSize(availableMedia, paperWidth, paperHeight)))
                        {
                            psv.SetCanonicalMediaName(plotSet, sameSizeMedia);
                            appliedMediaName = sameSizeMedia;
                            sourceDescription = "fallback: ближайший по имени-размеру";
                        }
                    }
                    catch (System.Exception ex)
                    {
                        // Errors while listing or setting media are only reported; the method then
                        // continues with no media set.
                        ed.WriteMessage($"\n  Ошибка установки размера: {ex.Message}");
                    }
                }

                // Регистрируем результат и сверяем фактический размер бумаги с рамкой.
                var result = new PaperApplyResult
                {
                    LayoutName = layoutName,
                    FormatName = frame.FormatName,
                    FrameWidth = paperWidth,
                    FrameHeight = paperHeight,
                    AppliedMediaName = appliedMediaName
                };
                // The size check ignores orientation, since each applied side only has to be
                // within 0.5 mm of either frame side. A 297 x 420 paper applied for a 420 x 297
                // frame therefore counts as exact.
                if (!string.IsNullOrEmpty(appliedMediaName))
                {
                    string cmp = "";
                    // If reading the paper size fails, the comparison text stays empty and
                    // IsExactMatch keeps its initial value.
                    try
                    {
                        var actual = plotSet.PlotPaperSize;
                        result.AppliedPaperWidth = actual.X;
                        result.AppliedPaperHeight = actual.Y;
                        double diffW = Math.Min(Math.Abs(actual.X - paperWidth),
                                                Math.Abs(actual.X - paperHeight));
                        double diffH = Math.Min(Math.Abs(actual.Y - paperHeight),
                                                Math.Abs(actual.Y - paperWidth));
                        result.IsExactMatch = diffW < 0.5 && diffH < 0.5;
                        cmp = $" → API: {actual.X:F1}x{actual.Y:F1} мм" +
                            (result.IsExactMatch ? " ✓" : " ⚠ не совпадает с рамкой");
                    }
                    catch { }
                    ed.WriteMessage($"\n  Формат бумаги: {appliedMediaName}");
                    ed.WriteMessage($"\n    источник: {sourceDescription}{cmp}");
                }
                else
                {
                    result.IsExactMatch = false;
                    ed.WriteMessage($"\n  ⚠ Бумага размером {paperWidth:F0}×{paperHeight:F0} мм не найдена в pc3");
                    ed.WriteMessage($"\n     — будет использован формат по умолчанию принтера.");
                    ed.WriteMessage($"\n     Создайте пользовательскую бумагу в Plotter Configuration Editor.");
                }
                // The result is registered whether or not a media name was applied.
                Commands.RegisterPaperApplyResult(result);

                // Поворот: сравниваем ориентацию рамки с нативной ориентацией выбранной бумаги.
                // Совпадают → 0°, иначе → 90°.
                try
                {
                    var nativePaper = plotSet.PlotPaperSize;
                    // Rotation depends on the applied paper's own orientation. A portrait 210 x
                    // 297 sheet with a landscape frame gives 90°, and a landscape sheet with a
                    // landscape frame gives 0°. Square paper counts as portrait.
                    bool paperLandscape = nativePaper.X > nativePaper.Y;
                    bool rotate = frame.IsLandscape != paperLandscape;
                    var rot = rotate ? PlotRotation.Degrees090 : PlotRotation.Degrees000;
                    psv.SetPlotRotation(plotSet, rot);
                    ed.WriteMessage($"\n    ориентация: рамка {(frame.IsLandscape ? "альб." : "порт.")}, " +
                        $"бумага нативно {(paperLandscape ? "альб." : "порт.")} → поворот " +
                        $"{(rotate ? "90°" : "0°")}");
                }
                catch { }

                // Тип области печати — Layout.
                try
                {
                    psv.SetPlotType(plotSet, PlotType.Layout);
                }
                catch { }
                
                // Вписать в лист или печатать 1:1
                try
                {
                    if (config.ScaleToFit)
                    {
                        psv.SetUseStandardScale(plotSet, true);
                        psv.SetStdScaleType(plotSet, StdScaleType.ScaleToFit);
                    }
                    else
                    {
                        psv.SetUseStandardScale(plotSet, false);
                        psv.SetCustomPrintScale(plotSet, new CustomScale(1, 1));
                    }
                }
                catch { }

                if (config.CenterPlot)
                {
                    try
                    {
                        if (plotSet.PlotType != PlotType.Layout)
                            psv.SetPlotCentered(plotSet, true);
                    }
                    catch { }
                }

                // The style sheet is applied only when it is enabled and named. If the name is
                // rejected, the same name with .ctb and .stb swapped is tried once, so "mono.stb"
                // becomes "mono.ctb". Other extensions get no second try.
                if (config.UseStyleSheet && !string.IsNullOrEmpty(config.StyleSheet))
                {
                    string styleSheetToUse = config.StyleSheet;
                    
                    // Пробуем заданную таблицу стилей, затем с другим расширением
                    bool success = false;
                    
                    try
                    {
                        psv.SetCurrentStyleSheet(plotSet, styleSheetToUse);
                        success = true;
                    }
                    catch { }
                    
                    if (!success)
                    {
                        // Пробуем альтернативное расширение
                        string altSheet = null;
                        if (styleSheetToUse.EndsWith(".stb", StringComparison.OrdinalIgnoreCase))
                            altSheet = styleSheetToUse.Substring(0, styleSheetToUse.Length - 4) + ".ctb";
                        else if (styleSheetToUse.EndsWith(".ctb", StringComparison.OrdinalIgnoreCase))
                            altSheet = styleSheetToUse.Substring(0, styleSheetToUse.Length - 4) + ".stb";
                        
                        if (!string.IsNullOrEmpty(altSheet))
                        {
                            try
                            {
                                psv.SetCurrentStyleSheet(plotSet, altSheet);
                            }
                            catch { }
                        }
                    }
                }
                
                try
                {
                    psv.SetPlotPaperUnits(plotSet, PlotPaperUnit.Millimeters);
                }
                catch { }
                
                // Начало печати — (0, 0).
                try
                {
                    psv.SetPlotOrigin(plotSet, new Point2d(0, 0));
                }
                catch { }

                try
                {
                    // PlotPlotStyles follows UseStyleSheet here, and CreateLayoutForFrame sets it
                    // on the layout again after CopyFrom.
                    plotSet.PlotPlotStyles = config.UseStyleSheet;
                }
                catch { }
            }
            catch (System.Exception ex)
            {
                // The error is only logged; the caller still receives the object and disposes it.
                ed.WriteMessage($"\n  Ошибка настройки PlotSettings: {ex.Message}");
            }
            
            return plotSet;
        }

    }
}
