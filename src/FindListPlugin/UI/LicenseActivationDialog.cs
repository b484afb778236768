/*
 * A modal form takes a license key and passes it to LicenseManager.Activate when the Activate
 * button or Enter is pressed. The server's message is shown in the status label. On failure the
 * form stays open for another attempt. On success it sets ActivationSuccessful, calls the plugin's
 * ribbon refresh and closes with DialogResult.OK. The Close button or Escape closes it with
 * Cancel.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using FindListPlugin.Licensing;

namespace FindListPlugin.UI
{
    public class LicenseActivationDialog : Form
    {
        private readonly LicenseManager _licenseManager;

        private TextBox _keyTextBox;
        private Button _activateButton;
        private Button _closeButton;
        private Label _statusLabel;

        /// <summary>
        /// This is set only on a successful activation, so it stays false when the user closes the
        /// form.
        /// </summary>
        public bool ActivationSuccessful { get; private set; }

        public LicenseActivationDialog(LicenseManager licenseManager)
        {
            _licenseManager = licenseManager;
            InitializeComponents();
        }

        private void InitializeComponents()
        {
            Text = "Активация лицензии";
            Size = new Size(450, 210);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            MaximizeBox = false;
            MinimizeBox = false;

            Controls.Add(new Label
            {
                Text = "Лицензионный ключ:",
                Location = new Point(20, 20),
                Size = new Size(400, 20)
            });

            _keyTextBox = new TextBox
            {
                Location = new Point(20, 45),
                Size = new Size(400, 23)
            };
            Controls.Add(_keyTextBox);

            _statusLabel = new Label
            {
                Text = "",
                Location = new Point(20, 75),
                Size = new Size(400, 40),
                ForeColor = Color.Gray
            };
            Controls.Add(_statusLabel);

            _activateButton = new Button
            {
                Text = "Активировать",
                Location = new Point(180, 125),
                Size = new Size(120, 30)
            };
            _activateButton.Click += ActivateButton_Click;
            Controls.Add(_activateButton);

            _closeButton = new Button
            {
                Text = "Закрыть",
                Location = new Point(310, 125),
                Size = new Size(110, 30),
                DialogResult = DialogResult.Cancel
            };
            Controls.Add(_closeButton);

            // Enter starts activation. Escape acts like Close, whose Cancel DialogResult closes
            // the form.
            AcceptButton = _activateButton;
            CancelButton = _closeButton;
        }

        private void ActivateButton_Click(object sender, EventArgs e)
        {
            _activateButton.Enabled = false;
            _statusLabel.ForeColor = Color.Gray;
            _statusLabel.Text = "Проверка ключа...";
            // Activate makes a blocking network call on the UI thread. Forcing a repaint makes the
            // "checking" text appear before that call rather than after it returns.
            _statusLabel.Refresh();

            LicenseActivationResult result = _licenseManager.Activate(_keyTextBox.Text);
            _statusLabel.Text = result.Message;
            // The button is re-enabled before the outcome is checked, so a rejected key can be
            // corrected and retried.
            _activateButton.Enabled = true;

            if (!result.Success)
            {
                _statusLabel.ForeColor = Color.OrangeRed;
                return;
            }

            _statusLabel.ForeColor = Color.Green;
            ActivationSuccessful = true;
            // This runs only after Activate has saved the license file, so anything it reads
            // already sees the new state.
            FindFramesPlugin.Commands.RefreshRibbon();
            DialogResult = DialogResult.OK;
            Close();
        }
    }
}
