/*
 * Checks layout creation from frames through the Acad harness, whose Run executes the queued chain
 * of steps. It covers layout naming and order, paper, rotation and viewport, and GOST title block
 * tables in add and edit mode. It also covers the dialog for frames with no matching paper,
 * cancelling between steps, and deleting generated layouts. Tests that change the static
 * CurrentConfig restore it in a finally block.
 */
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using FindFramesPlugin;
using FindFramesPlugin.Models;
using FindListPlugin.UI;
using Xunit;

namespace FindListPlugin.Tests
{
    /// <summary>Листы по рамкам (FINDANDCREATELAYOUTS → FFSTEP → FFFINALIZE), бумага, отмена, удаление.</summary>
    public class LayoutTests
    {
        /// <summary>
        /// Skips viewport number 1, which in AutoCAD is the layout's own paper space viewport;
        /// Single fails unless exactly one other viewport exists.
        /// </summary>
        private static Viewport FrameViewport(Layout layout) =>
            Acad.Get<BlockTableRecord>(layout.BlockTableRecordId).Cast<ObjectId>().Select(Acad.Get<DBObject>).OfType<Viewport>().Single(v => v.Number != 1);

        [Fact]
        public void FindAndCreateLayouts_MakesLayoutPerFrameWithPaperViewportAndNumbering()
        {
            var doc = Acad.Open("frames.txt", 10);
            // The A4 frame lies above the A3 one (its Y starts at 4000), so it gets the first
            // number.
            string output = Acad.Run("FINDANDCREATELAYOUTS");

            Assert.Contains("Готово!\n\nНайдено рамок: 2\nСоздано листов: 2", output);
            // Сверху вниз, слева направо: верхняя рамка A4 — первый лист
            Assert.Equal(new[] { "Model", "01_ПР-02", "02_План этажа" }, Acad.LayoutNames(doc.Database));

            var a4 = Acad.Layout("01_ПР-02");
            Assert.Equal("DWG To PDF.pc3", a4.PlotConfigurationName);
            Assert.Equal("ISO_full_bleed_A4_(297.00_x_210.00_MM)", a4.CanonicalMediaName);
            // The portrait A4 frame goes on paper listed as 297 x 210 and is rotated 90 degrees;
            // the landscape A3 frame below it needs no rotation.
            Assert.Equal(PlotRotation.Degrees090, a4.PlotRotation);
            Assert.Equal("monochrome.ctb", a4.CurrentStyleSheet);
            var vp = FrameViewport(a4);
            Assert.Equal(210, vp.Width, 6);
            Assert.Equal(297, vp.Height, 6);
            // The viewport has the sheet size in mm at scale 0.1 = 1/10 and is centred on the
            // frame: X 0 + 2100 / 2 = 1050, Y 4000 + 2970 / 2 = 5485.
            Assert.Equal(0.1, vp.CustomScale, 6);
            Assert.Equal(1050, vp.ViewCenter.X, 6);
            Assert.Equal(5485, vp.ViewCenter.Y, 6);

            var a3 = Acad.Layout("02_План этажа");
            Assert.Equal("ISO_full_bleed_A3_(420.00_x_297.00_MM)", a3.CanonicalMediaName);
            Assert.Equal(PlotRotation.Degrees000, a3.PlotRotation);
            Assert.Equal(420, FrameViewport(a3).Width, 6);

            // Повторный запуск не затирает листы: имена получают суффикс
            Acad.Run("FINDANDCREATELAYOUTS");
            Assert.Contains("01_ПР-02_1", Acad.LayoutNames(doc.Database));
        }

        [Fact]
        public void TitleBlocks_AddMode_CreatesGostTablesFilledAndNumbered()
        {
            var doc = Acad.Open("frames.txt", 10);
            var config = Commands.CurrentConfig;
            config.EditStamp = true;
            config.StampParams = new StampParameters { ProjectCode = "ШФ-100", Organization = "ООО Проект", Stage = "РД", Date = "12.26" };
            config.StampParams.Signatures[0].Position = "Разраб.";
            config.StampParams.Signatures[0].Name = "Иванов";
            try
            {
                Acad.Run("FINDANDCREATELAYOUTS");
            }
            finally
            {
                config.EditStamp = false;
                config.StampParams = new StampParameters();
            }

            var tables = Acad.ModelSpace<Table>(doc.Database);
            Assert.Equal(2, tables.Count);
            // Штамп рамки A4 (лист 1 из 2): левый верхний угол = (MaxX − 190·s, MinY + 60·s)
            var stamp = tables.Single(t => t.Position.X == 2100 - 1900);
            Assert.Equal(4000 + 600, stamp.Position.Y, 6);
            Assert.Equal(11, stamp.Rows.Count);
            Assert.Equal(10, stamp.Columns.Count);
            Assert.Equal(1850, stamp.Width, 6);
            Assert.Equal(550, stamp.Height, 6);
            Assert.Equal("ШФ-100", stamp.Cells[0, 6].TextString);
            Assert.Equal("ШФ-100", stamp.Cells[1, 9].TextString);
            Assert.Equal("ООО Проект", stamp.Cells[8, 7].TextString);
            Assert.Equal("Изм.", stamp.Cells[4, 0].TextString);
            Assert.Equal("Разраб.", stamp.Cells[5, 0].TextString);
            Assert.Equal("Иванов", stamp.Cells[5, 2].TextString);
            Assert.Equal("12.26", stamp.Cells[5, 5].TextString);
            Assert.Equal("РД", stamp.Cells[6, 7].TextString);
            // The A4 frame gets sheet 1 of 2 because its layout comes first; the A3 stamp gets 2.
            Assert.Equal("1", stamp.Cells[6, 8].TextString);
            Assert.Equal("2", stamp.Cells[6, 9].TextString);
            // 3.5 mm text times scale 10.
            Assert.Equal(35, stamp.Cells[6, 8].TextHeight.Value, 6);
            Assert.Equal("2", tables.Single(t => t != stamp).Cells[6, 8].TextString);
        }

