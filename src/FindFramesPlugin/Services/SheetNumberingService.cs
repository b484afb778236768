/*
 * Puts drawing frames into sheet-numbering order and prints that order and the direction settings
 * to the AutoCAD editor. SortFrames groups frames into rows by the Y of their lower corner, then
 * orders rows vertically and frames within a row by X columns. The two logging methods only read
 * their inputs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.EditorInput;
using FindFramesPlugin.Models;

namespace FindFramesPlugin.Services
{
    public class SheetNumberingService
    {
        public List<FrameInfo> SortFrames(List<FrameInfo> frames, StampParameters stampParams, double scale)
        {
            // A null or empty list is returned as is, so a caller can get null back.
            if (frames == null || frames.Count == 0)
                return frames;
            
            // Rows and columns are grouped by this distance, which scales with the drawing: scale
            // 1 gives 100 units, scale 2 gives 200.
            double tolerance = 100 * scale;

            // Ряд рамки — низ нижней рамки ряда: рамки, чей низ выше него не более чем на tolerance, в том же ряду
            var rowY = new Dictionary<FrameInfo, double>();
            // Starting at negative infinity makes the lowest frame always open the first row.
            double rowStart = double.NegativeInfinity;
            foreach (var f in frames.OrderBy(f => f.MinPoint.Y))
            {
                // A frame joins the current row when its bottom is within tolerance of the row's
                // first frame, not the previous one: with tolerance 100, bottoms 0, 80, 150, 260
                // give rows 0, 0, 150, 260.
                if (f.MinPoint.Y - rowStart > tolerance)
                    rowStart = f.MinPoint.Y;
                rowY[f] = rowStart;
            }
            
            // Directions must match exactly; any other pair falls to the bottom-to-top,
            // right-to-left branch. In a row, X is bucketed by rounding X/tolerance (140 gives 1,
            // 160 gives 2), and exact Y then X only break ties.
            if (stampParams.VerticalDirection == "TopToBottom" && stampParams.HorizontalDirection == "LeftToRight")
            {
                // Сверху вниз, слева направо
                return frames
                    .OrderByDescending(f => rowY[f])
                    .ThenBy(f => Math.Round(f.MinPoint.X / tolerance))
                    .ThenByDescending(f => f.MinPoint.Y)
                    .ThenBy(f => f.MinPoint.X)
                    .ToList();
            }
            else if (stampParams.VerticalDirection == "TopToBottom" && stampParams.HorizontalDirection == "RightToLeft")
            {
                // Сверху вниз, справа налево
                return frames
                    .OrderByDescending(f => rowY[f])
                    .ThenByDescending(f => Math.Round(f.MinPoint.X / tolerance))
                    .ThenByDescending(f => f.MinPoint.Y)
                    .ThenByDescending(f => f.MinPoint.X)
                    .ToList();
            }
            else if (stampParams.VerticalDirection == "BottomToTop" && stampParams.HorizontalDirection == "LeftToRight")
            {
                // Снизу вверх, слева направо
                return frames
                    .OrderBy(f => rowY[f])
                    .ThenBy(f => Math.Round(f.MinPoint.X / tolerance))
                    .ThenBy(f => f.MinPoint.Y)
                    .ThenBy(f => f.MinPoint.X)
                    .ToList();
            }
            else
            {
                // Снизу вверх, справа налево (default)
                return frames
                    .OrderBy(f => rowY[f])
                    .ThenByDescending(f => Math.Round(f.MinPoint.X / tolerance))
                    .ThenBy(f => f.MinPoint.Y)
                    .ThenByDescending(f => f.MinPoint.X)
                    .ToList();
            }
        }
        
        public void LogNumberingOrder(List<FrameInfo> frames, Editor ed)
        {
            if (frames == null || frames.Count == 0) return;
            
            ed.WriteMessage($"\n\n=== ПОРЯДОК НУМЕРАЦИИ ЛИСТОВ (всего {frames.Count}) ===");
            for (int i = 0; i < frames.Count; i++)
            {
                var f = frames[i];
                double cx = (f.MinPoint.X + f.MaxPoint.X) / 2;
                double cy = (f.MinPoint.Y + f.MaxPoint.Y) / 2;
                // The sheet number is the list index plus one, so the printout follows the list's
                // given order.
                ed.WriteMessage($"\n  Лист #{i + 1}: CenterX={cx:F0}, CenterY={cy:F0}, MinX={f.MinPoint.X:F2}, MinY={f.MinPoint.Y:F2} [{f.FormatName}]");
            }
            ed.WriteMessage("\n");
        }
        
        public void LogNumberingSettings(StampParameters stampParams, Editor ed)
        {
            ed.WriteMessage($"\n\n=== НАСТРОЙКИ НУМЕРАЦИИ ===");
            // The raw strings are printed, so an unrecognized value shows as typed even though
            // sorting used the default branch.
            ed.WriteMessage($"\n  По горизонтали: {stampParams.HorizontalDirection}");
            ed.WriteMessage($"\n  По вертикали: {stampParams.VerticalDirection}");
        }
    }
}
