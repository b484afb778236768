/*
 * Checks the FINDFRAMES command end to end through the Acad harness. It covers the frame report at
 * a saved scale, a frame inside a dynamic block, and a search limited to two picked corners. It
 * also checks loading a saved scale on activation, and measuring or refusing a scale when none is
 * stored.
 */
using System.Windows.Forms;
using FindFramesPlugin;
using FindFramesPlugin.Services;
using FindListPlugin.UI;
using Xunit;

namespace FindListPlugin.Tests
{
    /// <summary>Поиск рамок, масштаб чертежа и область поиска.</summary>
    public class FrameTests
    {
        [Fact]
        public void FindFrames_ReportsFormatOrientationAndCode_OrSaysNoneFound()
        {
            // Scale 10 is saved first, so no scale dialog appears; an A3 frame of 420 by 297 mm
            // then measures 4200 by 2970.
            Acad.Open("frames.txt", 10);
            string output = Acad.Run("FINDFRAMES");

            Assert.Contains("=== Найдено рамок: 2 ===", output);
            Assert.Contains("[A3] Рамка_A3\n    Размер: 4200 x 2970\n    Ориентация: Альбомная\n    Шифр: ПР-01", output);
            // Height above width makes the 2100 by 2970 frame portrait.
            Assert.Contains("[A4] Рамка_A4\n    Размер: 2100 x 2970\n    Ориентация: Книжная\n    Шифр: ПР-02", output);

            Acad.Open("layouts.txt", 10);
            Assert.Contains("Рамки не найдены, попробуйте изменить масштаб.", Acad.Run("FINDFRAMES"));
        }

        [Fact]
        public void FindFrames_FindsFrameInsideDynamicBlock()
        {
            Acad.Open("dynamic.txt", 10);
            string output = Acad.Run("FINDFRAMES");

            Assert.Contains("=== Найдено рамок: 1 ===", output);
            Assert.Contains("[A3] Рамка_дин (динамический блок)", output);
        }

        [Fact]
        public void SelectedArea_SearchesOnlyInsideTwoCorners()
        {
            Acad.Open("frames.txt", 10);
            // CurrentConfig is static, so the finally restores whole-drawing mode for the tests
            // that follow.
            Commands.CurrentConfig.SearchAreaMode = "SelectedArea";
            try
            {
                // The box from -100,-100 to 5000,3500 holds the A3 frame but not the A4 one, which
                // spans Y 4000 to 6970 in this drawing.
                string output = Acad.Run("FINDFRAMES", new[] { "-100,-100", "5000,3500" });

                Assert.Contains("=== Найдено рамок: 1 ===", output);
                Assert.Contains("[A3] Рамка_A3", output);
                Assert.DoesNotContain("[A4]", output);

                // With no answers the corner prompt gets nothing and the search stops.
                Assert.Contains("Поиск отменен.", Acad.Run("FINDFRAMES"));
            }
            finally
            {
                Commands.CurrentConfig.SearchAreaMode = "WholeDrawing";
            }
        }

        [Fact]
        public void ScaleSavedForDrawing_IsLoadedOnActivation()
        {
            Acad.Open("frames.txt", 50);
            // Opening activates the new document, which loads the scale stored for that copy; a
            // copy without a stored scale gives 0.
            Assert.Equal(50, Commands.CurrentConfig.SelectedScale);

            Acad.Open("frames.txt");
            Assert.Equal(0, Commands.CurrentConfig.SelectedScale);
        }

        [Fact]
        public void ScaleNotSet_MeasuredByTwoClicks_IsConfirmedAndSavedForDrawing()
        {
            var doc = Acad.Open("frames.txt");
            ScaleDetectionDialog shown = null;
            Acad.OnDialog<ScaleDetectionDialog>(d =>
            {
                shown = d;
                Acad.Click(d, "Определить по двум точкам");
            });
            Acad.AnswerMessageBox(DialogResult.Yes);
            // The watcher chooses measuring and the message box is answered Yes. Two clicks 4200
            // apart match the A3 long side of 420 mm, which gives 1:10.
            string output = Acad.Run("FINDFRAMES", new[] { "0,0", "4200,0" });

            Assert.Contains("Масштаб установлен: 1:10", output);
            Assert.Contains("=== Найдено рамок: 2 ===", output);
            Assert.Equal(10, DrawingScaleStorage.Load(doc.Database.Filename));
            Assert.True(shown.IsDisposed);

            // Сторона A4 при 1:2.5 — масштаб не округляется
            doc = Acad.Open("frames.txt");
            Acad.OnDialog<ScaleDetectionDialog>(d => Acad.Click(d, "Определить по двум точкам"));
            Acad.AnswerMessageBox(DialogResult.Yes);
            // 742.5 / 297 = 2.5 against the A4 long side, and the scale is kept as 2.5 rather than
            // rounded.
            Assert.Contains("Масштаб установлен: 1:2.5", Acad.Run("FINDFRAMES", new[] { "0,0", "742.5,0" }));
            Assert.Equal(2.5, DrawingScaleStorage.Load(doc.Database.Filename));
        }

        [Fact]
        public void ScaleNotSet_ManualChoiceOrBadClicks_StopTheCommand()
        {
            var doc = Acad.Open("frames.txt");
            Acad.OnDialog<ScaleDetectionDialog>(d => Acad.Click(d, "Выбрать вручную"));
            Assert.Contains("Выберите масштаб в панели 'Масштаб поиска'", Acad.Run("FINDFRAMES"));

            Acad.OnDialog<ScaleDetectionDialog>(d => Acad.Click(d, "Определить по двум точкам"));
            // A corner-to-corner diagonal does not lie along one sheet side.
            Assert.Contains("Клик не по стороне листа", Acad.Run("FINDFRAMES", new[] { "0,0", "4200,2970" }));

            Acad.OnDialog<ScaleDetectionDialog>(d => Acad.Click(d, "Определить по двум точкам"));
            Assert.Contains("Не удалось определить масштаб", Acad.Run("FINDFRAMES", new[] { "0,0", "1.5,0" }));

            // None of the three tries sets a scale or stores one, so Load returns null.
            Assert.Equal(0, Commands.CurrentConfig.SelectedScale);
            Assert.Null(DrawingScaleStorage.Load(doc.Database.Filename));
        }
    }
}
