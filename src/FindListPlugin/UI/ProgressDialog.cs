/*
 * A progress window for a long plugin operation that the worker can update from any thread.
 * SetMaximum, UpdateProgress and UpdateStatus marshal onto the UI thread when needed. Pressing Esc
 * or clicking the button runs a single cancellation path. That path sets IsCancelled and forwards
 * the request to Commands.RequestCancellation. Complete then turns the same button into a Close
 * button.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using FindFramesPlugin;

namespace FindListPlugin.UI
{
    public class ProgressDialog : Form
    {
        private Label titleLabel;
        private Label statusLabel;
        private Label warningLabel;
        private ProgressBar progressBar;
        private Button cancelButton;
        /// <summary>
        /// Set only by PerformCancellation and never reset. It is read through IsCancelled and by
        /// Complete to choose the final status colour.
        /// </summary>
        private bool cancelled = false;

        public bool IsCancelled => cancelled;

        /// <summary>
        /// maxValue becomes the progress bar's Maximum; SetMaximum can change it later once the
        /// real total is known.
        /// </summary>
        public ProgressDialog(string title, int maxValue)
        {
            InitializeComponents(title, maxValue);
        }

        private void InitializeComponents(string title, int maxValue)
        {
            Text = "Прогресс выполнения";
            Size = new Size(450, 210);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            MaximizeBox = false;
            MinimizeBox = false;
            // With no title-bar close box, the button is the only visible way out. It cancels
            // until Complete rewires it to close the window.
            ControlBox = false;
            TopMost = true;

            // KeyPreview lets the form see Esc before the focused control does, so Esc cancels
            // whichever control has focus.
            KeyPreview = true;
            KeyDown += ProgressDialog_KeyDown;

            titleLabel = new Label
            {
                Text = title,
                Location = new Point(20, 20),
                Size = new Size(400, 20),
                Font = new Font("Arial", 10, FontStyle.Bold)
            };
            Controls.Add(titleLabel);

            statusLabel = new Label
            {
                Text = "Инициализация...",
                Location = new Point(20, 50),
                Size = new Size(400, 20),
                ForeColor = Color.Gray
            };
            Controls.Add(statusLabel);

            warningLabel = new Label
            {
                Text = "Внимание! Плагин находит только замкнутые рамки!",
                Location = new Point(20, 75),
                Size = new Size(400, 20),
                Font = new Font("Arial", 9, FontStyle.Bold),
                ForeColor = Color.DarkOrange
            };
            Controls.Add(warningLabel);

            // Value starts at 0 and UpdateProgress caps it at Maximum.
            progressBar = new ProgressBar
            {
                Location = new Point(20, 105),
                Size = new Size(400, 23),
                Minimum = 0,
                Maximum = maxValue,
                Value = 0,
                Style = ProgressBarStyle.Blocks
            };
            Controls.Add(progressBar);

            cancelButton = new Button
            {
                Text = "Отменить (ESC)",
                Location = new Point(155, 140),
                Size = new Size(130, 30),
                DialogResult = DialogResult.Cancel
            };
            cancelButton.Click += CancelButton_Click;
            Controls.Add(cancelButton);
        }

        private void ProgressDialog_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Escape)
            {
                PerformCancellation();
                e.Handled = true;
            }
        }

        private void CancelButton_Click(object sender, EventArgs e)
        {
            PerformCancellation();
        }

        private void PerformCancellation()
        {
            // Esc and the button share this path, so repeated presses notify Commands only once.
            if (cancelled) return;

            cancelled = true;
            cancelButton.Enabled = false;
            cancelButton.Text = "Отменяется...";
            statusLabel.Text = "Операция отменяется... (ESC или кнопка)";
            statusLabel.ForeColor = Color.OrangeRed;

            // The dialog only forwards the request; the worker is expected to check and stop on
            // its own.
            Commands.RequestCancellation();
        }

        public void SetMaximum(int maxValue)
        {
            // A call from a worker thread is sent to the UI thread with a blocking Invoke before
            // touching the control.
            if (progressBar.InvokeRequired)
            {
                progressBar.Invoke(new Action(() => progressBar.Maximum = maxValue));
                return;
            }
            progressBar.Maximum = maxValue;
        }

        public void UpdateProgress(int current, string message = null)
        {
            if (progressBar.InvokeRequired)
            {
                // Values above Maximum are capped, e.g. Maximum 100 and current 150 set Value to
                // 100.
                progressBar.Invoke(new Action(() =>
                    progressBar.Value = Math.Min(current, progressBar.Maximum)));
            }
            else
            {
                progressBar.Value = Math.Min(current, progressBar.Maximum);
            }

            if (!string.IsNullOrEmpty(message))
                UpdateStatus(message);

            // Activating and raising the window on each update keeps it in front of the host
            // application. Exceptions are swallowed, e.g. if the form is disposed between the
            // check and Invoke.
            try
            {
                if (InvokeRequired)
                {
                    Invoke(new Action(() =>
                    {
                        if (!IsDisposed && Visible)
                        {
                            Activate();
                            BringToFront();
                        }
                    }));
                }
                else
                {
                    if (!IsDisposed && Visible)
                    {
                        Activate();
                        BringToFront();
                    }
                }
            }
            catch { }
        }

        public void UpdateStatus(string message)
        {
            if (statusLabel.InvokeRequired)
            {
                statusLabel.Invoke(new Action(() => statusLabel.Text = message));
                return;
            }
            statusLabel.Text = message;
        }

        /// <summary>
        /// Call this on the UI thread because it touches controls without marshaling. A cancelled
        /// run shows orange-red and a finished run shows green.
        /// </summary>
        public void Complete(string message)
        {
            statusLabel.Text = message;
            statusLabel.ForeColor = cancelled ? Color.OrangeRed : Color.Green;
            cancelButton.Text = "Закрыть";
            cancelButton.Enabled = true;
            // Unhooking the cancel handler means a click after completion only closes the window
            // and does not request cancellation again.
            cancelButton.Click -= CancelButton_Click;
            cancelButton.Click += (s, e) => Close();
        }
    }
}
