using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace FindFramesPlugin.Models
{
    /// <summary>
    /// Найденная рамка чертежа: формат, границы в пространстве модели, данные штампа
    /// </summary>
    public class FrameInfo
    {
        public ObjectId ObjectId { get; set; }
        public string FormatName { get; set; }
        public string BlockName { get; set; }
        public string SheetCode { get; set; }
        public string SheetName { get; set; }
        public int SheetNumber { get; set; }
        public string DetectionMethod { get; set; }

        public Point3d MinPoint { get; set; }
        public Point3d MaxPoint { get; set; }
        public Point3d InsertPoint { get; set; }

        // Размеры в единицах чертежа (с учётом масштаба)
        public double Width { get; set; }
        public double Height { get; set; }

        // Масштаб чертежа (1:Scale)
        public double Scale { get; set; }
        public bool IsLandscape { get; set; }
    }
}
