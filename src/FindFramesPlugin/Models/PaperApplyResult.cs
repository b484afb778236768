namespace FindFramesPlugin.Models
{
    /// <summary>
    /// Какая бумага назначена листу и совпадает ли она с размером рамки
    /// </summary>
    public class PaperApplyResult
    {
        public string LayoutName { get; set; }
        public string FormatName { get; set; }

        // Размер рамки, мм
        public double FrameWidth { get; set; }
        public double FrameHeight { get; set; }

        // Назначенная бумага (null — не найдена) и её размер, мм
        public string AppliedMediaName { get; set; }
        public double AppliedPaperWidth { get; set; }
        public double AppliedPaperHeight { get; set; }

        public bool IsExactMatch { get; set; }
    }
}
