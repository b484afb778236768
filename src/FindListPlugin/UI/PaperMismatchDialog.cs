/*
 * A dialog lists layouts whose paper and frame sizes differ, with one row per PaperApplyResult. It
 * does not filter the list, so every result passed in becomes a row and the caller decides which
 * ones to include. The only button is OK, which Enter and Escape also trigger.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using FindFramesPlugin.Models;

namespace FindListPlugin.UI
{
    public class PaperMismatchDialog : Form
    {
        private ListView _listView;
        private Button _okButton;

        public PaperMismatchDialog(List<PaperApplyResult> results)
        {
            InitializeComponents();
            FillResults(results);
        }

        private void InitializeComponents()
        {
            Text = "Несовпадение бумаги и рамки";
            Size = new Size(760, 360);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            MaximizeBox = false;
            MinimizeBox = false;

            Controls.Add(new Label
            {
                Text = "Для этих листов бумага не совпадает с размером рамки:",
                Location = new Point(20, 15),
                Size = new Size(700, 20),
                Font = new Font("Arial", 9, FontStyle.Bold)
            });

            _listView = new ListView
            {
                Location = new Point(20, 40),
                Size = new Size(705, 230),
                View = View.Details,
                FullRowSelect = true,
                GridLines = true
            };
            _listView.Columns.Add("Лист", 170);
            _listView.Columns.Add("Формат", 70);
            _listView.Columns.Add("Рамка, мм", 90);
            _listView.Columns.Add("Бумага", 270);
            _listView.Columns.Add("Бумага, мм", 90);
            Controls.Add(_listView);

            _okButton = new Button
            {
                Text = "OK",
                Location = new Point(325, 280),
                Size = new Size(100, 30),
                DialogResult = DialogResult.OK
            };
            Controls.Add(_okButton);

            AcceptButton = _okButton;
            CancelButton = _okButton;
        }

        private void FillResults(List<PaperApplyResult> results)
        {
            foreach (var r in results)
            {
                // A null or empty media name means no paper was found. Both paper columns then
                // show placeholders instead of a name and zero sizes.
                bool hasPaper = !string.IsNullOrEmpty(r.AppliedMediaName);
                var item = new ListViewItem(r.LayoutName);
                item.SubItems.Add(r.FormatName);
                // F0 rounds to whole millimetres: a 420.4 x 297 frame shows as "420x297". Sizes
                // that differ by less than half a millimetre can therefore look equal in the list.
                item.SubItems.Add($"{r.FrameWidth:F0}x{r.FrameHeight:F0}");
                item.SubItems.Add(hasPaper ? r.AppliedMediaName : "не найдена");
                // Paper width and height are shown in the order they are stored in the result,
                // without swapping for orientation.
                item.SubItems.Add(hasPaper ? $"{r.AppliedPaperWidth:F0}x{r.AppliedPaperHeight:F0}" : "—");
                _listView.Items.Add(item);
            }
        }
    }
}
