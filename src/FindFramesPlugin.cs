/*
 * Registers the plugin's AutoCAD commands and keeps the shared state they use. That state is one
 * set of service objects, one plot configuration, one progress dialog and a cancellation flag.
 * Ribbon setup runs in Initialize and again on each document activation, where the per-drawing
 * search scale is also reloaded. Creating layouts for found frames is split across three commands:
 * FINDANDCREATELAYOUTS sorts the frames and processes the first, then queues FFSTEP, which handles
 * one frame per run and requeues itself. FFFINALIZE runs last, fills the tabular title-block
 * stamps and reports the outcome. The static batch fields carry the frame list, current index and
 * counters from one queued command to the next.
 */
namespace FindFramesPlugin
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Windows.Forms;
    using System.Windows.Interop;
    using Autodesk.AutoCAD.ApplicationServices;
    using Autodesk.AutoCAD.DatabaseServices;
    using Autodesk.AutoCAD.EditorInput;
    using Autodesk.AutoCAD.Geometry;
    using Autodesk.AutoCAD.Runtime;
    using FindFramesPlugin.Constants;
    using FindFramesPlugin.Models;
    using FindFramesPlugin.RibbonUI;
    using FindFramesPlugin.Services;
    using FindListPlugin.Licensing;
    // Exception использует System
    using Exception = System.Exception;
    using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;
    using ComponentManager = Autodesk.Windows.ComponentManager;

    /// <summary>
    /// Implements IExtensionApplication so AutoCAD calls Initialize on load and Terminate on
    /// unload; the command methods are instance methods, but all state they touch is static.
    /// </summary>
    public class Commands : IExtensionApplication
    {
        // Services
        public static readonly PlotterService PlotterService = new PlotterService();
        /// <summary>
        /// Static field initializers run in textual order, so this service and PlotterService must
        /// stay declared before the services that take them as constructor arguments, otherwise
        /// those services would receive null.
        /// </summary>
        public static readonly DataExtractionService DataExtractionService = new DataExtractionService();
        /// <summary>
        /// The frame detector is built around the same DataExtractionService instance that
        /// ProcessOneBatchFrame uses directly for reading table data.
        /// </summary>
        public static readonly FrameDetectionService FrameDetectionService = new FrameDetectionService(DataExtractionService);
        /// <summary>
        /// The layout service shares the single PlotterService instance with the ribbon manager
        /// created in Initialize.
        /// </summary>
        public static readonly LayoutService LayoutService = new LayoutService(PlotterService);
        public static readonly FontService FontService = new FontService();
        public static readonly StampTableService StampTableService = new StampTableService();
        public static readonly SheetNumberingService SheetNumberingService = new SheetNumberingService();
        
        // Лицензия
        public static readonly LicenseManager LicenseManager = new LicenseManager(
            "FindListPlugin", 
            "YOUR_PLUGIN_ID", 
            "https://license.example");
        
        // Конфигурация
        public static PlotConfiguration CurrentConfig = new PlotConfiguration();
        
        // Прогресс-бар
        public static FindListPlugin.UI.ProgressDialog CurrentProgressDialog = null;
        
        // Флаг отмены операции
        private static bool _cancellationRequested = false;

        // Состояние пакетной обработки рамок
        private static List<FrameInfo> _batchFrames = null;
        /// <summary>
        /// Position of the next frame to process in _batchFrames; ProcessOneBatchFrame advances it
        /// after each frame, and FfStep advances it after a failed frame so the same frame is not
        /// retried.
        /// </summary>
        private static int _batchIndex = 0;
        /// <summary>
        /// Counts only frames whose layout creation reported success; FfFinalize reads it to decide
        /// whether stamps are filled and to report the total.
        /// </summary>
        private static int _batchCreatedCount = 0;
        /// <summary>
        /// Collects paper-settings results added through RegisterPaperApplyResult during a batch;
        /// cleared when a batch starts and again after FfFinalize copies it, so each summary covers
        /// one run.
        /// </summary>
        private static List<PaperApplyResult> _batchPaperResults = new List<PaperApplyResult>();
        
        // Ribbon UI
        private static RibbonManager _ribbonManager;
        
        // Версия плагина
        private const string VERSION = "v1.1.0";
        private const string PLUGIN_ID = "YOUR_PLUGIN_ID";
        private const string API_BASE_URL = "https://license.example";

        /// <summary>
        /// Read between batch steps and after long calls; the flag is set only through
        /// RequestCancellation and stays set until ResetCancellation is called at the start of the
        /// next command that uses the progress dialog.
        /// </summary>
        public static bool IsCancellationRequested
        {
            get { return _cancellationRequested; }
        }

        /// <summary>
        /// Must be called before a new progress dialog is shown, otherwise a cancel left over from
        /// an earlier run would stop the new one at its first check.
        /// </summary>
        public static void ResetCancellation()
        {
            _cancellationRequested = false;
        }

        /// <summary>
        /// Wired to the progress dialog's FormClosing handler, so closing a cancelled dialog turns
        /// into a stop request that the batch commands see on their next check.
        /// </summary>
        public static void RequestCancellation()
        {
            _cancellationRequested = true;
        }
        
        /// <summary>
        /// Any failure while rebuilding the ribbon is caught and appended to the plugin's log file
        /// rather than thrown to the caller, so callers never need their own handling.
        /// </summary>
        public static void RefreshRibbon()
        {
            try
            {
                _ribbonManager?.RefreshRibbon();
            }
            catch (Exception ex)
            {
                // Log lines go under the user's roaming application-data folder; CreateDirectory
                // is harmless when the folder already exists, and each entry carries only a time
                // of day.
                var logPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "zalviTra", "Logs", "FindListPlugin.log");
                Directory.CreateDirectory(Path.GetDirectoryName(logPath));
                File.AppendAllText(logPath, $"{DateTime.Now:HH:mm:ss} - ERROR in RefreshRibbon: {ex.Message}\n");
            }
        }
        
        /// <summary>
        /// Runs once when AutoCAD loads the assembly. It creates the ribbon manager around the
        /// shared services and configuration, hooks document activation, and builds the tab at once
        /// when the ribbon control already exists. Every step is logged, and any exception is
        /// written to the log instead of escaping into AutoCAD's loader.
        /// </summary>
        public void Initialize()
        {
            // Также логируем в файл для отладки
            var logPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "zalviTra", "Logs", "FindListPlugin.log");
            Directory.CreateDirectory(Path.GetDirectoryName(logPath));
            
            try
            {
                // The leading newline separates each load session in the shared log file from the
                // previous one.
                File.AppendAllText(logPath, $"\n{DateTime.Now:HH:mm:ss} - Initialize() called\n");
                
                // Инициализация менеджера ленты
                _ribbonManager = new RibbonManager(PlotterService, FontService, CurrentConfig, LicenseManager);
                File.AppendAllText(logPath, $"{DateTime.Now:HH:mm:ss} - RibbonManager created\n");
                
                // Ribbon и лицензию создаём при DocumentActivated, когда AutoCAD полностью загружен и UI готов
                Application.DocumentManager.DocumentActivated -= OnDocumentActivated;
                // The handler is detached just before being attached, so a repeated Initialize
                // leaves exactly one subscription instead of firing the handler twice per
                // activation.
                Application.DocumentManager.DocumentActivated += OnDocumentActivated;
                
                // Пытаемся создать Ribbon сразу, если UI уже готов (иногда DocumentActivated не срабатывает при NETLOAD)
                if (ComponentManager.Ribbon != null)
                {
                    // When the ribbon exists at load time the tab is built here;
                    // OnDocumentActivated later checks for the tab id and does not rebuild it if
                    // this succeeded.
                    File.AppendAllText(logPath, $"{DateTime.Now:HH:mm:ss} - Ribbon UI ready, creating tab immediately\n");
                    try
                    {
                        // A failure here is logged and not rethrown, leaving OnDocumentActivated
                        // to try again on the next activation.
                        _ribbonManager.CreateRibbonTab();
                        File.AppendAllText(logPath, $"{DateTime.Now:HH:mm:ss} - Ribbon created immediately!\n");
                    }
                    catch (Exception ribbonEx)
                    {
                        File.AppendAllText(logPath, $"{DateTime.Now:HH:mm:ss} - ERROR creating Ribbon: {ribbonEx.Message}\n");
                    }
                }
                else
                {
                    // With no ribbon yet, tab creation is left entirely to the activation handler.
                    File.AppendAllText(logPath, $"{DateTime.Now:HH:mm:ss} - Ribbon UI not ready, will create on DocumentActivated\n");
                }
            }
            catch (Exception ex)
            {
                File.AppendAllText(logPath, $"{DateTime.Now:HH:mm:ss} - ERROR in Initialize: {ex.Message}\n{ex.StackTrace}\n");
            }
        }
        
        /// <summary>
        /// Fires on each document switch. It creates the ribbon tab when it is missing, then
        /// refreshes the plotter, style and font lists and loads the search scale stored for the
        /// newly active drawing, so the ribbon always reflects the current document.
        /// </summary>
        private void OnDocumentActivated(object sender, DocumentCollectionEventArgs e)
        {
            var logPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "zalviTra", "Logs", "FindListPlugin.log");
            Directory.CreateDirectory(Path.GetDirectoryName(logPath));
            
            try
            {
                File.AppendAllText(logPath, $"{DateTime.Now:HH:mm:ss} - OnDocumentActivated called\n");
                
                // Guards against activations arriving after Terminate has cleared the manager.
                if (_ribbonManager == null)
                {
                    File.AppendAllText(logPath, $"{DateTime.Now:HH:mm:ss} - RibbonManager is null, skipping\n");
                    return;
                }
                
                // Проверяем, готов ли Ribbon UI
                var ribbon = ComponentManager.Ribbon;
                // An activation can arrive before the ribbon control exists; the handler simply
                // returns and waits for a later activation.
                if (ribbon == null)
                {
                    File.AppendAllText(logPath, $"{DateTime.Now:HH:mm:ss} - Ribbon control not ready yet\n");
                    return;
                }
                
                // Проверяем, есть ли уже вкладка
                bool tabExists = ribbon.Tabs.Any(t => t.Id == "FRAMES_TAB_ID");
                
                // The tab is found by its fixed id, so a tab removed by the user or never created
                // is rebuilt on the next activation, while an existing one is left untouched.
                if (!tabExists)
                {
                    File.AppendAllText(logPath, $"{DateTime.Now:HH:mm:ss} - Tab not found in Ribbon, creating...\n");
                    
                    // Создаём Ribbon напрямую, без Task.Run
                    try
                    {
                        // RefreshRibbon is what builds the missing tab; the loaded message below
                        // is written only after it returns without throwing.
                        _ribbonManager.RefreshRibbon();
                        File.AppendAllText(logPath, $"{DateTime.Now:HH:mm:ss} - Ribbon created successfully!\n");
                        
                        // Сообщение в консоль AutoCAD
                        if (e.Document != null)
                        {
                            e.Document.Editor.WriteMessage("\n=== FindListPlugin v1.1.0 загружен ===\n");
                        }
                    }
                    catch (Exception ribbonEx)
                    {
                        File.AppendAllText(logPath, $"{DateTime.Now:HH:mm:ss} - ERROR creating Ribbon: {ribbonEx.Message}\n{ribbonEx.StackTrace}\n");
                    }
                }
                else
                {
                    File.AppendAllText(logPath, $"{DateTime.Now:HH:mm:ss} - Ribbon tab present\n");
                }
                
                // Обновляем принтеры, стили печати и шрифты при активации документа
                try { _ribbonManager?.InitializePlotterComboBoxes(); } catch { }
                // Each refresh sits in its own empty catch so a failure in the plotter list does
                // not stop the font list or the scale reload, and none of them is logged.
                try { _ribbonManager?.UpdateFontComboBox(); } catch { }

                // Загружаем индивидуальный масштаб для текущего чертежа
                try { LoadScaleForDocument(e.Document); } catch { }
            }
            catch (Exception ex)
            {
                File.AppendAllText(logPath, $"{DateTime.Now:HH:mm:ss} - ERROR in OnDocumentActivated: {ex.Message}\n");
            }
        }

        /// <summary>
        /// Loads per-drawing scale when a document is activated.
        /// </summary>
        private static void LoadScaleForDocument(Document doc)
        {
            // A null document leaves the current scale unchanged. For an unsaved drawing the
            // filename is empty, no stored value is looked up, and the scale falls back to zero.
            if (doc == null) return;
            string filePath = doc.Database?.Filename;
            double? perDocScale = !string.IsNullOrEmpty(filePath)
                ? DrawingScaleStorage.Load(filePath)
                : (double?)null;

            // Zero means no scale chosen, so the next FINDFRAMES or FINDANDCREATELAYOUTS in this
            // drawing opens the scale dialog through EnsureScaleSelected instead of reusing
            // another drawing's scale.
            double scaleToUse = perDocScale ?? 0;
            CurrentConfig.SelectedScale = scaleToUse;
            _ribbonManager?.UpdateScaleCombo(scaleToUse);
        }
        
        /// <summary>
        /// Detaches the activation handler and lets the manager remove its ribbon content; any
        /// error is swallowed because AutoCAD is unloading.
        /// </summary>
        public void Terminate()
        {
            try
            {
                Application.DocumentManager.DocumentActivated -= OnDocumentActivated;
                _ribbonManager?.Cleanup();
                _ribbonManager = null;
            }
            catch { }
        }
        
        /// <summary>
        /// Очищает ленту (вызывается при выгрузке плагина)
        /// </summary>
        public static void CleanupRibbonUI()
        {
            // Same cleanup as Terminate but without detaching the activation handler; with the
            // manager set to null that handler returns early until Initialize runs again.
            try
            {
                _ribbonManager?.Cleanup();
                _ribbonManager = null;
            }
            catch { }
        }
        
        /// <summary>
        /// Регистрирует результат применения настроек бумаги для отображения в итоговом диалоге
        /// </summary>
        public static void RegisterPaperApplyResult(PaperApplyResult result)
        {
            // Null results are ignored so callers can pass the outcome of an optional step
            // directly.
            if (result != null)
            {
                _batchPaperResults.Add(result);
            }
        }
        
        // ==================== КОМАНДЫ ====================

        [CommandMethod("FINDFRAMES")]
        public void FindFrames()
        {
            // Lists the frames found at the current search scale in the command line without
            // creating anything, which makes it a quick way to check a scale before running the
            // layout command.
            var doc = Application.DocumentManager.MdiActiveDocument;
            var ed = doc.Editor;

            try
            {
                // Stops when no scale is set and the user cancels, picks manual mode or the
                // measurement fails.
                if (!EnsureScaleSelected(ed, doc.Database?.Filename)) return;

                ed.WriteMessage($"\nМасштаб поиска: 1:{CurrentConfig.SelectedScale}");

                Extents3d? searchRegion = null;
                // Only the "SelectedArea" mode asks for a window; any other mode leaves the region
                // null for the detector.
                if (CurrentConfig.SearchAreaMode == "SelectedArea")
                {
                    searchRegion = FrameDetectionService.PromptForSearchRegion(ed);
                    if (!searchRegion.HasValue)
                    {
                        ed.WriteMessage("\nПоиск отменен.");
                        return;
                    }
                }

                // The detector receives the scale as the drawing's 1:N factor, so a wrong scale
                // typically yields no frames, which is why the empty-result message suggests
                // changing it.
                var frames = FrameDetectionService.FindAllFrames(doc.Database, ed, CurrentConfig.SelectedScale, searchRegion);

                // An empty result ends the command before the summary header is printed.
                if (frames.Count == 0)
                {
                    ed.WriteMessage("\nРамки не найдены, попробуйте изменить масштаб.");
                    return;
                }

                ed.WriteMessage($"\n\n=== Найдено рамок: {frames.Count} ===\n");
                foreach (var frame in frames)
                {
                    ed.WriteMessage($"\n  [{frame.FormatName}] {frame.BlockName}");
                    ed.WriteMessage($"\n    Размер: {frame.Width:F0} x {frame.Height:F0}");
                    ed.WriteMessage($"\n    Ориентация: {(frame.IsLandscape ? "Альбомная" : "Книжная")}");
                    if (!string.IsNullOrEmpty(frame.SheetCode))
                        ed.WriteMessage($"\n    Шифр: {frame.SheetCode}");
                }
            }
            catch (Exception ex)
            {
                ed.WriteMessage($"\nОшибка: {ex.Message}");
            }
        }

        /// <summary>
        /// Запрашивает у пользователя способ выравнивания масштаба чертежа.
        /// </summary>
        private static bool EnsureScaleSelected(Editor ed, string dwgFilePath)
        {
            // Масштаб уже установлен
            if (CurrentConfig.SelectedScale > 0) return true;

            // Единое диалоговое окно: выбор масштаба + кнопка "Определить по рамке"
            using var dlg = new FindListPlugin.UI.ScaleDetectionDialog();
            // Parenting the WinForms dialog to AutoCAD's main window handle keeps it modal over
            // AutoCAD rather than as a free-floating window.
            var owner = new WindowWrapper(Application.MainWindow.Handle);
            var result = dlg.ShowDialog(owner);

            // Closing or cancelling the dialog aborts the calling command.
            if (result != DialogResult.OK) return false;

            // Пользователь выбрал "вручную" - требуем выбрать масштаб в панели Ribbon
            if (dlg.SelectedMode == FindListPlugin.UI.ScaleDetectionMode.Manual)
            {
                ed.WriteMessage("\nВыберите масштаб в панели 'Масштаб поиска' и запустите команду снова.");
                return false;
            }

            // Режим "по рамке": измеряем размер листа двумя кликами
            double measured = MeasureScaleFromPoints(ed);
            // MeasureScaleFromPoints returns zero for every cancel or rejection, so any
            // non-positive value means the command should stop.
            if (measured <= 0) return false;

            // The measured scale is applied to the session, stored per drawing file and pushed to
            // the ribbon combo, so later commands in this drawing skip the dialog and
            // LoadScaleForDocument restores it on reactivation.
            CurrentConfig.SelectedScale = measured;
            DrawingScaleStorage.Save(dwgFilePath, measured);
            _ribbonManager?.UpdateScaleCombo(measured);
            ed.WriteMessage($"\nМасштаб установлен: 1:{measured:0.##}");
            return true;
        }

        /// <summary>
        /// Adapter to wrap AutoCAD Window handle as IWin32Window for WinForms dialog requirements.
        /// </summary>
        private class WindowWrapper : System.Windows.Forms.IWin32Window
        {
            /// <summary>
            /// Holds the native handle unchanged; the wrapper exists only because ShowDialog needs
            /// an IWin32Window owner.
            /// </summary>
            private readonly IntPtr _handle;

            public WindowWrapper(IntPtr handle)
            {
                _handle = handle;
            }

            public IntPtr Handle => _handle;
        }

        /// <summary>
        /// Prompts user to click two points on one side of the sheet and computes the scale
        /// by matching the measured dimension to the nearest standard GOST format.
        /// Standard scales (1:1, 1:2, 1:5, 1:10…) are preferred over non-standard ones.
        /// Checks both width and height, allowing ±15% tolerance to account for frame
        /// margins and inner border offset.
        /// </summary>
        private static double MeasureScaleFromPoints(Editor ed)
        {
            // Returns the detected 1:N factor, or zero after a cancel, a too-short pick, a
            // diagonal pick, no format within tolerance or a No answer. Only the longer of the two
            // picked offsets is matched against each format's width and height at each candidate
            // scale.
            ed.WriteMessage("\nУкажите две точки на ОДНОЙ стороне листа (горизонтальной или вертикальной):");

            var firstPOpts = new PromptPointOptions("\nПервая точка: ");
            firstPOpts.AllowNone = false;
            var p1Res = ed.GetPoint(firstPOpts);
            if (p1Res.Status != PromptStatus.OK) { ed.WriteMessage("\nОтменено."); return 0; }

            ed.WriteMessage("\nУкажите вторую точку на той же стороне:");
            // Using a corner prompt anchored at the first point shows a rubber-band rectangle, so
            // the user sees how far off horizontal or vertical the pick is.
            var secondPOpts = new PromptCornerOptions("\nВторая точка: ", p1Res.Value);
            secondPOpts.AllowNone = false;
            var p2Res = ed.GetCorner(secondPOpts);
            if (p2Res.Status != PromptStatus.OK) { ed.WriteMessage("\nОтменено."); return 0; }

            // Вычисляем длину измеренной стороны
            double measuredW = Math.Abs(p2Res.Value.X - p1Res.Value.X);
            double measuredH = Math.Abs(p2Res.Value.Y - p1Res.Value.Y);
            // Whichever axis the picked side lies along becomes measuredLong; the other offset
            // should be near zero for a clean pick.
            double measuredLong = Math.Max(measuredW, measuredH);
            double measuredShort = Math.Min(measuredW, measuredH);

            // Rejects picks shorter than one drawing unit, which also keeps the ratio below from
            // dividing by zero.
            if (measuredLong < 1.0)
            {
                ed.WriteMessage("\nРазмер слишком мал. Попробуйте ещё раз.");
                return 0;
            }

            // Проверяем, что вторая точка на СТОРОНЕ листа (не на диагонали).
            // Если кратчайшая сторона прямоугольника отрезка > 5% от длинной — диагональ.
            if (measuredShort / measuredLong > 0.05)
            {
                // The pick counts as a side only when the smaller offset is at most 5% of the
                // larger: dx=1000 with dy=40 gives 0.04 and passes, while dy=60 gives 0.06 and is
                // rejected.
                ed.WriteMessage($"\nКлик не по стороне листа (dx={measuredW:F0}, dy={measuredH:F0}). " +
                    "Кликните по двум точкам ОДНОЙ стороны (горизонтальной или вертикальной).");
                return 0;
            }

            // Кандидат-масштабы, предпочитая «круглые» значения (1, 2, 2.5, 4, 5, 10, 25, 50, 100…).
            // Чем проще число, тем выше вероятность совпадения с реальным масштабом чертежа.
            var niceScales = new double[]
            {
                1, 2, 2.5, 4, 5, 10, 15, 20, 25, 40, 50, 75, 100, 200, 400, 500, 800, 1000,
            };

            // Предпочитаемый порядок при равном разрыве
            var scalePriority = new double[]
            {
                100, 50, 25, 200, 10, 20, 40, 5, 75, 1, 500, 1000,
                2, 4, 15, 2.5, 400, 800,
            };

            // Форматы для поиска: A0..A5. Ищем только среди них.
            var searchFormats = new[] { "A0", "A1", "A2", "A3", "A4", "A5" };

            // The best candidate is tracked by relative gap first and list priority second; the
            // int.MaxValue start means the first candidate always wins until a better one appears.
            double bestGap = double.MaxValue;
            int bestPriority = int.MaxValue;
            double bestScale = 0;

            foreach (var fmtName in searchFormats)
            {
                // A format name missing from the constants dictionary is skipped rather than
                // failing the search.
                if (!FormatConstants.StandardFormats.TryGetValue(fmtName, out var fmtSize)) continue;

                // Оба размера листа (горизонталь и вертикаль)
                double fmtW = fmtSize.X, fmtH = fmtSize.Y;

                // Every format from A0 to A5, at every candidate scale and in both orientations,
                // is compared, giving 6 × 18 × 2 = 216 comparisons per pick.
                foreach (double scale in niceScales)
                {
                    // Оба значения отрезка: горизонтальный и вертикальный
                    foreach (double paperDim in new[] { fmtW * scale, fmtH * scale })
                    {
                        // The gap is relative to the expected length: for a format dimension of
                        // 420 at scale 100, paperDim is 42000, and a measured side of 41000 gives
                        // a gap of 1000 / 42000 ≈ 0.024.
                        double gap = Math.Abs(measuredLong - paperDim) / paperDim;

                        // Lower index means more preferred; a scale absent from the priority list
                        // would rank after every listed one.
                        int priority = Array.IndexOf(scalePriority, scale);
                        if (priority < 0) priority = scalePriority.Length;

                        // A candidate replaces the best only when its gap is smaller by more than
                        // one millionth. On an equal gap, the lower priority index wins. So when
                        // two format and scale pairs give the same paper length, the scale listed
                        // earlier in scalePriority, such as 100 before 2, is chosen.
                        if (gap < bestGap - 0.000001 ||
                            (Math.Abs(gap - bestGap) < 0.000001 && priority < bestPriority))
                        {
                            bestGap = gap;
                            bestScale = scale;
                            bestPriority = priority;
                        }
                    }
                }
            }

            // Beyond a 15% relative gap the match is treated as no match; a side of 30000 would be
            // about 29% off a 42000 candidate and be rejected if nothing closer existed.
            if (bestGap > 0.15 || bestScale == 0)
            {
                ed.WriteMessage($"\nНе удалось определить масштаб (сторона {measuredLong:F0}). " +
                    "Выберите масштаб вручную.");
                return 0;
            }

            // Shows the result as 1:N with up to two decimals, so 2.5 prints as 1:2.5; the N:1
            // form is only for factors below one.
            string scaleStr = bestScale >= 1 ? $"1:{bestScale:0.##}" : $"{1.0 / bestScale:0}:1";

            // Confirmation
            var msg = $"Определён масштаб {scaleStr}.\n\nИспользовать масштаб {scaleStr} для поиска рамок?";
            // Answering No discards the detected value, and the zero return stops the calling
            // command without storing a scale.
            var res = MessageBox.Show(msg, "Масштаб определён", MessageBoxButtons.YesNo, MessageBoxIcon.Asterisk);
            if (res == DialogResult.No) return 0;

            return bestScale;
        }

        /// <summary>
        /// Finds frames at the current scale, sorts them by the numbering settings, creates the
        /// first layout and then hands the rest to queued FFSTEP commands. Once all are processed
        /// or cancelled, FFFINALIZE fills stamps and reports.
        /// </summary>
        [CommandMethod("FINDANDCREATELAYOUTS")]
        public void FindAndCreateLayouts()
        {
            var doc = Application.DocumentManager.MdiActiveDocument;
            var db = doc.Database;
            var ed = doc.Editor;

            try
            {
                // Scale selection happens before the progress dialog is shown, so a cancelled
                // scale prompt leaves no dialog open.
                if (!EnsureScaleSelected(ed, db?.Filename)) return;

                // Clears any earlier cancel before a new dialog is attached, so only a cancel from
                // this run can stop it.
                ResetCancellation();
                CurrentProgressDialog = new FindListPlugin.UI.ProgressDialog("Создание листов", 100);
                // The lambda reads the static CurrentProgressDialog at close time, so it checks
                // whichever dialog is current then.
                CurrentProgressDialog.FormClosing += (s, args) =>
                {
                    if (CurrentProgressDialog.IsCancelled)
                        RequestCancellation();
                };
                // Show is non-modal, so the command keeps running while the dialog stays open for
                // progress and cancel.
                CurrentProgressDialog.Show();

                // The document lock is required because layouts are created and the current layout
                // is switched outside a normal command context.
                using (doc.LockDocument())
                {
                    // Caption
                    ed.WriteMessage("\n\n=== Поиск рамок чертежей ===\n");
                    ed.WriteMessage($"Принтер: {CurrentConfig.PlotterName}\n");
                    ed.WriteMessage($"Стиль: {CurrentConfig.StyleSheet}\n");
                    ed.WriteMessage($"Масштаб печати: {(CurrentConfig.ScaleToFit ? "Вписать" : "1:1")}\n");
                    ed.WriteMessage($"Масштаб поиска рамок: 1:{CurrentConfig.SelectedScale}\n");

                    // Выбор области поиска (если режим = выбранная область)
                    Extents3d? searchRegion = null;
                    if (CurrentConfig.SearchAreaMode == "SelectedArea")
                    {
                        // The progress window is minimized during the region prompt so it does not
                        // cover the drawing, then restored afterwards.
                        CurrentProgressDialog.WindowState = FormWindowState.Minimized;
                        CurrentProgressDialog.UpdateStatus("Выберите область поиска...");
                        searchRegion = FrameDetectionService.PromptForSearchRegion(ed);
                        CurrentProgressDialog.WindowState = FormWindowState.Normal;
                        
                        if (!searchRegion.HasValue)
                        {
                            ed.WriteMessage("\nСоздание листов отменено.");
                            CurrentProgressDialog.Complete("Операция отменена");
                            return;
                        }
                    }

                    CurrentProgressDialog.UpdateStatus("Инициализация...");

                    CurrentProgressDialog.UpdateStatus("Поиск рамок...");
                    // Detection gets the region picked above, or null when the area mode is not
                    // "SelectedArea".
                    var frames = FrameDetectionService.FindAllFrames(db, ed, CurrentConfig.SelectedScale, searchRegion);

                    // Checked right after detection so a cancel during a long search ends the
                    // command before any layout is made.
                    if (IsCancellationRequested)
                    {
                        ed.WriteMessage("\n\nОперация отменена пользователем.");
                        CurrentProgressDialog?.Complete("Операция отменена пользователем");
                        return;
                    }

                    if (frames.Count == 0)
                    {
                        ed.WriteMessage("\nРамки не найдены, попробуйте изменить масштаб.");
                        CurrentProgressDialog?.Complete("Рамки не найдены, попробуйте изменить масштаб");
                        return;
                    }

                    ed.WriteMessage($"\nНайдено рамок: {frames.Count}\n");

                    // Обновляем прогресс
                    CurrentProgressDialog?.SetMaximum(frames.Count);
                    // SetMaximum on the previous line switches the progress bar from the
                    // placeholder maximum of 100 to the frame count, matching the 1-based values
                    // ProcessOneBatchFrame reports.
                    CurrentProgressDialog?.UpdateStatus($"Найдено рамок: {frames.Count}. Начинаем создание листов...");

                    // ========== СОРТИРОВКА РАМОК ==========
                    var numbering = CurrentConfig.StampParams;
                    SheetNumberingService.LogNumberingSettings(numbering, ed);
                    // Sorting happens before the batch is stored, so the batch index, layout
                    // numbers and later stamp sheet numbers all follow this order.
                    frames = SheetNumberingService.SortFrames(frames, numbering, CurrentConfig.SelectedScale);
                    SheetNumberingService.LogNumberingOrder(frames, ed);
                    // =====================================

                    // Подготовка пакетной обработки: каждая рамка обрабатывается отдельной командой FFSTEP.
                    _batchFrames = frames;
                    // Resetting the index, success counter and paper results here means a batch
                    // never inherits counts from an earlier run.
                    _batchIndex = 0;
                    _batchCreatedCount = 0;
                    _batchPaperResults.Clear();
                    
                    // Создаём листы (с прогрессом).
                    CurrentProgressDialog?.UpdateStatus($"Создание листов (0/{frames.Count})...");
                    
                    // Обрабатываем первую рамку сразу, остальные через FFSTEP,
                    // чтобы можно было прерывать операцию, не блокируя AutoCAD.
                    if (frames.Count > 0)
                    {
                        // The first frame is processed inside this command; the count check always
                        // passes because an empty list returned earlier.
                        ProcessOneBatchFrame(db, ed);
                    }
                    
                    // Queuing FFSTEP ends this command and lets AutoCAD process the dialog and UI
                    // messages between frames, which is how a cancel click can take effect
                    // mid-batch.
                    if (_batchIndex < _batchFrames.Count && !IsCancellationRequested)
                    {
                        // The arguments activate the document, do not wrap up an inactive one and
                        // suppress command echo, so each step runs quietly after the current
                        // command ends.
                        doc.SendStringToExecute("FFSTEP\n", true, false, false);
                    }
                    else
                    {
                        doc.SendStringToExecute("FFFINALIZE\n", true, false, false);
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors go to both the command line with a stack trace and an alert box, and the
                // progress dialog is closed with the message so it does not stay open.
                ed.WriteMessage($"\nОшибка: {ex.Message}\n{ex.StackTrace}");
                Application.ShowAlertDialog($"Ошибка: {ex.Message}");
                
                if (CurrentProgressDialog != null)
                {
                    CurrentProgressDialog.Complete($"Ошибка: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Обрабатывает одну рамку из пакетной обработки FindAndCreateLayouts.
        /// Читает FrameInfo из _batchFrames[_batchIndex], выполняет CreateLayoutForFrame и инкрементирует _batchIndex.
        /// </summary>
        private static void ProcessOneBatchFrame(Database db, Editor ed)
        {
            // Processes the frame at _batchIndex and then advances the index; it does nothing when
            // no batch is active or every frame is done, so a stray call has no effect.
            if (_batchFrames == null || _batchIndex >= _batchFrames.Count) return;
            
            int i = _batchIndex;
            var frame = _batchFrames[i];
            // Layout numbers are 1-based positions in the sorted batch, so the third frame becomes
            // layout 3.
            int layoutNum = i + 1;

            // The generated name is what DELETEGENERATEDLAYOUTS later matches by pattern.
            string layoutName = LayoutService.GenerateLayoutName(frame, layoutNum);
            
            ed.WriteMessage($"\n\n[{layoutNum}/{_batchFrames.Count}] === Создание листа ===");
            ed.WriteMessage($"\n  Имя листа: '{layoutName}'");
            ed.WriteMessage($"\n  Формат: {frame.FormatName} ({(frame.IsLandscape ? "альбом" : "книжн")})");
            ed.WriteMessage($"\n  Метод обнаружения: {frame.DetectionMethod ?? "не указан"}");
            ed.WriteMessage($"\n  Блок: {frame.BlockName}");

            // Обновляем прогресс
            if (CurrentProgressDialog != null)
            {
                // Progress is reported with the 1-based count, so processing index 0 of 5 shows 1
                // of 5.
                CurrentProgressDialog.UpdateProgress(i + 1, $"Обработка рамки {i + 1} из {_batchFrames.Count}: {layoutName}");
            }

            // Извлекаем данные из таблиц внутри рамки (в отдельной транзакции)
            using (var tx = db.TransactionManager.StartTransaction())
            {
                // Table text inside the frame is read only for the command-line report here;
                // nothing read is passed on to layout creation.
                var tableData = DataExtractionService.ExtractTableData(frame, tx);
                if (tableData.Count > 0)
                {
                    ed.WriteMessage("\n  Данные таблицы в рамке:");
                    foreach (string data in tableData)
                    {
                        ed.WriteMessage($"\n    {data}");
                    }
                }
                // This read transaction is committed and disposed before CreateLayoutForFrame
                // runs, so layout creation does not run inside it.
                tx.Commit();
            }
            
            // Создаём лист (со сменой текущего лейаута — нужно LockDocument, который уже активен)
            if (LayoutService.CreateLayoutForFrame(db, frame, layoutName, CurrentConfig, ed))
            {
                // Only a true result is counted; a false result is reported as an error but still
                // advances to the next frame.
                _batchCreatedCount++;
                ed.WriteMessage($"\n  Результат: OK ✓");
            }
            else
            {
                ed.WriteMessage($"\n  Результат: ОШИБКА ✗");
            }
            
            // Advancing last means an exception thrown earlier leaves the index unchanged; FfStep
            // handles that by advancing it in its catch.
            _batchIndex++;
        }

        /// <summary>
        /// One step of the batch loop. It processes the next frame under a document lock, then
        /// requeues itself while frames remain and no cancel is pending, or queues FFFINALIZE. That
        /// gives one command per frame.
        /// </summary>
        [CommandMethod("FFSTEP")]
        public void FfStep()
        {
            // With no batch or no frames left, control passes straight to FFFINALIZE, which itself
            // returns early when no batch exists.
            if (_batchFrames == null || _batchIndex >= _batchFrames.Count)
            {
                Application.DocumentManager.MdiActiveDocument?
                    .SendStringToExecute("FFFINALIZE\n", true, false, false);
                return;
            }
            var doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            var db = doc.Database;
            var ed = doc.Editor;

            // A pending cancel goes straight to finalization; the frames not yet processed are
            // simply never visited.
            if (IsCancellationRequested)
            {
                ed.WriteMessage($"\n\nОперация отменена пользователем на шаге {_batchIndex + 1}/{_batchFrames.Count}.");
                doc.SendStringToExecute("FFFINALIZE\n", true, false, false);
                return;
            }

            try
            {
                using (doc.LockDocument())
                {
                    // Each step takes its own lock because the previous lock ended with the
                    // previous command.
                    ProcessOneBatchFrame(db, ed);
                }
            }
            catch (Exception ex)
            {
                ed.WriteMessage($"\n  Ошибка создания листа #{_batchIndex + 1}: {ex.Message}");
                // A failed frame is skipped by advancing the index here; without this the requeued
                // FFSTEP would retry the same frame forever.
                _batchIndex++;
            }

            // Same decision as at the end of FindAndCreateLayouts, so the loop ends the same way
            // whether the last frame ran there or here.
            if (_batchIndex < _batchFrames.Count && !IsCancellationRequested)
            {
                doc.SendStringToExecute("FFSTEP\n", true, false, false);
            }
            else
            {
                doc.SendStringToExecute("FFFINALIZE\n", true, false, false);
            }
        }

        /// <summary>
        /// Ends a batch: it takes a snapshot of the batch state and clears it. Unless cancelled,
        /// and when at least one layout was made and stamp editing is enabled, it fills the stamps
        /// in two transactions. Then it reports the totals and shows any paper mismatches. It
        /// returns at once when no batch is active.
        /// </summary>
        [CommandMethod("FFFINALIZE")]
        public void FfFinalize()
        {
            // Returning when no batch exists makes repeated or stray FFFINALIZE calls harmless.
            if (_batchFrames == null) return;

            var doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            var db = doc.Database;
            var ed = doc.Editor;

            // The frames, count and stamp parameters are captured in locals before the static
            // fields are cleared below.
            var batchFrames = _batchFrames;
            int totalCreated = _batchCreatedCount;
            var stampParams = CurrentConfig.StampParams;

            // Batch state is cleared before the stamp work, so an exception while filling stamps
            // cannot leave a half-finished batch for the next FFSTEP.
            _batchFrames = null;
            _batchIndex = 0;
            _batchCreatedCount = 0;

            try
            {
                using (doc.LockDocument())
                {
                    // Автозаполнение штампов GOST (только если создали листы и включено в настройках)
                    if (!IsCancellationRequested && totalCreated > 0 && CurrentConfig.EditStamp)
                    {
                        // Maps each stamp table id to the index of the frame it belongs to; later
                        // steps use the index both for that frame's scale and position and for the
                        // numbering order.
                        var frameIndexByTable = new Dictionary<ObjectId, int>();
                        int stampCreatedCount = 0;

                        try
                        {
                            // --- Транзакция 1: поиск и создание таблиц ---
                            using (var tx = db.TransactionManager.StartTransaction())
                            {
                                var bt = (BlockTable)tx.GetObject(db.BlockTableId, OpenMode.ForRead);
                                var modelSpace = (BlockTableRecord)tx.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForRead);

                                // ========== ПОИСК СОЗДАННЫХ ТАБЛИЦ ==========
                                var createdStampIds = new List<ObjectId>();

                                // Walks every model-space entity opened for read; only Table
                                // entities are inspected further.
                                foreach (ObjectId id in modelSpace)
                                {
                                    var entity = tx.GetObject(id, OpenMode.ForRead) as Entity;

                                    if (entity is Table table)
                                    {
                                        try
                                        {
                                            int rows = table.Rows.Count;
                                            int cols = table.Columns.Count;

                                            // A table is taken as a stamp candidate by shape
                                            // alone: 10 to 12 rows and 8 to 12 columns. Any other
                                            // table, and any table whose row or column count
                                            // throws, is ignored.
                                            if (rows >= 10 && rows <= 12 && cols >= 8 && cols <= 12)
                                            {
                                                createdStampIds.Add(id);
                                            }
                                        }
                                        catch
                                        {
                                        }
                                    }
                                }

                                // Collapses the candidate list to unique ids before matching to
                                // frames.
                                var uniqueStampIds = new HashSet<ObjectId>(createdStampIds);

                                foreach (var stampId in uniqueStampIds)
                                {
                                    try
                                    {
                                        var tbl = tx.GetObject(stampId, OpenMode.ForRead) as Table;
                                        // The table's insertion point is the only thing tested
                                        // against the frames.
                                        var stampPos = tbl.Position;

                                        // Frames are tried in batch order and the first match
                                        // wins, so when search boxes of neighbouring frames
                                        // overlap, the earlier frame claims the table.
                                        for (int i = 0; i < batchFrames.Count; i++)
                                        {
                                            var frame = batchFrames[i];
                                            double stampWidth = 185 * frame.Scale;
                                            double stampHeight = 55 * frame.Scale;
                                            double margin = 100 * frame.Scale;
                                            // The search box surrounds the frame's bottom-right
                                            // corner. At scale 100 the stamp is 18500 by 5500 with
                                            // a 10000 margin, so for a frame with MaxPoint.X 84100
                                            // and MinPoint.Y 0, X must fall in 55600 to 94100 and
                                            // Y in -10000 to 15500.
                                            Point3d innerMin = new Point3d(frame.MaxPoint.X - stampWidth - margin, frame.MinPoint.Y - margin, 0);
                                            Point3d innerMax = new Point3d(frame.MaxPoint.X + margin, frame.MinPoint.Y + stampHeight + margin, 0);

                                            if (stampPos.X >= innerMin.X && stampPos.X <= innerMax.X &&
                                                stampPos.Y >= innerMin.Y && stampPos.Y <= innerMax.Y)
                                            {
                                                // A table matching no frame never enters the
                                                // dictionary and is not edited later.
                                                frameIndexByTable[stampId] = i;
                                                break;
                                            }
                                        }
                                    }
                                    catch
                                    {
                                    }
                                }

                                // ========== РЕЖИМ ДОБАВЛЕНИЯ ИЛИ РЕДАКТИРОВАНИЯ ==========
                                if (stampParams.Mode == StampMode.Add)
                                {
                                    // РЕЖИМ "ДОБАВИТЬ НОВЫЕ ШТАМПЫ" - создаем новые таблицы для всех рамок
                                    ed.WriteMessage($"\n\n  === РЕЖИМ: ДОБАВЛЕНИЕ НОВЫХ ШТАМПОВ ===");
                                    ed.WriteMessage($"\n  Создание таблиц для всех {batchFrames.Count} рамок...");
                                    // Add mode discards the geometric matches and maps only the
                                    // newly created tables, so existing tables are not edited in
                                    // this mode.
                                    frameIndexByTable.Clear(); // Очищаем, будем заполнять заново

                                    for (int i = 0; i < batchFrames.Count; i++)
                                    {
                                        var frame = batchFrames[i];
                                        ed.WriteMessage($"\n  Создание штампа для рамки #{i + 1}: {frame.FormatName}, Scale={frame.Scale}");
                                        
                                        // One new table is created per frame, using the frame's
                                        // scale and the stamp font and parameters, inside the same
                                        // transaction as the search.
                                        var newTableId = StampTableService.CreateGostStampTable(db, tx, frame, stampParams.SelectedFont, stampParams, ed);
                                        
                                        // A null id means creation failed for that frame; that
                                        // frame then gets no stamp and is left out of the
                                        // numbering.
                                        if (newTableId != ObjectId.Null)
                                        {
                                            frameIndexByTable[newTableId] = i;
                                            stampCreatedCount++;
                                        }
                                    }
                                    
                                    ed.WriteMessage($"\n  Создано таблиц: {stampCreatedCount}");
                                }
                                else
                                {
                                    // РЕЖИМ "РЕДАКТИРОВАТЬ СУЩЕСТВУЮЩИЕ" - обновляем таблицы
                                    ed.WriteMessage($"\n\n  === РЕЖИМ: РЕДАКТИРОВАНИЕ СУЩЕСТВУЮЩИХ ШТАМПОВ ===");
                                    // Edit mode keeps only the tables matched geometrically above;
                                    // with none found, the fill step below has nothing to process.
                                    ed.WriteMessage($"\n  Найдено таблиц для редактирования: {frameIndexByTable.Count}");
                                    
                                    // Если не нашли таблицы - показываем сообщение
                                    if (frameIndexByTable.Count == 0)
                                    {
                                        ed.WriteMessage($"\n  ВНИМАНИЕ: Табличные штампы не найдены!");
                                        ed.WriteMessage($"\n  Используйте режим 'Добавить табличные штампы' для создания новых.");
                                    }
                                }

                                // ========== КОММИТ ТРАНЗАКЦИИ СОЗДАНИЯ ТАБЛИЦ ==========
                                ed.WriteMessage($"\n\n=== КОММИТ ТРАНЗАКЦИИ СОЗДАНИЯ ТАБЛИЦ ===");
                                // Committing before filling makes the new tables real database
                                // objects, so the second transaction can open them for write by
                                // id.
                                tx.Commit();
                            }

                            // ========== НОВАЯ ТРАНЗАКЦИЯ ДЛЯ ЗАПОЛНЕНИЯ ДАННЫХ ==========
                            ed.WriteMessage($"\n\n=== НОВАЯ ТРАНЗАКЦИЯ ДЛЯ ЗАПОЛНЕНИЯ ДАННЫХ ===");
                            // The fill transaction covers every table; a failure inside one table
                            // is caught per table, so the others are still filled and the commit
                            // still happens.
                            using (var tx = db.TransactionManager.StartTransaction())
                            {
                                // ========== ЗАПОЛНЕНИЕ ШТАМПОВ ==========
                                // Упрощенный FIFO: сортируем таблицы по frameIndex только для логического порядка нумерации
                                // НЕ сопоставляем геометрически - просто последовательно применяем шаблон
                                var sortedFrameIndexByTable = frameIndexByTable.OrderBy(kvp => kvp.Value).ToList();
                                
                                // Sheet totals count tables, not frames. With tables matched to
                                // frames 0, 2 and 5, they become sheets 1, 2 and 3 of 3.
                                int totalStamps = sortedFrameIndexByTable.Count;

                                ed.WriteMessage($"\n\n=== ШАГ 3: ЗАПОЛНЕНИЕ ШТАМПОВ ===");
                                ed.WriteMessage($"\n  Таблиц для обработки: {sortedFrameIndexByTable.Count}");
                                ed.WriteMessage($"\n  Режим: {stampParams.Mode}");

                                // Tables are handled in ascending frame index, which follows the
                                // sorted batch order set up by SheetNumberingService.
                                for (int tableIdx = 0; tableIdx < sortedFrameIndexByTable.Count; tableIdx++)
                                {
                                    var tableId = sortedFrameIndexByTable[tableIdx].Key;
                                    int frameIndex = sortedFrameIndexByTable[tableIdx].Value; // Индекс формата из назначения при создании
                                    // The sheet number is the table's position in the sorted list,
                                    // not its frame index, so frames without a stamp leave no gaps
                                    // in numbering.
                                    int stampNumber = tableIdx + 1; // Номер листа (1-N по порядку таблиц)

                                    try
                                    {
                                        // Opened for write because all cell, row and position
                                        // changes below need it.
                                        var table = tx.GetObject(tableId, OpenMode.ForWrite) as Table;

                                        // ========== ДИАГНОСТИКА: ЛОГИРОВАНИЕ НАСТРОЕК СУЩЕСТВУЮЩЕЙ ТАБЛИЦЫ ==========
                                        if (tableIdx == 0) // Логируем только для первой таблицы
                                        {
                                            ed.WriteMessage($"\n\n=== НАСТРОЙКИ СУЩЕСТВУЮЩЕЙ ТАБЛИЦЫ (ДО ИЗМЕНЕНИЙ) ===");
                                            ed.WriteMessage($"\n  TableStyleName: {table.TableStyleName}");
                                            ed.WriteMessage($"\n  NumRows: {table.Rows.Count}, NumColumns: {table.Columns.Count}");
                                            ed.WriteMessage($"\n  FlowDirection: {table.FlowDirection}");
                                            ed.WriteMessage($"\n  BreakEnabled: {table.BreakEnabled}");

                                            // Логируем ВЫСОТЫ СТРОК
                                            ed.WriteMessage($"\n\n  === ВЫСОТЫ СТРОК ===");
                                            for (int rowIdx = 0; rowIdx < table.Rows.Count; rowIdx++)
                                            {
                                                ed.WriteMessage($"\n    Строка {rowIdx}: {table.Rows[rowIdx].Height:F4}");
                                            }

                                            // Логируем СТРОКУ 4 (заголовки) - ВСЕ ЯЧЕЙКИ
                                            ed.WriteMessage($"\n\n  === СТРОКА 4 (заголовки) - ВСЕ ЯЧЕЙКИ ===");
                                            for (int colIdx = 0; colIdx < table.Columns.Count; colIdx++)
                                            {
                                                try
                                                {
                                                    var cell = table.Cells[4, colIdx];
                                                    ed.WriteMessage($"\n    [4,{colIdx}] text=\"{cell.TextString}\" height={cell.TextHeight?.ToString() ?? "null"} layout={cell.ContentLayout}");
                                                }
                                                catch { }
                                            }

                                            // Логируем ЯЧЕЙКУ [4,5] (заголовок "Дата") подробно
                                            ed.WriteMessage($"\n\n  === ЯЧЕЙКА [4,5] (заголовок \"Дата\") - ДЕТАЛЬНО ===");
                                            try
                                            {
                                                var cell45 = table.Cells[4, 5];
                                                ed.WriteMessage($"\n    TextString: \"{cell45.TextString}\"");
                                                ed.WriteMessage($"\n    TextHeight: {cell45.TextHeight?.ToString() ?? "null"}");
                                                ed.WriteMessage($"\n    Alignment: {cell45.Alignment}");
                                                ed.WriteMessage($"\n    ContentLayout: {cell45.ContentLayout}");
                                                ed.WriteMessage($"\n    DataType: {cell45.DataType}");
                                                try { ed.WriteMessage($"\n    BlockTableRecordId: {cell45.BlockTableRecordId}"); } catch { }
                                                try { ed.WriteMessage($"\n    State: {cell45.State}"); } catch { }
                                                var borders = cell45.Borders;
                                                ed.WriteMessage($"\n    Margins: T={borders.Top.Margin?.ToString() ?? "null"}, B={borders.Bottom.Margin?.ToString() ?? "null"}, L={borders.Left.Margin?.ToString() ?? "null"}, R={borders.Right.Margin?.ToString() ?? "null"}");
                                            }
                                            catch (Exception ex)
                                            {
                                                ed.WriteMessage($"\n    Ошибка: {ex.Message}");
                                            }

                                            ed.WriteMessage($"\n=== КОНЕЦ ЛОГИРОВАНИЯ НАСТРОЕК ===\n");
                                        }
                                        // =======================================================

                                        // Пересчитываем блок таблицы перед изменениями
                                        try
                                        {
                                            // Recomputing the table block before editing is
                                            // attempted, and a platform that rejects it only
                                            // produces a message, not an abort.
                                            table.RecomputeTableBlock(false);
                                            ed.WriteMessage("\n  RecomputeTableBlock(false) применён к существующей таблице");
                                        }
                                        catch (Exception recomputeEx)
                                        {
                                            ed.WriteMessage($"\n  RecomputeTableBlock не поддерживается: {recomputeEx.Message}");
                                        }

                                        // ========== ПОДГОТОВКА ТАБЛИЦЫ ПЕРЕД ЗАПОЛНЕНИЕМ ДАННЫХ ==========
                                        ed.WriteMessage("\n  Подготовка таблицы...");

                                        int reducedCount = 0;
                                        // The frame the table was mapped to supplies the scale
                                        // used for every size below and the bottom edge used for
                                        // positioning.
                                        var frameInfo = batchFrames[frameIndex];

                                        // Шаг 1: Одинаковые margins для ВСЕХ ячеек (0.8), чтобы
                                        // все строки сохранили одинаковую высоту
                                        double stampRowMargins = 0.8 * frameInfo.Scale;

                                        // Visits every cell; an exception in one cell is swallowed
                                        // so a single odd cell does not stop preparation of the
                                        // rest.
                                        for (int r = 0; r < table.Rows.Count; r++)
                                        {
                                            for (int c = 0; c < table.Columns.Count; c++)
                                            {
                                                try
                                                {
                                                    // Уменьшаем слишком крупный текст во всех ячейках, кроме (8,6)
                                                    if (!(r == 8 && c == 6))
                                                    {
                                                        // Text taller than 1.3 times the scale is cut to 1.2
                                                        // times the scale; at scale 100, a height of 150
                                                        // becomes 120, while 125 is left alone. Cells
                                                        // without an explicit height and cell (8,6) are
                                                        // skipped.
                                                        double? oldHeight = table.Cells[r, c].TextHeight;
                                                        if (oldHeight.HasValue)
                                                        {
                                                            double newHeight = 1.2 * frameInfo.Scale;
                                                            if (oldHeight.Value > 1.3 * frameInfo.Scale)
                                                            {
                                                                table.Cells[r, c].TextHeight = newHeight;
                                                                reducedCount++;
                                                                ed.WriteMessage($"\n    Ячейка [{r},{c}]: текст {oldHeight.Value:F0} → {newHeight:F0}");
                                                            }
                                                        }
                                                    }

                                                    // Устанавливаем ContentLayout = Flow для ВСЕХ ячеек
                                                    try
                                                    {
                                                        // Flow layout is applied separately so a cell that
                                                        // rejects it still gets its margins.
                                                        table.Cells[r, c].ContentLayout = CellContentLayout.Flow;
                                                    }
                                                    catch { }

                                                    // All four margins get the same 0.8 × scale, which
                                                    // is 80 at scale 100.
                                                    var borders = table.Cells[r, c].Borders;
                                                    borders.Top.Margin = stampRowMargins;
                                                    borders.Bottom.Margin = stampRowMargins;
                                                    borders.Left.Margin = stampRowMargins;
                                                    borders.Right.Margin = stampRowMargins;
                                                }
                                                catch { }
                                            }
                                        }

                                        // Шаг 2: устанавливаем ВСЕ строки на 5.0 после margins
                                        double fixedRowHeight = 5.0 * frameInfo.Scale;
                                        // Row heights are set only after margins and text sizes,
                                        // so these fixed values are the last row-height change
                                        // before the data is written.
                                        for (int r = 0; r < table.Rows.Count; r++)
                                        {
                                            table.Rows[r].Height = fixedRowHeight;
                                        }

                                        // Устанавливаем общую высоту таблицы 55.0
                                        double fixedTableHeight = 55.0 * frameInfo.Scale;
                                        // The total height of 55 × scale equals 11 rows of 5 ×
                                        // scale, matching an 11-row stamp; tables with 10 or 12
                                        // rows get a total that differs from their row sum.
                                        table.Height = fixedTableHeight;

                                        // Вычисляем позицию таблицы: X сохраняется,
                                        // Y - 5mm margin от НИЗА рамки + высота таблицы
                                        double margin = 5.0 * frameInfo.Scale;

                                        // X is kept and Y is set to the frame's bottom plus 5 ×
                                        // scale plus the table height. At scale 100 with
                                        // MinPoint.Y 0 that is 500 + 5500 = 6000.
                                        double correctedY = frameInfo.MinPoint.Y + margin + fixedTableHeight;
                                        table.Position = new Point3d(table.Position.X, correctedY, 0);
                                        ed.WriteMessage($"\n  Подготовка завершена: margins={stampRowMargins:F2}, уменьшено ячеек={reducedCount}, ContentLayout=Flow установлен, все строки зафиксированы на {fixedRowHeight:F2}");
                                        // =========================================================

                                        // ========== ПРИНУДИТЕЛЬНО СЖАТИЕ ТЕКСТА ДО ЗАПОЛНЕНИЯ ДАННЫХ ==========
                                        // Устанавливаем высоту текста ДО заполнения данных,
                                        // чтобы предотвратить перенос текста "Разраб." на несколько строк
                                        double headerTextHeight = stampParams.SignatureHeadersTextHeight * frameInfo.Scale;

                                        // Устанавливаем высоту текста для ВСЕХ 6 ячеек строки 4 (заголовки)
                                        table.Cells[4, 0].TextHeight = headerTextHeight;
                                        // Columns 0 to 5 of row 4 get the configured header height
                                        // times the frame scale before any data is written.
                                        table.Cells[4, 1].TextHeight = headerTextHeight;
                                        table.Cells[4, 2].TextHeight = headerTextHeight;
                                        table.Cells[4, 3].TextHeight = headerTextHeight;
                                        table.Cells[4, 4].TextHeight = headerTextHeight;
                                        table.Cells[4, 5].TextHeight = headerTextHeight;

                                        ed.WriteMessage($"\n  Установлена высота текста заголовков строки 4: {headerTextHeight:F2} ({stampParams.SignatureHeadersTextHeight}мм * {frameInfo.Scale})");

                                        // ========== ДИАГНОСТИКА: ЛОГИРОВАНИЕ ПАРАМЕТРОВ И ПЕРЕД ЗАПИСЬЮ ==========
                                        if (tableIdx == 0) // Логируем только для первой таблицы
                                        {
                                            ed.WriteMessage($"\n\n=== ДИАГНОСТИКА STAMPPARAMS ===");
                                            ed.WriteMessage($"\n  Mode: {stampParams.Mode}");
                                            ed.WriteMessage($"\n  ProjectCode: '{stampParams.ProjectCode}' (empty: {string.IsNullOrEmpty(stampParams.ProjectCode)})");
                                            ed.WriteMessage($"\n  Organization: '{stampParams.Organization}' (empty: {string.IsNullOrEmpty(stampParams.Organization)})");
                                            ed.WriteMessage($"\n  Object: '{stampParams.Object}' (empty: {string.IsNullOrEmpty(stampParams.Object)})");
                                            ed.WriteMessage($"\n  Kit: '{stampParams.Kit}' (empty: {string.IsNullOrEmpty(stampParams.Kit)})");
                                            ed.WriteMessage($"\n  Stage: '{stampParams.Stage}' (empty: {string.IsNullOrEmpty(stampParams.Stage)})");
                                            ed.WriteMessage($"\n  Date: '{stampParams.Date}' (empty: {string.IsNullOrEmpty(stampParams.Date)})");
                                            ed.WriteMessage($"\n  EnableNumbering: {stampParams.EnableNumbering}");
                                            ed.WriteMessage($"\n  Signatures.Count: {stampParams.Signatures.Count}");
                                            int nonEmptyCount = stampParams.Signatures.Count(s => !s.IsEmpty);
                                            ed.WriteMessage($"\n  Непустых подписей: {nonEmptyCount}");
                                        }
                                        // =======================================================================

                                        // ========== ЗАПОЛНЕНИЕ ДАННЫХ ШТАМПА ==========
                                        ed.WriteMessage($"\n\n  === НАЧАЛО ЗАПОЛНЕНИЯ ДАННЫХ ШТАМПА #{stampNumber} ===");

                                        // ========== ПРЯМАЯ ЗАПИСЬ В ЯЧЕЙКИ ШТАМПА ==========
                                        if (!string.IsNullOrEmpty(stampParams.ProjectCode))
                                        {
                                            ed.WriteMessage($"\n  Заполняем Шифр: '{stampParams.ProjectCode}'");
                                            // The project code uses a formatting-preserving writer
                                            // for cell (0,6), unlike the other fields, which all
                                            // use TrySetTableCell.
                                            StampTableService.TrySetTableCellPreserveFormatting(
                                                table, 0, 6, stampParams.ProjectCode, "Шифр", ed, stampParams.ProjectCodeTextHeight * frameInfo.Scale, stampParams.SelectedFont);
                                        }
                                        else
                                        {
                                            ed.WriteMessage($"\n  Пропускаем Шифр (пустое значение)");
                                        }

                                        if (!string.IsNullOrEmpty(stampParams.Organization))
                                        {
                                            ed.WriteMessage($"\n  Заполняем Организация: '{stampParams.Organization}'");
                                            // Each header field is written only when non-empty, so
                                            // an empty setting leaves the cell's existing text in
                                            // place; organization goes to cell (8,7).
                                            StampTableService.TrySetTableCell(table, 8, 7, stampParams.Organization, "Организация", ed, stampParams.OrganizationTextHeight * frameInfo.Scale, stampParams.SelectedFont);
                                        }
                                        else
                                        {
                                            ed.WriteMessage($"\n  Пропускаем Организация (пустое значение)");
                                        }

                                        if (!string.IsNullOrEmpty(stampParams.Object))
                                        {
                                            ed.WriteMessage($"\n  Заполняем Объект: '{stampParams.Object}'");
                                            StampTableService.TrySetTableCell(table, 2, 6, stampParams.Object, "Объект", ed, stampParams.ObjectTextHeight * frameInfo.Scale, stampParams.SelectedFont);
                                        }
                                        else
                                        {
                                            ed.WriteMessage($"\n  Пропускаем Объект (пустое значение)");
                                        }

                                        if (!string.IsNullOrEmpty(stampParams.Kit))
                                        {
                                            ed.WriteMessage($"\n  Заполняем Комплект: '{stampParams.Kit}'");
                                            StampTableService.TrySetTableCell(table, 5, 6, stampParams.Kit, "Комплект", ed, stampParams.KitTextHeight * frameInfo.Scale, stampParams.SelectedFont);
                                        }
                                        else
                                        {
                                            ed.WriteMessage($"\n  Пропускаем Комплект (пустое значение)");
                                        }

                                        if (!string.IsNullOrEmpty(stampParams.Stage))
                                        {
                                            ed.WriteMessage($"\n  Заполняем Стадия: '{stampParams.Stage}'");
                                            StampTableService.TrySetTableCell(table, 6, 7, stampParams.Stage, "Стадия", ed, stampParams.StageTextHeight * frameInfo.Scale, stampParams.SelectedFont);
                                        }
                                        else
                                        {
                                            ed.WriteMessage($"\n  Пропускаем Стадия (пустое значение)");
                                        }

                                        // Заполняем строки подписей (5-10) - не более 6 пар
                                        ed.WriteMessage($"\n\n  Заполнение строк подписей 5-10...");

                                        // Only non-empty signature pairs are counted; empty pairs
                                        // are still written, as blanks.
                                        int filledSignatures = 0;
                                        // At most six pairs are written, to rows 5 through 10;
                                        // extra entries in the list are ignored.
                                        for (int sigIdx = 0; sigIdx < stampParams.Signatures.Count && sigIdx < 6; sigIdx++)
                                        {
                                            // Pair 0 goes to row 5, pair 5 to row 10.
                                            int rowIdx = 5 + sigIdx; // Строка 5 начинается с первой подписи
                                            var sig = stampParams.Signatures[sigIdx];

                                            // Если пара пустая - записываем пробелы
                                            if (sig.IsEmpty)
                                            {
                                                // An empty pair overwrites position, name and date
                                                // cells with a single space, which clears whatever
                                                // text the table held there.
                                                StampTableService.TrySetTableCell(table, rowIdx, 0, " ", $"Должность#(пара {sigIdx + 1})", ed, stampParams.SignatureFieldsTextHeight * frameInfo.Scale, stampParams.SelectedFont);
                                                StampTableService.TrySetTableCell(table, rowIdx, 2, " ", $"Фамилия#(пара {sigIdx + 1})", ed, stampParams.SignatureFieldsTextHeight * frameInfo.Scale, stampParams.SelectedFont);
                                                StampTableService.TrySetTableCell(table, rowIdx, 5, " ", $"Дата#(пара {sigIdx + 1})", ed, stampParams.SignatureFieldsTextHeight * frameInfo.Scale, stampParams.SelectedFont);
                                            }
                                            else
                                            {
                                                // Должность (колонка 0)
                                                if (!string.IsNullOrWhiteSpace(sig.Position))
                                                {
                                                    // Position goes to column 0, name to column 2 and
                                                    // date to column 5 of the pair's row; each blank
                                                    // field is written as a single space.
                                                    StampTableService.TrySetTableCell(table, rowIdx, 0, sig.Position, $"Должность#(пара {sigIdx + 1})", ed, stampParams.SignatureFieldsTextHeight * frameInfo.Scale, stampParams.SelectedFont);
                                                }
                                                else
                                                {
                                                    StampTableService.TrySetTableCell(table, rowIdx, 0, " ", $"Должность#(пара {sigIdx + 1})", ed, stampParams.SignatureFieldsTextHeight * frameInfo.Scale, stampParams.SelectedFont);
                                                }

                                                // Фамилия (колонка 2)
                                                if (!string.IsNullOrWhiteSpace(sig.Name))
                                                {
                                                    StampTableService.TrySetTableCell(table, rowIdx, 2, sig.Name, $"Фамилия#(пара {sigIdx + 1})", ed, stampParams.SignatureFieldsTextHeight * frameInfo.Scale, stampParams.SelectedFont);
                                                }
                                                else
                                                {
                                                    StampTableService.TrySetTableCell(table, rowIdx, 2, " ", $"Фамилия#(пара {sigIdx + 1})", ed, stampParams.SignatureFieldsTextHeight * frameInfo.Scale, stampParams.SelectedFont);
                                                }

                                                // Дата (колонка 5)
                                                if (!string.IsNullOrEmpty(stampParams.Date))
                                                {
                                                    // Every non-empty pair receives the same stamp-wide
                                                    // date, not a per-signature one.
                                                    StampTableService.TrySetTableCell(table, rowIdx, 5, stampParams.Date, $"Дата#(пара {sigIdx + 1})", ed, stampParams.SignatureFieldsTextHeight * frameInfo.Scale, stampParams.SelectedFont);
                                                }
                                                else
                                                {
                                                    StampTableService.TrySetTableCell(table, rowIdx, 5, " ", $"Дата#(пара {sigIdx + 1})", ed, stampParams.SignatureFieldsTextHeight * frameInfo.Scale, stampParams.SelectedFont);
                                                }

                                                filledSignatures++;
                                            }
                                        }

                                        ed.WriteMessage($"\n  Заполнено подписей: {filledSignatures} из {stampParams.Signatures.Count}");

                                        // Диагностика: логируем высоты строк ПОСЛЕ заполнения подписей
                                        ed.WriteMessage($"\n\n=== ВЫСОТЫ СТРОК ПОСЛЕ ЗАПОЛНЕНИЯ ПОДПИСЕЙ ===");
                                        for (int r = 0; r < table.Rows.Count; r++)
                                        {
                                            double expectedHeight = 5.0 * frameInfo.Scale;
                                            // Rows more than 0.1 away from 5 × scale are flagged
                                            // with their difference, showing whether writing text
                                            // changed any row height.
                                            string warning = (Math.Abs(table.Rows[r].Height - expectedHeight) > 0.1)
                                                ? $" (разница: {(table.Rows[r].Height - expectedHeight):F2})"
                                                : "";
                                            ed.WriteMessage($"\n  Строка {r}: {table.Rows[r].Height:F2}{warning}");
                                        }

                                        // Заполняем нумерацию листа (колонки 8 и 9 строки 6)
                                        if (stampParams.EnableNumbering)
                                        {
                                            ed.WriteMessage($"\n  Заполняем нумерацию: Лист {stampNumber} из {totalStamps}");
                                            // Sheet number and total go to columns 8 and 9 of row
                                            // 6, sized with the stage text height.
                                            StampTableService.TrySetTableCell(table, 6, 8, stampNumber.ToString(), "Лист", ed, stampParams.StageTextHeight * frameInfo.Scale, stampParams.SelectedFont);
                                            StampTableService.TrySetTableCell(table, 6, 9, totalStamps.ToString(), "Листов", ed, stampParams.StageTextHeight * frameInfo.Scale, stampParams.SelectedFont);
                                        }
                                        else
                                        {
                                            ed.WriteMessage($"\n  Пропускаем нумерацию (EnableNumbering=false)");
                                        }

                                        ed.WriteMessage($"\n  === КОНЕЦ ЗАПОЛНЕНИЯ ДАННЫХ ШТАМПА #{stampNumber} ===");
                                    }
                                    catch (Exception ex)
                                    {
                                        ed.WriteMessage($"\n  ✗ Ошибка обработки таблицы: {ex.Message}");
                                    }
                                }

                                // ========== КОММИТ ПОСЛЕ ЗАПОЛНЕНИЯ ВСЕХ ТАБЛИЦ ==========
                                tx.Commit();
                            }
                            // ==================================================================
                        }
                        catch (Exception gex)
                        {
                            // Any error outside a single table, such as in the search transaction,
                            // skips the remaining stamp work but still lets the completion message
                            // and paper dialog run.
                            ed.WriteMessage($"\n\nОшибка заполнения штампов: {gex.Message}");
                            ed.WriteMessage($"\nStack trace: {gex.StackTrace}");
                        }
                    }

                    // The same counts are reported whether or not the run was cancelled; only the
                    // heading differs.
                    string compMsg = IsCancellationRequested
                        ? $"Операция отменена!\n\nНайдено рамок: {batchFrames.Count}\nСоздано листов: {totalCreated}"
                        : $"Готово!\n\nНайдено рамок: {batchFrames.Count}\nСоздано листов: {totalCreated}";
                    ed.WriteMessage($"\n\n{compMsg}\n");

                    if (CurrentProgressDialog != null)
                    {
                        CurrentProgressDialog.Complete(compMsg);
                    }

                    // Показываем диалог с несовпадениями формата/ориентации бумаги (если были)
                    var paperResults = _batchPaperResults.ToList();
                    // The results are copied before clearing, so the dialog gets a stable list and
                    // the next batch starts empty.
                    _batchPaperResults.Clear();
                    // Only results not marked as exact matches are shown.
                    var mismatched = paperResults.Where(r => !r.IsExactMatch).ToList();
                    // The mismatch dialog is suppressed after a cancel even when mismatches were
                    // recorded.
                    if (mismatched.Count > 0 && !IsCancellationRequested)
                    {
                        ShowPaperMismatchWarning(mismatched);
                    }
                }
            }
            catch (Exception ex)
            {
                ed.WriteMessage($"\nОшибка финализации: {ex.Message}\n{ex.StackTrace}");
                Application.ShowAlertDialog($"Ошибка: {ex.Message}");
                
                if (CurrentProgressDialog != null)
                {
                    CurrentProgressDialog.Complete($"Ошибка: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Показывает диалоговое окно с перечнем несовпадений формата и ориентации бумаги
        /// для всех листов раскладки, созданных в текущем сеансе.
        /// </summary>
        private static void ShowPaperMismatchWarning(List<PaperApplyResult> mismatched)
        {
            // The modal dialog is owned by AutoCAD's main window; failure to show it is reported
            // in the command line rather than thrown.
            try
            {
                using var dialog = new FindListPlugin.UI.PaperMismatchDialog(mismatched);
                var mainWindow = new WindowWrapper(Application.MainWindow.Handle);
                dialog.ShowDialog(mainWindow);
            }
            catch (Exception ex)
            {
                var ed = Application.DocumentManager.MdiActiveDocument?.Editor;
                ed?.WriteMessage($"\nНе удалось показать диалог несовпадений бумаги: {ex.Message}");
            }
        }

        /// <summary>
        /// Удаляет все ранее сгенерированные листы
        /// </summary>
        [CommandMethod("DELETEGENERATEDLAYOUTS")]
        public void DeleteGeneratedLayouts()
        {
            // Deletes layouts whose names look generated: two digits then an underscore, or the
            // Cyrillic prefix for "Sheet" followed by an underscore. Names are gathered first,
            // listed, confirmed with a Yes/No keyword prompt defaulting to No, and then deleted
            // one by one.
            var doc = Application.DocumentManager.MdiActiveDocument;
            var db = doc.Database;
            var ed = doc.Editor;

            try
            {
                using (doc.LockDocument())
                {
                    // The layout manager is taken under the document lock because switching and
                    // deleting layouts changes the drawing.
                    var layoutManager = LayoutManager.Current;

                    var layoutsToDelete = new List<string>();

                    // Собираем имена листов для удаления
                    using (var tx = db.TransactionManager.StartTransaction())
                    {
                        var dict = (DBDictionary)tx.GetObject(db.LayoutDictionaryId, OpenMode.ForRead);

                        // Names are only collected while the layout dictionary is being
                        // enumerated; deletion happens after the transaction, so the dictionary is
                        // not modified during the loop.
                        foreach (DBDictionaryEntry entry in dict)
                        {
                            string name = entry.Key;

                            // Пропускаем Model
                            if (name == "Model") continue;

                            // Удаляем листы которые:
                            // 1. Начинаются с двух цифр и "_" (например "01_Лист1", "15_Лист2")
                            // 2. Начинаются с "Лист_"
                            if (System.Text.RegularExpressions.Regex.IsMatch(name, @"^\d{2}_") ||
                                name.StartsWith("Лист_"))
                            {
                                // The pattern accepts "01_Plan" but not "1_Plan" or "123_Plan",
                                // since exactly two digits must be followed by an underscore;
                                // Model is excluded before the test.
                                layoutsToDelete.Add(name);
                            }
                        }

                        // The read transaction is committed before any deletion so no transaction
                        // stays open around LayoutManager calls.
                        tx.Commit();
                    }

                    // With nothing matched, the command ends before asking for confirmation.
                    if (layoutsToDelete.Count == 0)
                    {
                        ed.WriteMessage("\nНет сгенерированных листов для удаления.");
                        return;
                    }

                    ed.WriteMessage($"\n\nНайдено листов для удаления: {layoutsToDelete.Count}");
                    foreach (string name in layoutsToDelete)
                    {
                        ed.WriteMessage($"\n  - {name}");
                    }

                    // Подтверждение
                    var opts = new PromptKeywordOptions("\nУдалить все эти листы?");
                    // The keywords are the Cyrillic Yes and No; only an OK status with the Yes
                    // keyword proceeds.
                    opts.Keywords.Add("Да");
                    opts.Keywords.Add("Нет");
                    opts.Keywords.Default = "Нет";
                    opts.AllowNone = false;

                    var result = ed.GetKeywords(opts);
                    // Pressing Enter, Escape or answering No all lead to the cancel message.
                    if (result.Status != PromptStatus.OK || result.StringResult != "Да")
                    {
                        ed.WriteMessage("\nОперация отменена.");
                        return;
                    }

                    // Удаляем листы
                    // ВАЖНО: Переключаемся на Model, если текущий лист будет удалён
                    string currentLayout = layoutManager.CurrentLayout;
                    // The active layout is switched to Model first, so the layout being removed is
                    // never the current one.
                    if (layoutsToDelete.Contains(currentLayout))
                    {
                        layoutManager.CurrentLayout = "Model";
                        ed.WriteMessage("\n  Переключено на Model (текущий лист будет удален)");
                    }

                    int deletedCount = 0;
                    foreach (string name in layoutsToDelete)
                    {
                        try
                        {
                            // Проверяем существование листа перед удалением
                            var layoutId = layoutManager.GetLayoutId(name);
                            // Layouts already missing or erased are skipped silently and not
                            // counted, so the final total can be lower than the list length.
                            if (layoutId.IsValid && !layoutId.IsErased)
                            {
                                layoutManager.DeleteLayout(name);
                                deletedCount++;
                                ed.WriteMessage($"\n  Удален: {name}");
                            }
                        }
                        catch (Exception exDel)
                        {
                            ed.WriteMessage($"\n  Ошибка удаления '{name}': {exDel.Message}");
                        }
                    }

                    // The summary shows deleted against matched counts; per-layout errors were
                    // already reported in the loop.
                    ed.WriteMessage($"\n\nУдалено листов: {deletedCount} из {layoutsToDelete.Count}");
                    Application.ShowAlertDialog($"Удалено листов: {deletedCount}");
                }
            }
            catch (Exception ex)
            {
                ed.WriteMessage($"\nОшибка: {ex.Message}");
                Application.ShowAlertDialog($"Ошибка: {ex.Message}");
            }
        }

        /// <summary>
        /// Заменяет ВСЕ шрифты в чертеже на выбранный шрифт
        /// </summary>
        [CommandMethod("SETISOCPEUR")]
        public void SetAllFontsToIsocpeur()
        {
            // Replaces fonts across the drawing with the font chosen in the configuration, showing
            // a progress dialog that can be cancelled, and reports the outcome in the dialog.
            var doc = Application.DocumentManager.MdiActiveDocument;
            var db = doc.Database;
            var ed = doc.Editor;

            try
            {
                ResetCancellation();
                
                // The font name is read once, so a ribbon change during the run does not alter
                // what is applied.
                string fontName = CurrentConfig.SelectedFont;
                CurrentProgressDialog = new FindListPlugin.UI.ProgressDialog($"Замена шрифтов на {fontName}", 100);
                // The same cancel wiring as the layout command: closing a cancelled dialog sets
                // the shared flag.
                CurrentProgressDialog.FormClosing += (s, args) =>
                {
                    if (CurrentProgressDialog.IsCancelled)
                        RequestCancellation();
                };
                CurrentProgressDialog.Show();
                CurrentProgressDialog.UpdateStatus("Инициализация...");

                using (doc.LockDocument())
                {
                    ed.WriteMessage($"\n=== Замена шрифтов на {fontName} ===\n");

                    CurrentProgressDialog.UpdateStatus($"Замена шрифтов на {fontName}...");
                    // The whole replacement runs in one call under the document lock; cancellation
                    // is only inspected after it returns.
                    FontService.ReplaceAllFontsWithFont(db, ed, fontName);

                    // A cancel arriving during the replacement changes only the final message
                    // shown.
                    if (IsCancellationRequested)
                    {
                        ed.WriteMessage("\n\nОперация отменена пользователем.");
                        CurrentProgressDialog?.Complete("Операция отменена пользователем");
                    }
                    else
                    {
                        CurrentProgressDialog?.Complete($"Замена шрифтов завершена!");
                    }
                }
            }
            catch (Exception ex)
            {
                ed.WriteMessage($"\nОшибка: {ex.Message}");
                CurrentProgressDialog?.Complete($"Ошибка: {ex.Message}");
            }
        }


        /// <summary>
        /// Запускает редактор расширенных параметров штампа
        /// </summary>
        [CommandMethod("EDITSTAMPPARAMETERS")]
        public void EditStampParameters()
        {
            // Passes the configuration's stamp parameter object to the dialog; OK only triggers a
            // confirmation alert here, and nothing else in this method stores values.
            try
            {
                var form = new FindListPlugin.UI.StampParametersDialog(CurrentConfig.StampParams);
                var mainWindow = new WindowWrapper(Application.MainWindow.Handle);
                
                if (form.ShowDialog(mainWindow) == DialogResult.OK)
                {
                    Application.ShowAlertDialog("Параметры штампа сохранены");
                }

                // Dispose is called directly after the dialog closes; an exception while showing
                // it skips this call and goes to the alert.
                form.Dispose();
            }
            catch (Exception ex)
            {
                Application.ShowAlertDialog($"Ошибка: {ex.Message}");
            }
        }
        /// <summary>
        /// Показывает вкладку ленты плагина
        /// </summary>
        [CommandMethod("SHOWRIBBON")]
        public void ShowRibbon()
        {
            // Activates the plugin tab by its fixed id, or rebuilds it through RefreshRibbon when
            // it is missing; nothing happens when the ribbon control does not exist yet.
            try
            {
                if (_ribbonManager != null)
                {
                    var ribbon = ComponentManager.Ribbon;
                    if (ribbon != null)
                    {
                        // The same id that OnDocumentActivated checks, so both paths agree on
                        // which tab belongs to the plugin.
                        var tab = ribbon.Tabs.FirstOrDefault(t => t.Id == "FRAMES_TAB_ID");
                        if (tab != null)
                        {
                            tab.IsActive = true;
                            Application.ShowAlertDialog("Вкладка 'Рамки ГОСТ' активирована!");
                        }
                        else
                        {
                            // Вкладка не найдена, пересоздаём
                            _ribbonManager.RefreshRibbon();
                            // The alert reports a rebuild even though RefreshRibbon swallows its
                            // own errors into the log file.
                            Application.ShowAlertDialog("Вкладка 'Рамки ГОСТ' пересоздана!");
                        }
                    }
                }
                else
                {
                    Application.ShowAlertDialog("RibbonManager не инициализирован");
                }
            }
            catch (Exception ex)
            {
                Application.ShowAlertDialog($"Ошибка: {ex.Message}");
            }
        }
    }
}