        [Fact]
        public void TitleBlocks_EditMode_FillsTableAlreadyInDrawingKeepingFormatting()
        {
            // stamp-edit.txt already holds a title block table, which edit mode fills instead of
            // adding a new one.
            var doc = Acad.Open("stamp-edit.txt", 10);
            var config = Commands.CurrentConfig;
            config.EditStamp = true;
            config.StampParams = new StampParameters { Mode = StampMode.Edit, ProjectCode = "ШФ-200" };
            try
            {
                Acad.Run("FINDANDCREATELAYOUTS");
            }
            finally
            {
                config.EditStamp = false;
                config.StampParams = new StampParameters();
            }

            var stamp = Acad.ModelSpace<Table>(doc.Database).Single();
            // The new code is written inside the cell's existing inline font format, and the
            // table's size and position stay as they were.
            Assert.Equal(@"{\fArial;ШФ-200}", stamp.Cells[0, 6].TextString);
            Assert.Equal("1", stamp.Cells[6, 8].TextString);
            Assert.Equal("1", stamp.Cells[6, 9].TextString);
            Assert.Equal(550, stamp.Height, 6);
            Assert.Equal(600, stamp.Position.Y, 6);
        }

        [Fact]
        public void PaperMissingForFrame_IsReportedInMismatchDialog()
        {
            var doc = Acad.Open("paper.txt", 10);
            string[] rows = null;
            PaperMismatchDialog shown = null;
            Acad.OnDialog<PaperMismatchDialog>(d =>
            {
                shown = d;
                rows = Acad.AllControls(d).OfType<System.Windows.Forms.ListView>().Single().Items
                    .Cast<System.Windows.Forms.ListViewItem>()
                    .Select(i => string.Join(";", i.SubItems.Cast<System.Windows.Forms.ListViewItem.ListViewSubItem>().Select(s => s.Text)))
                    .ToArray();
                d.Close();
            });
            Acad.Run("FINDANDCREATELAYOUTS");

            // paper.txt has A3x3 and A4x3 frames. A3x3 gets user-defined paper 891 x 420 (3 x 297
            // by 420), but no paper is found for 297 x 630 (3 x 210). Only that frame is listed,
            // and its layout is still made.
            Assert.Equal(new[] { "Лист_02_A4x3;A4x3;297x630;не найдена;—" }, rows);
            Assert.Equal("UserDefinedMetric_(891.00_x_420.00_MM)", Acad.Layout("Лист_01_A3x3").CanonicalMediaName);
            Assert.Contains("Лист_02_A4x3", Acad.LayoutNames(doc.Database));
            Assert.True(shown.IsDisposed);

            // Лист с тем же именем уже есть: в списке — имя созданного листа
            Acad.OnDialog<PaperMismatchDialog>(d =>
            {
                rows = Acad.AllControls(d).OfType<System.Windows.Forms.ListView>().Single().Items
                    .Cast<System.Windows.Forms.ListViewItem>().Select(i => i.Text).ToArray();
                d.Close();
            });
            Acad.Run("FINDANDCREATELAYOUTS");
            Assert.Equal(new[] { "Лист_02_A4x3_1" }, rows);
        }

        [Fact]
        public void Cancel_InProgressDialogBetweenSteps_StopsTheChain()
        {
            var doc = Acad.Open("frames.txt", 10);
            bool clicked = false;
            // The cancel button is clicked once, in the first betweenSteps call, before any queued
            // step runs. The output then reports cancellation at step 2 of 2 with one layout made.
            string output = Acad.Run("FINDANDCREATELAYOUTS", betweenSteps: () =>
            {
                if (!clicked)
                {
                    clicked = true;
                    Acad.Click(Commands.CurrentProgressDialog, "Отменить (ESC)");
                }
            });
            // Called before any assertion can fail, so the cancellation is reset even when this
            // test fails.
            Commands.ResetCancellation();

            Assert.Contains("Операция отменена пользователем на шаге 2/2.", output);
            Assert.Contains("Операция отменена!\n\nНайдено рамок: 2\nСоздано листов: 1", output);
            Assert.Equal(new[] { "Model", "01_ПР-02" }, Acad.LayoutNames(doc.Database));
        }

        [Fact]
        public void DeleteGeneratedLayouts_AsksAndDeletesOnlyMadeLayouts()
        {
            var doc = Acad.Open("layouts.txt");

            // layouts.txt has four layouts, two of them generated. An empty answer declines, 'Да'
            // deletes only the two generated ones, and a third run with no answers finds none to
            // delete.
            Assert.Contains("Операция отменена.", Acad.Run("DELETEGENERATEDLAYOUTS", new[] { "" }));
            Assert.Equal(4, Acad.LayoutNames(doc.Database).Count);

            string output = Acad.Run("DELETEGENERATEDLAYOUTS", new[] { "Да" });
            Assert.Contains("Удалено листов: 2 из 2", output);
            Assert.Equal(new[] { "Model", "Мой лист" }, Acad.LayoutNames(doc.Database));

            Assert.Contains("Нет сгенерированных листов для удаления.", Acad.Run("DELETEGENERATEDLAYOUTS"));
        }
    }
}
