/*
 * Checks the remaining commands through the Acad harness. It covers moving every text style, and
 * the texts, attributes and table cells that use them, to ISOCPEUR, plus a stamp parameters dialog
 * round trip. It also covers license activation refused by the local license server, stopping
 * scale loading after unload, and the ribbon handlers. Config changes are undone in finally
 * blocks.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.Windows;
using FindFramesPlugin;
using FindFramesPlugin.Models;
using FindListPlugin.Licensing;
using FindListPlugin.UI;
using Xunit;

namespace FindListPlugin.Tests
{
    /// <summary>Шрифты, параметры штампа, лицензия, кнопки ленты.</summary>
    public class OtherTests
    {
        [Fact]
        public void SetIsocpeur_ReplacesFontsOfStylesTextsAttributesMTextAndTableCells()
        {
            var doc = Acad.Open("fonts.txt");
            // fonts.txt has two styles to change; afterwards every style uses isocpeur.shx, and
            // each kind of text object points at the ISOCPEUR style.
            string output = Acad.Run("SETISOCPEUR");

            Assert.Contains("Изменено стилей: 2", output);
            var styleIds = Acad.Get<TextStyleTable>(doc.Database.TextStyleTableId).Cast<ObjectId>().ToList();
            Assert.All(styleIds.Select(Acad.Get<TextStyleTableRecord>), s => Assert.Equal("isocpeur.shx", s.FileName));
            var isocpeur = styleIds.Single(id => Acad.Get<TextStyleTableRecord>(id).Name == "ISOCPEUR");

            Assert.Equal(isocpeur, Acad.ModelSpace<DBText>(doc.Database).Single().TextStyleId);
            var mtext = Acad.ModelSpace<MText>(doc.Database).Single();
            Assert.Equal(isocpeur, mtext.TextStyleId);
            Assert.Equal("{Многострочный} текст", mtext.Contents);
            // Table derives from BlockReference, so tables are filtered out here.
            var insert = Acad.ModelSpace<BlockReference>(doc.Database).Single(b => !(b is Table));
            Assert.Equal(isocpeur, Acad.Get<AttributeReference>(insert.AttributeCollection.Cast<ObjectId>().Single()).TextStyleId);
            var attDef = Acad.Get<BlockTableRecord>(insert.BlockTableRecord).Cast<ObjectId>().Select(Acad.Get<DBObject>).OfType<AttributeDefinition>().Single();
            Assert.Equal(isocpeur, attDef.TextStyleId);
            var cell = Acad.ModelSpace<Table>(doc.Database).Single().Cells[0, 0];
            Assert.Equal(isocpeur, cell.TextStyleId);
            Assert.Equal("{Ячейка}", cell.TextString);
            Assert.Contains("Изменено таблиц (штампов): 1", output);

            // Повторная замена: таблица уже в нужном шрифте
            Assert.Contains("Изменено таблиц (штампов): 0", Acad.Run("SETISOCPEUR"));
        }

        [Fact]
        public void EditStampParameters_DialogSavesWhatItLoaded()
        {
            // The fields and a signature are filled in so that Describe captures a full set of
            // values, which the dialog must load and save back unchanged.
            var original = new StampParameters
            {
                Mode = StampMode.Edit,
                Organization = "ООО Тест",
                ProjectCode = "ШФ-1",
                Object = "Дом",
                Kit = "АР",
                Stage = "РД",
                Date = "11.26",
                SelectedFont = "GOST type A",
                EnableNumbering = false,
                HorizontalDirection = "RightToLeft",
                VerticalDirection = "BottomToTop",
                OrganizationTextHeight = 3.0,
                StageTextHeight = 5.0,
                SignatureHeadersTextHeight = 2.0,
                SignatureFieldsTextHeight = 2.2
            };
            original.Signatures[1].Position = "ГИП";
            original.Signatures[1].Name = "Петров";
            var config = Commands.CurrentConfig;
            config.StampParams = original;
            string before = Describe(original);
            try
            {
                // OK is pressed as soon as the dialog is shown, with nothing edited.
                Acad.OnDialog<StampParametersDialog>(d => d.DialogResult = DialogResult.OK);
                string output = Acad.Run("EDITSTAMPPARAMETERS");

                Assert.Contains("Параметры штампа сохранены", output);
                Assert.Equal(before, Describe(config.StampParams));
            }
            finally
            {
                config.StampParams = new StampParameters();
            }
        }

        /// <summary>
        /// Lists every public property by reflection, so new properties are compared automatically;
        /// Signatures are compared as Position/Name pairs, and LastUsedScale is left out.
        /// </summary>
        private static string Describe(StampParameters p) =>
            string.Join("|", typeof(StampParameters).GetProperties().Where(x => x.Name != "Signatures" && x.Name != "LastUsedScale")
                .Select(x => $"{x.Name}={x.GetValue(p)}")
                .Concat(p.Signatures.Select(s => $"{s.Position}/{s.Name}")));

        [Fact]
        public void License_ActivationRefusedByServer_IsShownAndLicenseStaysInvalid()
        {
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "LicenseServer.exe");
            // Under Mono the exe runs through mono with its path quoted. The port is
            // Acad.LicensePort, the one FINDLIST_LICENSE_URL points at.
            bool mono = Type.GetType("Mono.Runtime") != null;
            var server = Process.Start(new ProcessStartInfo(mono ? "mono" : exe, (mono ? $"\"{exe}\" " : "") + Acad.LicensePort)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            });
            try
            {
                // Blocks until the server prints its first line, which it does only after its
                // listener has started.
                server.StandardOutput.ReadLine(); // сервер слушает
                string shown = null;
                LicenseActivationDialog activation = null;
                Acad.OnDialog<LicenseActivationDialog>(d =>
                {
                    activation = d;
                    // Types a key, clicks activate and reads the labels while the dialog is still
                    // open, then closes it.
                    Acad.AllControls(d).OfType<TextBox>().Single().Text = "AAAA-BBBB-CCCC";
                    Acad.Click(d, "Активировать");
                    shown = string.Join("\n", Acad.AllControls(d).OfType<Label>().Select(l => l.Text));
                    d.Close();
                });
                string output = Acad.Run("ACTIVATELICENSE");

                Assert.Contains("Лицензия отклонена", shown);
                Assert.DoesNotContain("успешно активирована", output);
                Assert.True(activation.IsDisposed);
                // A separate LicenseManager instance confirms that no valid license was kept after
                // the refusal.
                var manager = new LicenseManager("FindListPlugin", "YOUR_PLUGIN_ID", "https://license.example");
                Assert.False(manager.HasValidLicense());

                string info = null;
                LicenseInfoDialog infoDialog = null;
                Acad.OnDialog<LicenseInfoDialog>(d =>
                {
                    infoDialog = d;
                    info = string.Join("\n", Acad.AllControls(d).Select(c => c.Text));
                    d.Close();
                });
                Acad.Run("SHOWLICENSEINFO");
                Assert.Contains("не активирована", info);
                Assert.True(infoDialog.IsDisposed);
            }
            finally
            {
                // Killed even when an assertion fails, because the server otherwise loops until
                // its process ends.
                server.Kill();
            }
        }

        [Fact]
        public void Unload_StopsLoadingScaleOnDocumentActivation()
        {
            // The first open saves no scale. After Unload, opening a copy saved at 50 leaves the
            // scale at 0; after Initialize, the same kind of copy loads 50.
            Acad.Open("frames.txt", 0);
            Autodesk.AutoCAD.Runtime.ExtensionLoader.Unload();
            try
            {
                Acad.Open("frames.txt", 50);
                Assert.Equal(0, Commands.CurrentConfig.SelectedScale);
            }
            finally
            {
                // Initialize restores the handlers for the tests that follow.
                new Commands().Initialize();
            }
            Acad.Open("frames.txt", 50);
            Assert.Equal(50, Commands.CurrentConfig.SelectedScale);
        }

        [Fact]
        public void RibbonButtons_SendTheirCommands_CheckBoxHandsItselfIn()
        {
            Acad.Open("frames.txt", 10);
            // Execute only queues FINDFRAMES, so Run(null) runs the queued command without issuing
            // a command of its own.
            new FindFramesCommandHandler().Execute(null);
            Assert.Contains("=== Найдено рамок: 2 ===", Acad.Run(null));

            var checkBox = new RibbonCheckBox { IsChecked = true };
            RibbonCheckBox handed = null;
            // The handler passes the clicked check box itself to the callback.
            new RibbonCheckBoxCommandHandler(cb => handed = cb).Execute(checkBox);
            Assert.Same(checkBox, handed);
        }
    }
}
