namespace FindFramesPlugin.Models
{
    /// <summary>
    /// Текущие настройки плагина (задаются на ленте)
    /// </summary>
    public class PlotConfiguration
    {
        public string PlotterName { get; set; } = "DWG To PDF.pc3";
        public string StyleSheet { get; set; } = "monochrome.ctb";
        public bool ScaleToFit { get; set; } = true;
        public bool CenterPlot { get; set; } = true;
        public bool UseStyleSheet { get; set; } = true;

        // Масштаб поиска рамок (1:SelectedScale), 0 — не выбран
        public double SelectedScale { get; set; } = 0;

        // "WholeDrawing" или "SelectedArea"
        public string SearchAreaMode { get; set; } = "WholeDrawing";
        public string SelectedFont { get; set; } = "ISOCPEUR";

        // Заполнять штампы при создании листов
        public bool EditStamp { get; set; } = false;
        public StampParameters StampParams { get; set; } = new StampParameters();
    }
}
