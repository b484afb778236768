/*
 * A modal choice shown when a drawing's scale is unknown. It lets the user pick between choosing a
 * scale from a list and measuring two points. Each option is a large button with a grey
 * description under it, built by CreateOption and placed side by side in a two-column table. A
 * click records the choice in SelectedMode, sets DialogResult to OK and closes. Closing the dialog
 * any other way leaves DialogResult not OK and SelectedMode unset, so callers should check
 * DialogResult first.
 */
using System.Drawing;
using System.Windows.Forms;

namespace FindListPlugin.UI
{
    public class ScaleDetectionDialog : Form
    {
        /// <summary>
        /// This is meaningful only after DialogResult is OK; otherwise it keeps the enum's default
        /// value.
        /// </summary>
        public ScaleDetectionMode SelectedMode { get; private set; }

        public ScaleDetectionDialog()
        {
            InitializeLayout();
        }

        private void InitializeLayout()
        {
            Text = "Масштаб чертежа не определён";
            // GrowAndShrink sizes the form to its content. The minimum width keeps both option
            // columns wide enough, and a minimum height of 0 lets the height follow the text.
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;
            MinimumSize = new Size(540, 0);
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;

            // The outer table has two auto-sized rows: the question on top and the options row
            // below.
            var main = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Padding = new Padding(16),
                RowCount = 2,
                ColumnCount = 1
            };
            main.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            main.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            main.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            var label = new Label
            {
                Text = "Для поиска рамок необходимо знать масштаб чертежа.\n" +
                       "Как вы хотите его определить?",
                Font = new Font(Font.FontFamily, 9f),
                AutoSize = true,
                Margin = new Padding(0, 0, 0, 12)
            };

            // Two 50% columns give both options equal width whatever their text length.
            var options = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                ColumnCount = 2,
                RowCount = 1
            };
            options.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            options.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            options.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            // The right margin of 6 here and the left margin of 6 on the other option make a
            // 12-pixel gap between the columns.
            var manual = CreateOption(
                "Выбрать вручную",
                "Выберите масштаб из списка\n(1:1, 1:50, 1:100 ...)",
                primary: false,
                margin: new Padding(0, 0, 6, 0));
            // Setting DialogResult before Close makes ShowDialog return OK with SelectedMode
            // already set.
            manual.Button.Click += (s, e) =>
            {
                SelectedMode = ScaleDetectionMode.Manual;
                DialogResult = DialogResult.OK;
                Close();
            };

            // Marked primary, so it is drawn as the highlighted default choice.
            var measure = CreateOption(
                "Определить по двум точкам",
                "Кликните две точки на одной стороне\nлиста — масштаб определится автоматически",
                primary: true,
                margin: new Padding(6, 0, 0, 0));
            measure.Button.Click += (s, e) =>
            {
                SelectedMode = ScaleDetectionMode.Measure;
                DialogResult = DialogResult.OK;
                Close();
            };

            options.Controls.Add(manual.Panel, 0, 0);
            options.Controls.Add(measure.Panel, 1, 0);

            main.Controls.Add(label, 0, 0);
            main.Controls.Add(options, 0, 1);

            Controls.Add(main);
        }

        /// <summary>
        /// Bundles the option's container with its button, so the caller can place the panel and
        /// wire the click separately.
        /// </summary>
        private struct OptionControls
        {
            public TableLayoutPanel Panel;
            public Button Button;
        }

        /// <summary>
        /// Builds a one-column, two-row table with the button on top and the description below. Its
        /// fonts use the form's font family at fixed sizes.
        /// </summary>
        private OptionControls CreateOption(string buttonText,
                                            string descText,
                                            bool primary,
                                            Padding margin)
        {
            var panel = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                ColumnCount = 1,
                RowCount = 2,
                Margin = margin
            };
            panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            panel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            panel.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            // MinimumSize height 64 keeps both buttons equally tall, and Dock Fill stretches them
            // to the column width.
            var button = new Button
            {
                Text = buttonText,
                Dock = DockStyle.Fill,
                MinimumSize = new Size(0, 64),
                Font = primary
                    ? new Font(Font.FontFamily, 9f, FontStyle.Bold)
                    : new Font(Font.FontFamily, 9f),
                Margin = new Padding(0, 0, 0, 6)
            };

            // Flat style with no border lets the blue fill and white text show as a solid block.
            if (primary)
            {
                button.BackColor = Color.FromArgb(0, 120, 212);
                button.ForeColor = Color.White;
                button.FlatStyle = FlatStyle.Flat;
                button.FlatAppearance.BorderSize = 0;
            }

            // Docked to the top and centred, so the description lines up under the button it
            // explains.
            var description = new Label
            {
                Text = descText,
                Font = new Font(Font.FontFamily, 8f),
                ForeColor = Color.Gray,
                AutoSize = true,
                Dock = DockStyle.Top,
                TextAlign = ContentAlignment.MiddleCenter,
                Margin = new Padding(0)
            };

            panel.Controls.Add(button, 0, 0);
            panel.Controls.Add(description, 0, 1);

            return new OptionControls { Panel = panel, Button = button };
        }
    }
}
