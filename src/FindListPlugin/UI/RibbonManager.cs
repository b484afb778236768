/*
 * Builds and manages a custom AutoCAD ribbon tab whose combo boxes, checkbox and buttons read from
 * and write to one shared PlotConfiguration object. CreateRibbonTab first removes any tab with the
 * same id. It then checks LicenseManager.HasValidLicense and adds either the full set of panels or
 * only an activation panel. The font combo is filled as soon as it is built. The plotter and style
 * combos start empty and are filled later by InitializePlotterComboBoxes, which needs an active
 * document and runs once until RefreshRibbon clears its flag. Selection handlers copy the chosen
 * item text into the configuration, and a chosen scale is also saved for the current drawing file.
 * Progress and errors are appended to a log file under the user's roaming application data folder.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Controls;
using FindFramesPlugin.Services;
using System.Drawing.Text;
using System.Globalization;
using FindListPlugin.Licensing;
using System.IO;
using System.Drawing;

namespace FindFramesPlugin.RibbonUI
{
    /// <summary>
    /// Owns the ribbon tab and its controls. All panel builders add to _ribbonTab, so they only
    /// work while CreateRibbonTab is running, after the tab object has been assigned.
    /// </summary>
    public class RibbonManager
    {
        /// <summary>
        /// Tab built by the latest CreateRibbonTab call. Cleanup removes this exact object from the
        /// ribbon.
        /// </summary>
        private RibbonTab _ribbonTab;
        /// <summary>
        /// Set only by CreateFontsPanel, which runs only with a valid license.
        /// InitializeFontComboBox and UpdateFontComboBox return early while this is null.
        /// </summary>
        private RibbonCombo _fontComboBox;
        /// <summary>
        /// Created empty in CreateSettingsPanel and filled by InitializePlotterComboBoxes, which
        /// does nothing if this or _styleComboBox is null.
        /// </summary>
        private RibbonCombo _plotterComboBox;
        private RibbonCombo _styleComboBox;
        /// <summary>
        /// Kept so UpdateScaleCombo can change the selection from outside the ribbon. It stays null
        /// when the license check fails.
        /// </summary>
        private RibbonCombo _scaleComboBox;
        /// <summary>
        /// Its IsEnabled value follows _config.EditStamp, both when the button is built and
        /// whenever the checkbox changes.
        /// </summary>
        private RibbonButton _stampParamsButton;  // Ссылка на кнопку параметров штампа
        private readonly PlotterService _plotterService;
        private readonly FontService _fontService;
        /// <summary>
        /// Shared settings object. Every combo and checkbox handler writes the user's choice here
        /// instead of returning it.
        /// </summary>
        private readonly Models.PlotConfiguration _config;
        private readonly LicenseManager _licenseManager;
        /// <summary>
        /// Guard that makes InitializePlotterComboBoxes run only once. It is set only after a fully
        /// successful fill and cleared again by RefreshRibbon.
        /// </summary>
        private bool _plotterComboInitialized = false;

        /// <summary>
        /// Only stores the dependencies; no ribbon item exists until CreateRibbonTab is called.
        /// </summary>
        public RibbonManager(
            PlotterService plotterService,
            FontService fontService,
            Models.PlotConfiguration config,
            LicenseManager licenseManager)
        {
            _plotterService = plotterService;
            _fontService = fontService;
            _config = config;
            _licenseManager = licenseManager;
        }

        /// <summary>
        /// Rebuilds the tab from scratch on each call. Exceptions are logged and not passed on, so
        /// a caller cannot tell whether the tab appeared except from the log.
        /// </summary>
        public void CreateRibbonTab()
        {
            // The same log path is rebuilt in each method that writes to the log.
            var logFile = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                @"Autodesk\ApplicationPlugins\FindListPlugin.bundle\FindListPlugin.log");

            try
            {
                File.AppendAllText(logFile, $"{DateTime.Now:HH:mm:ss} - CreateRibbonTab() started\n");

                var ribbonControl = ComponentManager.Ribbon;
                // When the ribbon control is not available yet, nothing is built and the method
                // simply returns, so it can be called again later.
                if (ribbonControl == null)
                {
                    File.AppendAllText(logFile, $"{DateTime.Now:HH:mm:ss} - ERROR: ribbonControl is NULL!\n");
                    return;
                }
                File.AppendAllText(logFile, $"{DateTime.Now:HH:mm:ss} - ribbonControl OK\n");

                // Looks the tab up by id rather than by reference, so a tab left by an earlier
                // RibbonManager instance is also removed and repeated calls do not stack duplicate
                // tabs.
                RibbonTab existingTab = ribbonControl.Tabs.FirstOrDefault(t => t.Id == "FRAMES_TAB_ID");
                if (existingTab != null)
                {
                    ribbonControl.Tabs.Remove(existingTab);
                    File.AppendAllText(logFile, $"{DateTime.Now:HH:mm:ss} - Removed existing tab\n");
                }

                _ribbonTab = new RibbonTab()
                {
                    Title = "Рамки ГОСТ",
                    Id = "FRAMES_TAB_ID"
                };

                File.AppendAllText(logFile, $"{DateTime.Now:HH:mm:ss} - RibbonTab object created\n");

                // The license decides which panels exist. Without a valid license the settings,
                // font and scale combos are never created, so their fields stay null and the
                // public update methods do nothing.
                bool isValid = _licenseManager.HasValidLicense();
                File.AppendAllText(logFile, $"{DateTime.Now:HH:mm:ss} - License valid: {isValid}\n");

                if (isValid)
                {
                    CreateSettingsPanel();
                    File.AppendAllText(logFile, $"{DateTime.Now:HH:mm:ss} - Settings panel created\n");

                    CreateActionsPanel();
                    File.AppendAllText(logFile, $"{DateTime.Now:HH:mm:ss} - Actions panel created\n");

                    CreateStampsPanel();
                    File.AppendAllText(logFile, $"{DateTime.Now:HH:mm:ss} - Stamps panel created\n");

                    CreateFontsPanel();
                    File.AppendAllText(logFile, $"{DateTime.Now:HH:mm:ss} - Fonts panel created\n");

                    CreateLicensePanel();
                    File.AppendAllText(logFile, $"{DateTime.Now:HH:mm:ss} - License panel created\n");
                }
                else
                {
                    // Показываем только панель активации
                    CreateActivationPanel();
                    File.AppendAllText(logFile, $"{DateTime.Now:HH:mm:ss} - Activation panel created (no valid license)\n");
                }

                // The tab is attached only after all of its panels are built. If a panel builder
                // throws, such as CreateSettingsPanel rethrowing, execution jumps to the catch and
                // the tab is never added.
                ribbonControl.Tabs.Add(_ribbonTab);
                File.AppendAllText(logFile, $"{DateTime.Now:HH:mm:ss} - Tab added to Ribbon! Total tabs: {ribbonControl.Tabs.Count}\n");
                File.AppendAllText(logFile, $"{DateTime.Now:HH:mm:ss} - CreateRibbonTab() completed successfully\n");
            }
            catch (Exception ex)
            {
                // Both the message and the stack trace go to the log. The exception is swallowed
                // here.
                File.AppendAllText(logFile, $"{DateTime.Now:HH:mm:ss} - ERROR in CreateRibbonTab: {ex.Message}\n{ex.StackTrace}\n");
            }
        }

        /// <summary>
        /// Builds the print settings panel: the plotter combo on the first line and the print style
        /// combo under it, both still empty at this point.
        /// </summary>
        private void CreateSettingsPanel()
        {
            var logFile = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                @"Autodesk\ApplicationPlugins\FindListPlugin.bundle\FindListPlugin.log");

            try
            {
                File.AppendAllText(logFile, $"{DateTime.Now:HH:mm:ss} - CreateSettingsPanel: Creating panel object\n");

                var panel = new RibbonPanel()
                {
                    Source = new RibbonPanelSource() { Title = "Настройки печати" }
                };

                File.AppendAllText(logFile, $"{DateTime.Now:HH:mm:ss} - CreateSettingsPanel: Creating combo panel\n");

                // ЕДИНАЯ ПАНЕЛЬ: принтер + стиль
                var comboRow = new RibbonRowPanel();

                File.AppendAllText(logFile, $"{DateTime.Now:HH:mm:ss} - CreateSettingsPanel: Creating plotter combo\n");
                // The field is assigned before the combo is added, so InitializePlotterComboBoxes
                // can later find and fill it.
                _plotterComboBox = CreatePlotterComboBox();
                comboRow.Items.Add(_plotterComboBox);
                // The row break puts the style combo on its own line below the plotter combo
                // inside the same row panel.
                comboRow.Items.Add(new RibbonRowBreak());

                File.AppendAllText(logFile, $"{DateTime.Now:HH:mm:ss} - CreateSettingsPanel: Creating style combo\n");
                _styleComboBox = CreateStyleComboBox();
                comboRow.Items.Add(_styleComboBox);

                panel.Source.Items.Add(comboRow);
                _ribbonTab.Panels.Add(panel);

                File.AppendAllText(logFile, $"{DateTime.Now:HH:mm:ss} - CreateSettingsPanel: Panel added successfully\n");
            }
            catch (Exception ex)
            {
                File.AppendAllText(logFile, $"{DateTime.Now:HH:mm:ss} - ERROR in CreateSettingsPanel: {ex.Message}\n{ex.StackTrace}\n");
                // Rethrows after logging, so CreateRibbonTab's catch also runs and the tab is not
                // added to the ribbon.
                throw;
            }
        }

        /// <summary>
        /// Builds the main action buttons, followed by the scale and search area combos. Each
        /// button's command handler is a separate class that receives the click.
        /// </summary>
        private void CreateActionsPanel()
        {
            var panel = new RibbonPanel()
            {
                Source = new RibbonPanelSource() { Title = "Действия" }
            };

            // Large vertical buttons show their text under a 32-pixel icon drawn by
            // CreateSimpleIcon. The newline in the text splits the label into two lines.
            var findListsButton = new RibbonButton()
            {
                Text = "Найти и создать\nлисты",
                ShowText = true,
                Size = RibbonItemSize.Large,
                Orientation = System.Windows.Controls.Orientation.Vertical,
                CommandHandler = new FindListPlugin.UI.CreateLayoutsCommandHandler(),
                LargeImage = CreateSimpleIcon("📄", System.Windows.Media.Colors.DodgerBlue, 32)
            };

            var findFramesButton = new RibbonButton()
            {
                Text = "Найти рамки",
                ShowText = true,
                Size = RibbonItemSize.Large,
                Orientation = System.Windows.Controls.Orientation.Vertical,
                CommandHandler = new FindListPlugin.UI.FindFramesCommandHandler(),
                LargeImage = CreateSimpleIcon("🔍", System.Windows.Media.Colors.Green, 32)
            };

            var deleteLayoutsButton = new RibbonButton()
            {
                Text = "Удалить\nсозданные листы",
                ShowText = true,
                Size = RibbonItemSize.Large,
                Orientation = System.Windows.Controls.Orientation.Vertical,
                CommandHandler = new FindListPlugin.UI.DeleteLayoutsCommandHandler(),
                LargeImage = CreateSimpleIcon("🗑", System.Windows.Media.Colors.Red, 32)
            };

            // Разделитель после основных кнопок
            var separator = new RibbonSeparator();

            // Комбобокс масштаба
            _scaleComboBox = CreateScaleComboBox();

            // Комбобокс области поиска
            var searchAreaCombo = CreateSearchAreaComboBox();

            // Controls appear in the order they are added: three buttons, the separator, then the
            // two combos.
            panel.Source.Items.Add(findListsButton);
            panel.Source.Items.Add(findFramesButton);
            panel.Source.Items.Add(deleteLayoutsButton);
            panel.Source.Items.Add(separator);
            panel.Source.Items.Add(_scaleComboBox);
            panel.Source.Items.Add(searchAreaCombo);

            _ribbonTab.Panels.Add(panel);
        }

        /// <summary>
        /// Builds the stamp panel, with a checkbox that switches stamp editing and a parameters
        /// button whose enabled state follows that checkbox.
        /// </summary>
        private void CreateStampsPanel()
        {

            var panel = new RibbonPanel()
            {
                Source = new RibbonPanelSource() { Title = "Штампы" }
            };

            // Одна панель - чекбокс и кнопка рядом
            var row = new RibbonRowPanel();

            // ЧЕКБОКС
            var editStampsCheckBox = new RibbonCheckBox()
            {
                Text = "Редактировать штамп",
                IsChecked = _config.EditStamp,
                CommandParameter = null  // Важно!
            };
            // Runs on every toggle. A null IsChecked counts as unchecked.
            editStampsCheckBox.CommandHandler = new FindListPlugin.UI.RibbonCheckBoxCommandHandler(cb =>
            {
                _config.EditStamp = cb.IsChecked ?? false;
                // Активируем/деактивируем кнопку параметров
                if (_stampParamsButton != null)
                {
                    // The null check covers a toggle that arrives before the button is built a few
                    // lines below.
                    _stampParamsButton.IsEnabled = _config.EditStamp;
                }

                // Если включили редактирование штампа, запускаем команду параметров штампа
                if (_config.EditStamp)
                {
                    // Only switching the option on opens the parameters command. Switching it off
                    // just disables the button. Without an active document the command is skipped,
                    // but the config and button state are still updated.
                    var doc = Application.DocumentManager.MdiActiveDocument;
                    if (doc != null)
                    {
                        // Вызываем команду EDITSTAMPPARAMETERS
                        doc.SendStringToExecute("EDITSTAMPPARAMETERS ", true, false, false);
                    }
                }
            });
            // The row break places the parameters button on the line below the checkbox.
            row.Items.Add(editStampsCheckBox);
            row.Items.Add(new RibbonRowBreak());

            // КНОПКА ПАРАМЕТРЫ
            _stampParamsButton = new RibbonButton()
            {
                Text = "Параметры штампа",
                ShowText = true,
                Size = RibbonItemSize.Standard,
                CommandHandler = new FindListPlugin.UI.StampParametersCommandHandler(),
                IsEnabled = _config.EditStamp  // Активна только если "Редактировать штамп" включен
            };
            // The button handler is wired regardless of state. IsEnabled is what stops it from
            // being clicked while stamp editing is off.
            row.Items.Add(_stampParamsButton);

            panel.Source.Items.Add(row);
            _ribbonTab.Panels.Add(panel);
        }

        /// <summary>
        /// Builds the font panel: a combo of font names and a button that replaces fonts in the
        /// drawing.
        /// </summary>
        private void CreateFontsPanel()
        {
            var panel = new RibbonPanel()
            {
                Source = new RibbonPanelSource() { Title = "Шрифты" }
            };

            // Создаем RibbonRowPanel для размещения выпадающего списка и кнопки вертикально
            var row = new RibbonRowPanel();

            // Комбобокс шрифтов
            _fontComboBox = new RibbonCombo()
            {
                Text = "Текущий шрифт",
                ShowText = true,
                Width = 150
            };

            // Items with empty text are ignored, so SelectedFont keeps its previous value in that
            // case.
            _fontComboBox.CurrentChanged += (s, e) =>
            {
                var current = _fontComboBox.Current as RibbonButton;
                if (current != null && !string.IsNullOrEmpty(current.Text))
                {
                    _config.SelectedFont = current.Text;
                }
            };

            // ИНИЦИАЛИЗАЦИЯ ШРИФТОВ СРАЗУ - самый первый список
            InitializeFontComboBox();

            row.Items.Add(_fontComboBox);
            row.Items.Add(new RibbonRowBreak());

            // Кнопка "Заменить все шрифты"
            var replaceAllFontsButton = new RibbonButton()
            {
                Text = "Заменить все шрифты",
                ShowText = true,
                Size = RibbonItemSize.Standard,
                CommandHandler = new FindListPlugin.UI.ReplaceFontsCommandHandler()
            };

            row.Items.Add(replaceAllFontsButton);
            panel.Source.Items.Add(row);

            _ribbonTab.Panels.Add(panel);
        }

        /// <summary>
        /// Returns a combo with no items. Its only job here is to attach the handler that copies
        /// the chosen plotter name into _config.PlotterName.
        /// </summary>
        private RibbonCombo CreatePlotterComboBox()
        {
            var logFile = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                @"Autodesk\ApplicationPlugins\FindListPlugin.bundle\FindListPlugin.log");

            var combo = new RibbonCombo()
            {
                Text = "Принтер",
                ShowText = true,
                Width = 200
            };

            // КРИТИЧНО: НЕ вызываем GetAvailablePlotters() здесь!
            // Это вызывает deadlock при инициализации Ribbon
            // Комбобокс будет заполнен позже в InitializePlotterComboBoxes
            File.AppendAllText(logFile,
                $"{DateTime.Now:HH:mm:ss} - CreatePlotterComboBox: Creating empty combo (will populate later)\n");

            // The button text is the plotter name exactly as InitializePlotterComboBoxes added it.
            combo.CurrentChanged += (s, e) =>
            {
                var current = combo.Current as RibbonButton;
                if (current != null)
                {
                    _config.PlotterName = current.Text;
                }
            };

            return combo;
        }

        /// <summary>
        /// Same pattern as the plotter combo, but it writes _config.StyleSheet.
        /// </summary>
        private RibbonCombo CreateStyleComboBox()
        {
            var logFile = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                @"Autodesk\ApplicationPlugins\FindListPlugin.bundle\FindListPlugin.log");

            var combo = new RibbonCombo()
            {
                Text = "Стиль печати",
                ShowText = true,
                Width = 200
            };

            // КРИТИЧНО: НЕ вызываем GetAvailableStyleSheets() здесь!
            // Это вызывает deadlock при инициализации Ribbon
            // Комбобокс будет заполнен позже в InitializePlotterComboBoxes
            File.AppendAllText(logFile,
                $"{DateTime.Now:HH:mm:ss} - CreateStyleComboBox: Creating empty combo (will populate later)\n");

            combo.CurrentChanged += (s, e) =>
            {
                var current = combo.Current as RibbonButton;
                if (current != null)
                {
                    _config.StyleSheet = current.Text;
                }
            };

            return combo;
        }

        /// <summary>
        /// Builds nine fixed items: the "not set" entry followed by 1:1 through 1:1000. The format
        /// {scale:0} prints whole numbers, so 25 becomes "1:25".
        /// </summary>
        private RibbonCombo CreateScaleComboBox()
        {
            var combo = new RibbonCombo()
            {
                Text = "Масштаб поиска",
                ShowText = true,
                Width = 150
            };

            // Добавляем опцию "Не задан"
            combo.Items.Add(new RibbonButton() { Text = "Не задан", ShowText = true });

            // Добавляем варианты масштабов
            double[] scales = { 1, 10, 25, 50, 100, 200, 500, 1000 };
            foreach (var scale in scales)
            {
                combo.Items.Add(new RibbonButton()
                {
                    Text = $"1:{scale:0}",
                    ShowText = true
                });
            }

            // Выбираем "Не задан" по умолчанию
            combo.Current = combo.Items[0];
            // A scale of 0 means no scale is set. The config is reset to that value every time
            // this panel is built.
            _config.SelectedScale = 0;

            // Works back from the item text. For "1:50", Substring(2) gives "50", which parses to
            // 50. Text that is neither "not set" nor parseable after "1:" leaves the config
            // unchanged.
            combo.CurrentChanged += (s, e) =>
            {
                var current = combo.Current as RibbonButton;
                if (current != null)
                {
                    var text = current.Text;
                    if (text == "Не задан")
                    {
                        _config.SelectedScale = 0;
                    }
                    else if (text.StartsWith("1:") && double.TryParse(text.Substring(2), out double scale))
                    {
                        _config.SelectedScale = scale;

                        // === СОХРАНЕНИЕ МАСШТАБА В ФАЙЛ ===
                        var fileName = Application.DocumentManager.MdiActiveDocument?.Database?.Filename;
                        // Unsaved drawings have an empty file name and are skipped. Choosing "not
                        // set" only updates the config and never calls DrawingScaleStorage.
                        if (!string.IsNullOrEmpty(fileName))
                        {
                            DrawingScaleStorage.Save(fileName, scale);
                        }
                    }
                }
            };

            return combo;
        }

        /// <summary>
        /// Обновляет комбо-бокс масштаба при изменении из других источников
        /// </summary>
        public void UpdateScaleCombo(double scale)
        {
            // Null when the license check failed or before the actions panel was built. The call
            // is then ignored.
            if (_scaleComboBox == null)
                return;

            string targetText;
            // Zero or negative values map to the "not set" entry.
            if (scale <= 0)
            {
                targetText = "Не задан";
            }
            else
            {
                // Rounds the same way the item labels were made. 100 gives "1:100", and 37.6 gives
                // "1:38", which has no matching item, so the current selection stays as it was.
                targetText = $"1:{scale:0}";
            }

            // Ищем совпадение в комбобоксе
            foreach (var item in _scaleComboBox.Items)
            {
                // Stops at the first item whose text matches exactly.
                if (item is RibbonButton scaleButton && scaleButton.Text == targetText)
                {
                    _scaleComboBox.Current = scaleButton;
                    break;
                }
            }
        }

        /// <summary>
        /// Offers two search modes and maps their display text to the mode strings "WholeDrawing"
        /// and "SelectedArea" stored in the config.
        /// </summary>
        private RibbonCombo CreateSearchAreaComboBox()
        {
            var combo = new RibbonCombo()
            {
                Text = "Область поиска",
                ShowText = true,
                Width = 180
            };

            // Добавляем варианты области поиска
            var wholeDrawingButton = new RibbonButton()
            {
                Text = "Весь чертеж",
                ShowText = true
            };

            var selectedAreaButton = new RibbonButton()
            {
                Text = "Выделенная область",
                ShowText = true
            };

            combo.Items.Add(wholeDrawingButton);
            combo.Items.Add(selectedAreaButton);

            // Выбираем текущий режим
            if (_config.SearchAreaMode == "SelectedArea")
            {
                // The config value is only read here, not written.
                combo.Current = selectedAreaButton;
            }
            else
            {
                // Any mode other than "SelectedArea", including null, shows the whole-drawing
                // entry, while the config keeps whatever value it had.
                combo.Current = wholeDrawingButton; // По умолчанию
            }

            combo.CurrentChanged += (s, e) =>
            {
                var current = combo.Current as RibbonButton;
                if (current != null)
                {
                    if (current.Text == "Весь чертеж")
                    {
                        _config.SearchAreaMode = "WholeDrawing";
                    }
                    else if (current.Text == "Выделенная область")
                    {
                        _config.SearchAreaMode = "SelectedArea";
                    }
                }
            };

            return combo;
        }

        /// <summary>
        /// Fills the font combo, picks a default and writes it to _config.SelectedFont. It can be
        /// called again, because it clears the old items first.
        /// </summary>
        private void InitializeFontComboBox()
        {
            if (_fontComboBox == null)
                return;

            var doc = Application.DocumentManager.MdiActiveDocument;
            List<string> fonts;

            // Если документ доступен, используем реальные шрифты из базы
            if (doc != null)
            {
                // With an open document the list comes from FontService for that database.
                // Otherwise a fixed list of font names is used.
                fonts = _fontService.GetAvailableFonts(doc.Database);
            }
            else
            {
                // Иначе показываем статический список
                fonts = new List<string>
                {
                    "ISOCPEUR", "txt", "simplex", "romans", "romand", "romanc", "romant", "italic", "italict", "complex",
                    "gothice", "gothicg", "gothici", "greekc", "greeks", "cyrillc", "cyrillic", "gost_a", "gost_b", "GOST type A", "GOST type B",
                    "Arial", "Times New Roman", "Calibri", "Tahoma", "Verdana", "Georgia", "Courier New", "Comic Sans MS", "Trebuchet MS", "Segoe UI"
                };
            }

            // Clearing first keeps repeated calls from adding the same fonts again.
            _fontComboBox.Items.Clear();

            foreach (var font in fonts)
            {
                var fontButton = new RibbonButton()
                {
                    Text = font,
                    ShowText = true
                };

                _fontComboBox.Items.Add(fontButton);
            }

            // Выбираем приоритетный шрифт GOST типа A/B
            var bestFont = _fontService.FindBestFont(fonts);
            // Items were added one per font in the same order, so an index into fonts is also an
            // index into the combo items. The match ignores case.
            var bestFontIndex = fonts.FindIndex(f => string.Equals(f, bestFont, StringComparison.OrdinalIgnoreCase));

            // If FindBestFont returns a name that is not in the list, the index is -1 and the
            // first item is chosen instead.
            if (bestFontIndex >= 0 && bestFontIndex < _fontComboBox.Items.Count)
            {
                _fontComboBox.Current = _fontComboBox.Items[bestFontIndex];
                _config.SelectedFont = fonts[bestFontIndex];
            }
            else if (_fontComboBox.Items.Count > 0)
            {
                // With an empty font list neither branch runs, so nothing is selected and
                // SelectedFont keeps its earlier value.
                _fontComboBox.Current = _fontComboBox.Items[0];
                var firstItem = _fontComboBox.Items[0] as RibbonButton;
                if (firstItem != null)
                {
                    _config.SelectedFont = firstItem.Text;
                }
            }
        }

        // Метод для обновления комбобокса шрифтов (публичный)
        public void UpdateFontComboBox()
        {
            // Does nothing when the font panel was never built because the license was invalid.
            if (_fontComboBox == null)
                return;

            try
            {
                // Any exception from the font lookup is swallowed, leaving the combo as it was
                // before or partly refilled.
                InitializeFontComboBox();
            }
            catch { }
        }

        /// <summary>
        /// Инициализирует комбобоксы принтеров и стилей (вызывать ПОСЛЕ инициализации Ribbon)
        /// </summary>
        public void InitializePlotterComboBoxes()
        {
            // Предотвращаем повторную инициализацию
            if (_plotterComboInitialized)
            {
                return;
            }

            // Returns without setting the flag when the combos were never built, such as without a
            // valid license, so nothing is filled.
            if (_plotterComboBox == null || _styleComboBox == null)
            {
                return;
            }

            var logFile = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                @"Autodesk\ApplicationPlugins\FindListPlugin.bundle\FindListPlugin.log");

            try
            {
                File.AppendAllText(logFile,
                    $"{DateTime.Now:HH:mm:ss} - InitializePlotterComboBoxes: Starting...\n");

                // КРИТИЧНО: Проверяем что DocumentManager доступен
                Autodesk.AutoCAD.ApplicationServices.DocumentCollection docManager = null;
                // Access to DocumentManager is wrapped separately, so a failure here is logged
                // with its own message and the method returns with the flag still false.
                try
                {
                    docManager = Application.DocumentManager;
                    File.AppendAllText(logFile,
                        $"{DateTime.Now:HH:mm:ss} - DocumentManager: {(docManager != null ? "OK" : "NULL")}\n");
                }
                catch (Exception dmEx)
                {
                    File.AppendAllText(logFile,
                        $"{DateTime.Now:HH:mm:ss} - ERROR getting DocumentManager: {dmEx.Message}\n");
                    return;
                }

                if (docManager == null)
                {
                    File.AppendAllText(logFile,
                        $"{DateTime.Now:HH:mm:ss} - DocumentManager is null\n");
                    return;
                }

                // КРИТИЧНО: Проверяем что есть активный документ
                Autodesk.AutoCAD.ApplicationServices.Document doc = null;
                try
                {
                    doc = docManager.MdiActiveDocument;
                    File.AppendAllText(logFile,
                        $"{DateTime.Now:HH:mm:ss} - Got document reference: {(doc != null ? "OK" : "NULL")}\n");
                }
                catch (Exception docEx)
                {
                    File.AppendAllText(logFile,
                        $"{DateTime.Now:HH:mm:ss} - ERROR getting document: {docEx.Message}\n");
                    return;
                }

                // Without an active document the method returns before touching the combos, and
                // the flag stays false so a later call can try again.
                if (doc == null)
                {
                    File.AppendAllText(logFile,
                        $"{DateTime.Now:HH:mm:ss} - No active document, skipping initialization\n");
                    return;
                }

                File.AppendAllText(logFile,
                    $"{DateTime.Now:HH:mm:ss} - Active document OK, getting plotters...\n");

                // The plotter list is only requested here, after the ribbon has been built, and
                // not while the combo is being created.
                var plotters = _plotterService.GetAvailablePlotters();

                File.AppendAllText(logFile,
                    $"{DateTime.Now:HH:mm:ss} - Got {plotters.Count} plotters\n");

                // Принтеры
                File.AppendAllText(logFile,
                    $"{DateTime.Now:HH:mm:ss} - Clearing plotter combo items...\n");
                // Clearing first means a repeated fill does not duplicate entries.
                _plotterComboBox.Items.Clear();

                File.AppendAllText(logFile,
                    $"{DateTime.Now:HH:mm:ss} - Adding plotter items...\n");
                foreach (var plotter in plotters)
                {
                    var item = new RibbonButton()
                    {
                        Text = plotter,
                        ShowText = true
                    };
                    _plotterComboBox.Items.Add(item);
                }

                // Выбираем PDF принтер, если найден
                File.AppendAllText(logFile,
                    $"{DateTime.Now:HH:mm:ss} - Setting default plotter...\n");
                var bestPdf = _plotterService.FindBestPdfPlotter(plotters);
                // Plotter names and combo items share indices, just as with the fonts. The match
                // ignores case.
                var pdfIndex = plotters.FindIndex(p => string.Equals(p, bestPdf, StringComparison.OrdinalIgnoreCase));
                // When no PDF plotter is found, nothing is selected and _config.PlotterName keeps
                // its previous value.
                if (pdfIndex >= 0)
                {
                    _plotterComboBox.Current = _plotterComboBox.Items[pdfIndex];
                    _config.PlotterName = bestPdf;
                }

                // Стили
                File.AppendAllText(logFile,
                    $"{DateTime.Now:HH:mm:ss} - Getting styles...\n");
                var styles = _plotterService.GetAvailableStyleSheets();

                File.AppendAllText(logFile,
                    $"{DateTime.Now:HH:mm:ss} - Got {styles.Count} styles\n");

                File.AppendAllText(logFile,
                    $"{DateTime.Now:HH:mm:ss} - Clearing style combo items...\n");
                _styleComboBox.Items.Clear();

                File.AppendAllText(logFile,
                    $"{DateTime.Now:HH:mm:ss} - Adding style items...\n");
                foreach (var style in styles)
                {
                    var item = new RibbonButton()
                    {
                        Text = style,
                        ShowText = true
                    };
                    _styleComboBox.Items.Add(item);
                }

                // Выбираем стиль с "monochrome", если найден
                File.AppendAllText(logFile,
                    $"{DateTime.Now:HH:mm:ss} - Setting default style...\n");
                // Picks the first style whose name contains "monochrome" in any letter case, for
                // example "Monochrome.ctb". Without a match nothing is selected and StyleSheet is
                // unchanged.
                var monochromeIndex = styles.FindIndex(s => s.IndexOf("monochrome", StringComparison.OrdinalIgnoreCase) >= 0);
                if (monochromeIndex >= 0)
                {
                    _styleComboBox.Current = _styleComboBox.Items[monochromeIndex];
                    _config.StyleSheet = styles[monochromeIndex];
                }

                // Отмечаем что комбобоксы инициализированы
                _plotterComboInitialized = true;

                File.AppendAllText(logFile,
                    $"{DateTime.Now:HH:mm:ss} - InitializePlotterComboBoxes: Completed successfully\n");
            }
            catch (Exception ex)
            {
                // An exception anywhere above skips setting the flag, so a later call clears the
                // combos and fills them again. The exception itself is only logged.
                File.AppendAllText(logFile,
                    $"{DateTime.Now:HH:mm:ss} - ERROR in InitializePlotterComboBoxes: {ex.Message}\n{ex.StackTrace}\n");
            }
        }

        /// <summary>
        /// Built instead of all other panels when the license is not valid. Its button starts
        /// license activation through its own command handler.
        /// </summary>
        private void CreateActivationPanel()
        {
            var panel = new RibbonPanel()
            {
                Source = new RibbonPanelSource() { Title = "Лицензия" }
            };

            var activateButton = new RibbonButton()
            {
                Text = "🔓 Активировать\nлицензию",
                ShowText = true,
                Size = RibbonItemSize.Large,
                Orientation = System.Windows.Controls.Orientation.Vertical,
                CommandHandler = new FindListPlugin.UI.ActivateLicenseCommandHandler(),
                LargeImage = CreateSimpleIcon("🔓", System.Windows.Media.Colors.OrangeRed, 32)
            };

            panel.Source.Items.Add(activateButton);
            _ribbonTab.Panels.Add(panel);
        }

        /// <summary>
        /// Shown only with a valid license. The button's handler shows the license status.
        /// </summary>
        private void CreateLicensePanel()
        {
            var panel = new RibbonPanel()
            {
                Source = new RibbonPanelSource() { Title = "Информация" }
            };

            var infoButton = new RibbonButton()
            {
                Text = "ℹ️ О программе",
                ShowText = true,
                Size = RibbonItemSize.Large,
                Orientation = System.Windows.Controls.Orientation.Vertical,
                CommandHandler = new FindListPlugin.UI.LicenseStatusCommandHandler(),
                LargeImage = CreateSimpleIcon("ℹ", System.Windows.Media.Colors.Green, 32)
            };

            panel.Source.Items.Add(infoButton);

            _ribbonTab.Panels.Add(panel);
        }

        /// <summary>
        /// Draws a square filled with the given color with the emoji centered in white on top, then
        /// returns it as a bitmap. For size 32 the text is 19.2 units high, and the text is placed
        /// at (32 - width) / 2 horizontally and (32 - height) / 2 vertically.
        /// </summary>
        private System.Windows.Media.ImageSource CreateSimpleIcon(string emoji, System.Windows.Media.Color color, int size = 32)
        {
            var visual = new System.Windows.Media.DrawingVisual();
            using (var drawingContext = visual.RenderOpen())
            {
                drawingContext.DrawRectangle(
                    new System.Windows.Media.SolidColorBrush(color),
                    null,
                    new System.Windows.Rect(0, 0, size, size)
                );

                var formattedText = new System.Windows.Media.FormattedText(
                    emoji,
                    System.Globalization.CultureInfo.CurrentCulture,
                    System.Windows.FlowDirection.LeftToRight,
                    new System.Windows.Media.Typeface("Segoe UI Emoji"),
                    size * 0.6,
                    System.Windows.Media.Brushes.White,
                    1.0
                );

                drawingContext.DrawText(formattedText,
                    new System.Windows.Point(
                        (size - formattedText.Width) / 2,
                        (size - formattedText.Height) / 2));
            }

            // At 96 DPI one WPF unit equals one pixel, so the bitmap is exactly size by size
            // pixels.
            var bitmap = new System.Windows.Media.Imaging.RenderTargetBitmap(size, size, 96, 96,
                System.Windows.Media.PixelFormats.Pbgra32);
            // Render copies what the visual drew into the bitmap. The drawing context was closed
            // by the using block above, which finished the content.
            bitmap.Render(visual);

            return bitmap;
        }

        /// <summary>
        /// Rebuilds the whole tab, for example after the license state changes.
        /// </summary>
        public void RefreshRibbon()
        {
            // The flag must be cleared before rebuilding, because the new plotter and style combos
            // start empty and would otherwise stay unfilled.
            try
            {
                // Сбрасываем флаг инициализации комбобоксов
                _plotterComboInitialized = false;

                // Удаляем текущую вкладку
                Cleanup();

                // Создаем заново
                CreateRibbonTab();

                // Инициализируем комбобоксы принтеров и стилей
                InitializePlotterComboBoxes();
            }
            catch (Exception ex)
            {
                // Logs only the message, without the stack trace.
                var logFile = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    @"Autodesk\ApplicationPlugins\FindListPlugin.bundle\FindListPlugin.log");

                File.AppendAllText(logFile,
                    $"{DateTime.Now:HH:mm:ss} - ERROR in RefreshRibbon: {ex.Message}\n");
            }
        }

        /// <summary>
        /// Detaches the current tab from the ribbon. Any exception during removal is ignored. The
        /// control fields keep their references.
        /// </summary>
        public void Cleanup()
        {
            if (_ribbonTab != null)
            {
                try
                {
                    ComponentManager.Ribbon?.Tabs.Remove(_ribbonTab);
                }
                catch { }
            }
        }
    }
}
