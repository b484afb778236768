// Заглушка (stand-in) AutoCAD: лента (Autodesk.Windows, в AutoCAD — AdWindows.dll).
// Это не лента AutoCAD: вкладки, панели и элементы — простые объекты без отрисовки.
using System;
using System.Collections.ObjectModel;
using System.Windows.Input;

namespace Autodesk.Windows
{
    public enum RibbonItemSize
    {
        Standard = 0,
        Large = 1
    }

    public static class ComponentManager
    {
        /// <summary>
        /// The ribbon exists from the start here, unlike AutoCAD, where ComponentManager.Ribbon
        /// stays null until the ribbon has been loaded.
        /// </summary>
        public static RibbonControl Ribbon { get; } = new RibbonControl();
    }

    public class RibbonControl
    {
        public Collection<RibbonTab> Tabs { get; } = new Collection<RibbonTab>();
    }

    public class RibbonTab
    {
        public string Title { get; set; }
        public string Id { get; set; }
        public bool IsActive { get; set; }
        public Collection<RibbonPanel> Panels { get; } = new Collection<RibbonPanel>();
    }

    public class RibbonPanel
    {
        public RibbonPanelSource Source { get; set; }
    }

    public class RibbonItemCollection : Collection<RibbonItem>
    {
    }

    public class RibbonPanelSource
    {
        public string Title { get; set; }
        public RibbonItemCollection Items { get; } = new RibbonItemCollection();
    }

    public class RibbonItem
    {
        public string Text { get; set; }
        public bool ShowText { get; set; }
        public bool IsEnabled { get; set; } = true;
        public double Width { get; set; }
    }

    public class RibbonCommandItem : RibbonItem
    {
        public ICommand CommandHandler { get; set; }
        public object CommandParameter { get; set; }
    }

    public class RibbonButton : RibbonCommandItem
    {
        // Поля типа object: класс загружается и там, где WPF нет (Mono)
        private object _orientation;
        private object _largeImage;

        public RibbonItemSize Size { get; set; }

        public System.Windows.Controls.Orientation Orientation
        {
            get => (System.Windows.Controls.Orientation)(_orientation ?? default(System.Windows.Controls.Orientation));
            set => _orientation = value;
        }

        public System.Windows.Media.ImageSource LargeImage
        {
            get => (System.Windows.Media.ImageSource)_largeImage;
            set => _largeImage = value;
        }
    }

    public class RibbonCheckBox : RibbonCommandItem
    {
        public bool? IsChecked { get; set; }
    }

    public class RibbonCombo : RibbonItem
    {
        private object _current;

        public RibbonItemCollection Items { get; } = new RibbonItemCollection();

        public event EventHandler CurrentChanged;

        public object Current
        {
            get => _current;
            set
            {
                _current = value;
                CurrentChanged?.Invoke(this, EventArgs.Empty);
            }
        }
    }

    public class RibbonRowPanel : RibbonItem
    {
        public RibbonItemCollection Items { get; } = new RibbonItemCollection();
    }

    public class RibbonRowBreak : RibbonItem
    {
    }

    public class RibbonSeparator : RibbonItem
    {
    }
}
