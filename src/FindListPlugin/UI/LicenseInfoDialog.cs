/*
 * A read-only dialog shows whether a license is stored and whether the server confirms it, along
 * with the masked key and the activation date. The state is loaded once in the constructor.
 * GetLicenseInfo reads the local file. Only when a license is stored does HasValidLicense make a
 * network call, so opening the dialog can wait up to the request timeout.
 */
using System.Drawing;
using System.Windows.Forms;
using FindListPlugin.Licensing;

namespace FindListPlugin.UI
{
    public class LicenseInfoDialog : Form
    {
        private readonly LicenseManager _licenseManager;

        private Label _statusLabel;
        private Label _keyLabel;
        private Label _dateLabel;
        private Button _closeButton;

        public LicenseInfoDialog(LicenseManager licenseManager)
        {
            _licenseManager = licenseManager;
            InitializeComponents();
            // This must follow InitializeComponents, because it writes to the labels created
            // there.
            ShowLicenseState();
        }

        private void InitializeComponents()
        {
            Text = "Информация о лицензии";
            Size = new Size(450, 200);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            MaximizeBox = false;
            MinimizeBox = false;

            _statusLabel = new Label
            {
                Location = new Point(20, 20),
                Size = new Size(400, 20),
                Font = new Font("Arial", 10, FontStyle.Bold)
            };
            Controls.Add(_statusLabel);

            _keyLabel = new Label
            {
                Location = new Point(20, 50),
                Size = new Size(400, 20)
            };
            Controls.Add(_keyLabel);

            _dateLabel = new Label
            {
                Location = new Point(20, 75),
                Size = new Size(400, 20)
            };
            Controls.Add(_dateLabel);

            _closeButton = new Button
            {
                Text = "Закрыть",
                Location = new Point(165, 115),
                Size = new Size(110, 30),
                DialogResult = DialogResult.OK
            };
            Controls.Add(_closeButton);

            AcceptButton = _closeButton;
            CancelButton = _closeButton;
        }

        private void ShowLicenseState()
        {
            LicenseInfo info = _licenseManager.GetLicenseInfo();
            if (info == null)
            {
                // With no stored license, the key and date labels stay empty and the server is not
                // contacted.
                _statusLabel.Text = "Лицензия не активирована";
                _statusLabel.ForeColor = Color.OrangeRed;
                return;
            }

            // The server's answer changes only the status line. The key and date from the local
            // file are shown even when the server does not confirm the license.
            if (_licenseManager.HasValidLicense())
            {
                _statusLabel.Text = "Лицензия действительна";
                _statusLabel.ForeColor = Color.Green;
            }
            else
            {
                _statusLabel.Text = "Лицензия не подтверждена сервером";
                _statusLabel.ForeColor = Color.OrangeRed;
            }

            _keyLabel.Text = $"Ключ: {info.Key}";
            // The date shows as day.month.year hours:minutes. "Unknown" appears when the stored
            // file lacks a parseable date.
            _dateLabel.Text = info.ActivatedAt.HasValue
                ? $"Дата активации: {info.ActivatedAt.Value:dd.MM.yyyy HH:mm}"
                : "Дата активации: неизвестна";
        }
    }
}
