/*
 * Tests for the services exposed as static members of Commands: layout naming, sheet ordering,
 * per-drawing scale storage, stamp table cell writes, stamp title lookup and paper choice. Tests
 * that need a drawing load a text fixture through Acad.Open and read entities back with
 * Acad.ModelSpace. Scale values saved in one call are read back by later calls, so that test saves
 * and clears only its own paths.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using FindFramesPlugin;
using FindFramesPlugin.Models;
using FindFramesPlugin.Services;
using Xunit;

namespace FindListPlugin.Tests
{
    /// <summary>Правила, на которых стоят команды: имена листов, нумерация, хранение масштаба, запись ячеек, бумага.</summary>
    public class RuleTests
    {
        /// <summary>
        /// Builds a 100 by 100 A4 frame at the given corner, so that only position differs between
        /// frames.
        /// </summary>
        private static FrameInfo Frame(double minX, double minY) =>
            new FrameInfo { MinPoint = new Point3d(minX, minY, 0), MaxPoint = new Point3d(minX + 100, minY + 100, 0), FormatName = "A4" };

        [Fact]
        public void LayoutName_FromSheetNameCodeOrFormat_CleanedAndShortened()
        {
            var service = Commands.LayoutService;

            // The sheet name wins over the code, ':', '/' and '?' become '_', the text is cut to
            // 30 characters, and the number is padded to two digits.
            Assert.Equal("03_Разрез 1_1 _ план_ очень длинн", service.GenerateLayoutName(
                new FrameInfo { SheetName = "Разрез 1:1 / план? очень длинное название листа", SheetCode = "К-1" }, 3));
            // Without a sheet name the code is used and the format is ignored.
            Assert.Equal("12_К-1", service.GenerateLayoutName(new FrameInfo { SheetCode = "К-1", FormatName = "A3" }, 12));
            Assert.Equal("07_АР_1_2", service.GenerateLayoutName(new FrameInfo { SheetCode = "АР:1/2" }, 7));
            // With neither name nor code the name falls back to "Лист_", the number and the
            // format.
            Assert.Equal("Лист_05_A3", service.GenerateLayoutName(new FrameInfo { FormatName = "A3" }, 5));
        }

        [Fact]
        public void SheetNumbering_FollowsChosenDirections()
        {
            // Four frames on the corners of a two-by-two grid, 5000 units apart.
            var frames = new List<FrameInfo> { Frame(0, 0), Frame(5000, 0), Frame(0, 5000), Frame(5000, 5000) };
            var service = Commands.SheetNumberingService;
            string order(string horizontal, string vertical) => string.Join(" ", service
                .SortFrames(frames, new StampParameters { HorizontalDirection = horizontal, VerticalDirection = vertical }, 10)
                .Select(f => $"{f.MinPoint.X},{f.MinPoint.Y}"));

            // TopToBottom starts with the row of larger Y, because Y grows upward in model space.
            Assert.Equal("0,5000 5000,5000 0,0 5000,0", order("LeftToRight", "TopToBottom"));
            Assert.Equal("5000,5000 0,5000 5000,0 0,0", order("RightToLeft", "TopToBottom"));
            Assert.Equal("0,0 5000,0 0,5000 5000,5000", order("LeftToRight", "BottomToTop"));
            Assert.Equal("5000,0 0,0 5000,5000 0,5000", order("RightToLeft", "BottomToTop"));

            // Низ рамок одного ряда чуть различается — ряд всё равно один, слева направо
            frames = new List<FrameInfo> { Frame(5000, 510), Frame(0, 490) };
            // Ordering by Y alone would put the frame at 510 first; here X decides within the row.
            Assert.Equal("0,490 5000,510", order("LeftToRight", "TopToBottom"));
        }

        [Fact]
        public void DrawingScaleStorage_KeepsEachDrawingPathApart()
        {
            // A Windows path with Cyrillic letters, a comma and spaces checks how the path is
            // turned into a key.
            string windowsPath = @"C:\Проекты\Дом А, 1.dwg";
            DrawingScaleStorage.Save(windowsPath, 2.5);
            DrawingScaleStorage.Save("/home/user/b.dwg", 100);

            // Loading by the upper-cased path still finds the value, so Windows-style paths match
            // without regard to case.
            Assert.Equal(2.5, DrawingScaleStorage.Load(windowsPath.ToUpperInvariant()));
            Assert.Equal(100, DrawingScaleStorage.Load("/home/user/b.dwg"));
            // Clearing one path leaves the value of the other path in place.
            DrawingScaleStorage.Clear(windowsPath);
            Assert.Null(DrawingScaleStorage.Load(windowsPath));
            Assert.Equal(100, DrawingScaleStorage.Load("/home/user/b.dwg"));
        }

        [Fact]
        public void StampCell_OutsideTable_IsNotWrittenAndSaysWhy()
        {
            var doc = Acad.Open("stamp-edit.txt");
            var table = Acad.ModelSpace<Table>(doc.Database).Single();
            var output = new StringWriter();
            var console = System.Console.Out;
            // The failure reason is checked on console output, so Console.Out is captured for the
            // two calls.
            System.Console.SetOut(output);
            try
            {
                // Row 11 lies outside the fixture's table, and the call returns false.
                Assert.False(Commands.StampTableService.TrySetTableCell(table, 11, 0, "X", "Поле", doc.Editor, 2.5, null));
                // Column 10 is out of range too, and the formatting-preserving variant refuses in
                // the same way.
                Assert.False(Commands.StampTableService.TrySetTableCellPreserveFormatting(table, 0, 10, "X", "Шифр", doc.Editor, 2.5, null));
            }
            finally
            {
                // Restoring in finally keeps a failed assertion from leaving the console
                // redirected.
                System.Console.SetOut(console);
            }
            // The message names the field label with its row and column and the AutoCAD error
            // status.
            Assert.Contains("Поле [11,0]", output.ToString());
            Assert.Contains("eInvalidIndex", output.ToString());
        }

        [Fact]
        public void StampTitle_IsFoundAndReplacedOnlyInTheFramesOwnTable()
        {
            var doc = Acad.Open("two-stamps.txt");
            // Sorting by X makes frames[0] the left frame and frames[1] the right one.
            var frames = Commands.FrameDetectionService.FindAllFrames(doc.Database, doc.Editor, 10).OrderBy(f => f.MinPoint.X).ToList();
            using (var tr = doc.Database.TransactionManager.StartTransaction())
            {
                ObjectId found = Commands.DataExtractionService.FindStampTable(frames[1], doc.Database, tr, doc.Editor, out _, out _, out string title);
                Assert.Equal(@"{\fArial;Второй}", title);
                // X = 7300 shows the table found belongs to the right frame.
                Assert.Equal(7300, ((Table)tr.GetObject(found, OpenMode.ForRead)).Position.X, 6);

                // A count of 1 means only the left frame's table was changed.
                Assert.Equal(1, Commands.DataExtractionService.ReplaceStampTitle(frames[0], doc.Database, tr, doc.Editor, "План"));
                tr.Commit();
            }
            // Cell [8,6] holds the title; the {\fArial;...} prefix is kept around the new text.
            var tables = Acad.ModelSpace<Table>(doc.Database).OrderBy(t => t.Position.X).Select(t => t.Cells[8, 6].TextString);
            Assert.Equal(new[] { @"{\fArial;План}", @"{\fArial;Второй}" }, tables);
        }

        [Fact]
        public void Media_ClosestBySizeInName_WithinFiveMillimetres()
        {
            var plotter = Commands.PlotterService;
            var media = plotter.GetAvailableMediaNames("DWG To PDF.pc3");

            // 297 by 423 matches ISO A3 420 by 297 with the sides swapped and 3 mm off.
            Assert.Equal("ISO_A3_(420.00_x_297.00_MM)", plotter.FindClosestMediaSize(media.Where(m => m.StartsWith("ISO_A")).ToList(), 297, 423));
            // No media lies within 5 mm of 297 by 630, so the result is null.
            Assert.Null(plotter.FindClosestMediaSize(media, 297, 630));
            Assert.Equal("DWG To PDF.pc3", plotter.FindBestPdfPlotter(plotter.GetAvailablePlotters()));
        }
    }
}
