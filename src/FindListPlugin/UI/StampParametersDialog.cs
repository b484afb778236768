/*
 * A fixed-size modal form that edits a caller's StampParameters object in place. The constructor
 * first builds every control at absolute coordinates, then copies the object's current values into
 * them. When the form closes with DialogResult.OK, OnFormClosing calls SaveParameters, which
 * writes the control values back into that same object; on any other result the object is left as
 * it was. Callers therefore read the results from the instance they passed in. The current search
 * scale is read from FindFramesPlugin.Commands.CurrentConfig both for a display label and for the
 * saved LastUsedScale.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using FindFramesPlugin.Models;

namespace FindListPlugin.UI
{
    public class StampParametersDialog : Form
    {
        /// <summary>
        /// Shared reference to the caller's parameters; LoadParameters reads from it and
        /// SaveParameters mutates it directly, so no copy is returned.
        /// </summary>
        private readonly StampParameters _parameters;

        private RadioButton rbModeEdit;
        private RadioButton rbModeAdd;
        private Button btnInfo;

        private TextBox txtOrganization;
        private TextBox txtProjectCode;
        private TextBox txtObject;
        private TextBox txtKit;
        private ComboBox cmbStage;
        private NumericUpDown numOrganizationHeight;
        private NumericUpDown numProjectCodeHeight;
        private NumericUpDown numObjectHeight;
        private NumericUpDown numKitHeight;
        private NumericUpDown numStageHeight;

        private NumericUpDown numSignatureHeadersHeight;
        private NumericUpDown numSignatureFieldsHeight;
        private Label lblCurrentScale;

        /// <summary>
        /// Six parallel rows: index i of cmbPositions and txtNames maps to Signatures[i] in both
        /// LoadParameters and SaveParameters.
        /// </summary>
        private ComboBox[] cmbPositions;
        private TextBox[] txtNames;
        private MaskedTextBox txtDate;

        private ComboBox cmbFont;

        private CheckBox chkEnableNumbering;
        private RadioButton rbHorizontalLeftToRight;
        private RadioButton rbHorizontalRightToLeft;
        private RadioButton rbVerticalTopToBottom;
        private RadioButton rbVerticalBottomToTop;
        private RadioButton rbPriorityHorizontal;
        private RadioButton rbPriorityVertical;

        private Button btnOK;
        private Button btnCancel;

        public StampParametersDialog(StampParameters parameters)
        {
            // InitializeComponents must run before LoadParameters, because LoadParameters writes
            // into the controls it creates.
            _parameters = parameters;
            InitializeComponents();
            LoadParameters();
        }

        private void InitializeComponents()
        {
            this.Text = "Параметры штампа";
            // The height of 980 is sized to fit the last row; yPos ends near 900 after all
            // sections, and the OK/Cancel buttons sit at that final yPos.
            this.Size = new Size(650, 980);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.StartPosition = FormStartPosition.CenterParent;

            // yPos is a running vertical cursor: each row is placed at the current yPos, which
            // then advances by rowHeight or a section-specific gap. Inserting a row means adding
            // its height here so every later control shifts down.
            int yPos = 20;
            int labelWidth = 150;
            int rowHeight = 30;
            int leftMargin = 20;

            // === РЕЖИМ РАБОТЫ ===
            Label lblMode = new Label { Text = "РЕЖИМ РАБОТЫ СО ШТАМПАМИ", Location = new Point(leftMargin, yPos), Width = 350, Font = new Font("Segoe UI", 9, FontStyle.Bold), ForeColor = Color.DarkBlue };
            this.Controls.Add(lblMode);
            
            // Placed three pixels above the heading's yPos so the 23-pixel button lines up
            // visually with the bold label text beside it.
            btnInfo = new Button { Text = "?", Location = new Point(leftMargin + 360, yPos - 3), Width = 28, Height = 23, Font = new Font("Segoe UI", 9, FontStyle.Bold), FlatStyle = FlatStyle.Standard };
            btnInfo.Click += BtnInfo_Click;
            this.Controls.Add(btnInfo);
            yPos += 25;

            // The group box makes the two mode radio buttons mutually exclusive, separate from the
            // numbering radio groups further down.
            GroupBox gbMode = new GroupBox { Location = new Point(leftMargin, yPos), Width = 540, Height = 55 };

            rbModeAdd = new RadioButton { Text = "Добавить табличные штампы", Location = new Point(10, 18), Width = 250, Checked = true };
            gbMode.Controls.Add(rbModeAdd);

            rbModeEdit = new RadioButton { Text = "Редактировать табличные штампы", Location = new Point(270, 18), Width = 260 };
            gbMode.Controls.Add(rbModeEdit);

            this.Controls.Add(gbMode);
            yPos += 65;

            // === ШАПКА ШТАМПА ===
            Label lblHeader = new Label { Text = "ОРГАНИЗАЦИЯ И ПРОЕКТ", Location = new Point(leftMargin, yPos), Width = 540, Font = new Font("Segoe UI", 9, FontStyle.Bold), ForeColor = Color.DarkBlue };
            this.Controls.Add(lblHeader);
            yPos += 25;

            Label lblOrg = new Label { Text = "Организация:", Location = new Point(leftMargin, yPos + 3), Width = labelWidth };
            this.Controls.Add(lblOrg);
            txtOrganization = new TextBox { Location = new Point(leftMargin + labelWidth + 10, yPos), Width = 330 };
            this.Controls.Add(txtOrganization);
            // Height spinners sit at leftMargin + labelWidth + 350 = 520 px, after the 330-wide
            // text box that starts at 180, and the "мм" label follows at 585. Setting Value
            // outside 0.5–10.0 makes NumericUpDown throw, so values loaded later must stay in that
            // range. The 2.5 default is always replaced in LoadParameters.
            numOrganizationHeight = new NumericUpDown { Location = new Point(leftMargin + labelWidth + 350, yPos), Width = 60, Minimum = 0.5M, Maximum = 10.0M, DecimalPlaces = 1, Increment = 0.1M, Value = 2.5M };
            this.Controls.Add(numOrganizationHeight);
            this.Controls.Add(new Label { Text = "мм", Location = new Point(leftMargin + labelWidth + 415, yPos + 3), Width = 30 });
            yPos += rowHeight;

            Label lblProjectCode = new Label { Text = "Шифр проекта:", Location = new Point(leftMargin, yPos + 3), Width = labelWidth };
            this.Controls.Add(lblProjectCode);
            txtProjectCode = new TextBox { Location = new Point(leftMargin + labelWidth + 10, yPos), Width = 330 };
            this.Controls.Add(txtProjectCode);
            numProjectCodeHeight = new NumericUpDown { Location = new Point(leftMargin + labelWidth + 350, yPos), Width = 60, Minimum = 0.5M, Maximum = 10.0M, DecimalPlaces = 1, Increment = 0.1M, Value = 2.5M };
            this.Controls.Add(numProjectCodeHeight);
            this.Controls.Add(new Label { Text = "мм", Location = new Point(leftMargin + labelWidth + 415, yPos + 3), Width = 30 });
            yPos += rowHeight;

            Label lblObj = new Label { Text = "Объект:", Location = new Point(leftMargin, yPos + 3), Width = labelWidth };
            this.Controls.Add(lblObj);
            txtObject = new TextBox { Location = new Point(leftMargin + labelWidth + 10, yPos), Width = 330 };
            this.Controls.Add(txtObject);
            numObjectHeight = new NumericUpDown { Location = new Point(leftMargin + labelWidth + 350, yPos), Width = 60, Minimum = 0.5M, Maximum = 10.0M, DecimalPlaces = 1, Increment = 0.1M, Value = 2.5M };
            this.Controls.Add(numObjectHeight);
            this.Controls.Add(new Label { Text = "мм", Location = new Point(leftMargin + labelWidth + 415, yPos + 3), Width = 30 });
            yPos += rowHeight;

            Label lblKit = new Label { Text = "Комплект:", Location = new Point(leftMargin, yPos + 3), Width = labelWidth };
            this.Controls.Add(lblKit);
            txtKit = new TextBox { Location = new Point(leftMargin + labelWidth + 10, yPos), Width = 330 };
            this.Controls.Add(txtKit);
            numKitHeight = new NumericUpDown { Location = new Point(leftMargin + labelWidth + 350, yPos), Width = 60, Minimum = 0.5M, Maximum = 10.0M, DecimalPlaces = 1, Increment = 0.1M, Value = 2.5M };
            this.Controls.Add(numKitHeight);
            this.Controls.Add(new Label { Text = "мм", Location = new Point(leftMargin + labelWidth + 415, yPos + 3), Width = 30 });
            yPos += rowHeight;

            Label lblStage = new Label { Text = "Стадия:", Location = new Point(leftMargin, yPos + 3), Width = labelWidth };
            this.Controls.Add(lblStage);
            // DropDownList limits the stage to the listed codes; the empty first item lets the
            // stage be left blank.
            cmbStage = new ComboBox { Location = new Point(leftMargin + labelWidth + 10, yPos), Width = 100, DropDownStyle = ComboBoxStyle.DropDownList };
            cmbStage.Items.AddRange(new object[] { "", "П", "РД", "Р", "ЭП", "ТП", "РП" });
            this.Controls.Add(cmbStage);
            // The stage row has a narrow combo box, so its height spinner sits closer, at offset
            // 120 instead of 350.
            numStageHeight = new NumericUpDown { Location = new Point(leftMargin + labelWidth + 120, yPos), Width = 60, Minimum = 0.5M, Maximum = 10.0M, DecimalPlaces = 1, Increment = 0.1M, Value = 3.5M };
            this.Controls.Add(numStageHeight);
            this.Controls.Add(new Label { Text = "мм", Location = new Point(leftMargin + labelWidth + 185, yPos + 3), Width = 30 });
            yPos += rowHeight + 15;

            // === ПОДПИСИ ===
            Label lblSignatures = new Label { Text = "ПОДПИСИ (6 пар)", Location = new Point(leftMargin, yPos), Width = 540, Font = new Font("Segoe UI", 9, FontStyle.Bold), ForeColor = Color.DarkBlue };
            this.Controls.Add(lblSignatures);
            yPos += 25;

            // The F0 format rounds the scale to a whole number, so a SelectedScale of 99.6 shows
            // as "1:100". LoadParameters sets this text again right after construction.
            lblCurrentScale = new Label { Text = $"Текущий масштаб поиска: 1:{FindFramesPlugin.Commands.CurrentConfig.SelectedScale:F0}", Location = new Point(leftMargin, yPos), Width = 540, Font = new Font("Segoe UI", 8.5f, FontStyle.Italic), ForeColor = Color.DarkGreen };
            this.Controls.Add(lblCurrentScale);
            yPos += 22;

            Label lblHeadersHeight = new Label { Text = "Высота заголовков (Изм., Кол.уч., Подпись, Дата):", Location = new Point(leftMargin, yPos + 3), Width = 350 };
            this.Controls.Add(lblHeadersHeight);
            numSignatureHeadersHeight = new NumericUpDown { Location = new Point(leftMargin + 360, yPos), Width = 60, Minimum = 0.5M, Maximum = 10.0M, DecimalPlaces = 1, Increment = 0.1M, Value = 1.8M };
            this.Controls.Add(numSignatureHeadersHeight);
            this.Controls.Add(new Label { Text = "мм", Location = new Point(leftMargin + 425, yPos + 3), Width = 30 });
            yPos += 28;

            Label lblFieldsHeight = new Label { Text = "Высота полей подписей (должности, фамилии, даты):", Location = new Point(leftMargin, yPos + 3), Width = 350 };
            this.Controls.Add(lblFieldsHeight);
            numSignatureFieldsHeight = new NumericUpDown { Location = new Point(leftMargin + 360, yPos), Width = 60, Minimum = 0.5M, Maximum = 10.0M, DecimalPlaces = 1, Increment = 0.1M, Value = 1.8M };
            this.Controls.Add(numSignatureFieldsHeight);
            this.Controls.Add(new Label { Text = "мм", Location = new Point(leftMargin + 425, yPos + 3), Width = 30 });
            yPos += 35;

            this.Controls.Add(new Label { Text = "Должность", Location = new Point(leftMargin, yPos), Width = 160, Font = new Font("Segoe UI", 8.5f, FontStyle.Bold) });
            this.Controls.Add(new Label { Text = "Фамилия", Location = new Point(leftMargin + 180, yPos), Width = 150, Font = new Font("Segoe UI", 8.5f, FontStyle.Bold) });
            yPos += 22;

            cmbPositions = new ComboBox[6];
            txtNames = new TextBox[6];

            // These are only suggestions: every row gets the same list, and the loaded or typed
            // text is what is saved.
            string[] defaultPositions = { "Разраб.", "Проверил", "Утвердил", "ГИП", "ГАП", "Н.Контр." };

            for (int i = 0; i < 6; i++)
            {
                // DropDown style (not DropDownList) allows free text, so a position outside
                // defaultPositions can be typed and saved.
                cmbPositions[i] = new ComboBox { Location = new Point(leftMargin, yPos), Width = 160, DropDownStyle = ComboBoxStyle.DropDown };
                cmbPositions[i].Items.AddRange(defaultPositions);
                // Opens the list as soon as the box gains focus, for example by Tab. The
                // DroppedDown check avoids setting it again while the list is already open.
                cmbPositions[i].GotFocus += delegate(object sender, EventArgs args) {
                    ComboBox cb = sender as ComboBox;
                    if (cb != null && !cb.DroppedDown) cb.DroppedDown = true;
                };
                this.Controls.Add(cmbPositions[i]);

                txtNames[i] = new TextBox { Location = new Point(leftMargin + 180, yPos), Width = 240 };
                this.Controls.Add(txtNames[i]);

                yPos += 32;
            }
            yPos += 10;

            Label lblDate = new Label { Text = "Дата (мм.гг):", Location = new Point(leftMargin, yPos + 3), Width = labelWidth };
            this.Controls.Add(lblDate);
            // The mask "00.00" accepts only digits, and IncludeLiterals keeps the dot in Text, so
            // typing 1234 yields "12.34" in _parameters.Date.
            txtDate = new MaskedTextBox { Location = new Point(leftMargin + labelWidth + 10, yPos), Width = 60, Mask = "00.00", TextMaskFormat = MaskFormat.IncludeLiterals };
            this.Controls.Add(txtDate);
            yPos += rowHeight;

            Label lblFont = new Label { Text = "Шрифт штампа:", Location = new Point(leftMargin, yPos + 3), Width = labelWidth };
            this.Controls.Add(lblFont);
            cmbFont = new ComboBox { Location = new Point(leftMargin + labelWidth + 10, yPos), Width = 200, DropDownStyle = ComboBoxStyle.DropDownList };
            // The font is stored as the selected item's string. LoadParameters matches a stored
            // name against these exact strings, so renaming an entry makes previously saved names
            // fall back to index 0.
            cmbFont.Items.AddRange(new object[] { "ISOCPEUR", "ISOCPEUR.shx", "GOST type A", "GOST type B", "Сев_зап", "GOST Common", "Arial", "Times New Roman" });
            this.Controls.Add(cmbFont);
            yPos += rowHeight + 15;

            // === НУМЕРАЦИЯ ===
            Label lblNumbering = new Label { Text = "НУМЕРАЦИЯ ЛИСТОВ", Location = new Point(leftMargin, yPos), Width = 540, Font = new Font("Segoe UI", 9, FontStyle.Bold), ForeColor = Color.DarkBlue };
            this.Controls.Add(lblNumbering);
            yPos += 25;

            // The Checked = true defaults here and on the radio buttons below only last until
            // LoadParameters overwrites them.
            chkEnableNumbering = new CheckBox { Text = "Включить нумерацию листов", Location = new Point(leftMargin, yPos), Width = 400, Checked = true };
            this.Controls.Add(chkEnableNumbering);
            yPos += rowHeight + 10;

            // === НАПРАВЛЕНИЕ ОБХОДА ===
            Label lblDirection = new Label { Text = "Обход нумерации:", Location = new Point(leftMargin, yPos), Width = 440, Font = new Font("Segoe UI", 8.5f, FontStyle.Bold) };
            this.Controls.Add(lblDirection);
            yPos += 20;

            // Each axis has its own group box so that one horizontal and one vertical direction
            // can be checked independently.
            GroupBox gbHorizontal = new GroupBox { Text = "По горизонтали", Location = new Point(leftMargin, yPos), Width = 200, Height = 70 };
            rbHorizontalLeftToRight = new RadioButton { Text = "Слева направо", Location = new Point(10, 20), Width = 180, Checked = true };
            gbHorizontal.Controls.Add(rbHorizontalLeftToRight);
            rbHorizontalRightToLeft = new RadioButton { Text = "Справа налево", Location = new Point(10, 40), Width = 180 };
            gbHorizontal.Controls.Add(rbHorizontalRightToLeft);
            this.Controls.Add(gbHorizontal);

            GroupBox gbVertical = new GroupBox { Text = "По вертикали", Location = new Point(leftMargin + 260, yPos), Width = 200, Height = 70 };
            rbVerticalTopToBottom = new RadioButton { Text = "Сверху вниз", Location = new Point(10, 20), Width = 180, Checked = true };
            gbVertical.Controls.Add(rbVerticalTopToBottom);
            rbVerticalBottomToTop = new RadioButton { Text = "Снизу вверх", Location = new Point(10, 40), Width = 180 };
            gbVertical.Controls.Add(rbVerticalBottomToTop);
            this.Controls.Add(gbVertical);
            yPos += 80;

            // Setting DialogResult on the buttons closes the form with that result when they are
            // clicked; OnFormClosing relies on this to decide whether to save.
            btnOK = new Button { Text = "OK", DialogResult = DialogResult.OK, Location = new Point(300, yPos), Width = 100 };
            this.Controls.Add(btnOK);

            btnCancel = new Button { Text = "Отмена", DialogResult = DialogResult.Cancel, Location = new Point(410, yPos), Width = 100 };
            this.Controls.Add(btnCancel);

            // Enter triggers OK and Escape triggers Cancel, so the keyboard follows the same save
            // and discard paths as the buttons.
            this.AcceptButton = btnOK;
            this.CancelButton = btnCancel;
        }

        /// <summary>
        /// Shows static help text about the two modes; it neither reads nor changes any parameters
        /// or controls.
        /// </summary>
        private void BtnInfo_Click(object sender, EventArgs e)
        {
            MessageBox.Show(
                "Плагин работает ТОЛЬКО с табличными штампами (объекты Table в AutoCAD).\n\n" +
                "РЕЖИМЫ РАБОТЫ:\n\n" +
                "1. \"Редактировать табличные штампы\"\n" +
                "   Ищет существующие табличные штампы (Table) в чертеже,\n" +
                "   сопоставляет их с рамками и заполняет данными.\n" +
                "   Если таблицы не найдены — ничего не делает.\n\n" +
                "2. \"Добавить табличные штампы\"\n" +
                "   Для КАЖДОЙ найденной рамки создаёт новый табличный\n" +
                "   штамп (Table) по ГОСТ 2.104, независимо от того,\n" +
                "   есть ли уже штампы на листе.\n\n" +
                "ВАЖНО: Если штампы нарисованы линиями (не Table),\n" +
                "удалите их и оставьте место для\n" +
                "табличного штампа, иначе он добавится поверх существующего.",
                "Информация о режимах работы",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
        }

        /// <summary>
        /// Copies every stored value into the controls. Because of the NumericUpDown ranges, each
        /// text height must lie between 0.5 and 10.0 or assigning Value throws.
        /// </summary>
        private void LoadParameters()
        {
            // Edit is assigned first and Add second, so for either valid mode the final state has
            // one button checked. If Mode is any other value, both end up unchecked, and
            // SaveParameters then stores Add because rbModeEdit is not checked.
            rbModeEdit.Checked = _parameters.Mode == StampMode.Edit;
            rbModeAdd.Checked = _parameters.Mode == StampMode.Add;

            txtOrganization.Text = _parameters.Organization;
            txtProjectCode.Text = _parameters.ProjectCode;
            txtObject.Text = _parameters.Object;
            txtKit.Text = _parameters.Kit;
            cmbStage.Text = _parameters.Stage;

            // The i < Count guard lets a list with fewer than six signatures load; rows beyond
            // Count keep their empty text.
            for (int i = 0; i < 6 && i < _parameters.Signatures.Count; i++)
            {
                cmbPositions[i].Text = _parameters.Signatures[i].Position;
                txtNames[i].Text = _parameters.Signatures[i].Name;
            }

            txtDate.Text = _parameters.Date;

            // IndexOf compares strings exactly. A null, empty or unlisted font selects index 0
            // ("ISOCPEUR"), so the combo box always has a selection after loading.
            if (!string.IsNullOrEmpty(_parameters.SelectedFont))
            {
                int index = cmbFont.Items.IndexOf(_parameters.SelectedFont);
                if (index >= 0)
                    cmbFont.SelectedIndex = index;
                else
                    cmbFont.SelectedIndex = 0;
            }
            else
            {
                cmbFont.SelectedIndex = 0;
            }

            chkEnableNumbering.Checked = _parameters.EnableNumbering;
            // Only the exact strings "LeftToRight"/"RightToLeft" and "TopToBottom"/"BottomToTop"
            // check a button. Any other stored string leaves both buttons in that group unchecked,
            // and SaveParameters then writes "RightToLeft" or "BottomToTop".
            rbHorizontalLeftToRight.Checked = _parameters.HorizontalDirection == "LeftToRight";
            rbHorizontalRightToLeft.Checked = _parameters.HorizontalDirection == "RightToLeft";
            rbVerticalTopToBottom.Checked = _parameters.VerticalDirection == "TopToBottom";
            rbVerticalBottomToTop.Checked = _parameters.VerticalDirection == "BottomToTop";

            // double to decimal conversion; fractional digits beyond one decimal are kept in Value
            // even though only one is displayed.
            numOrganizationHeight.Value = (decimal)_parameters.OrganizationTextHeight;
            numProjectCodeHeight.Value = (decimal)_parameters.ProjectCodeTextHeight;
            numObjectHeight.Value = (decimal)_parameters.ObjectTextHeight;
            numKitHeight.Value = (decimal)_parameters.KitTextHeight;
            numStageHeight.Value = (decimal)_parameters.StageTextHeight;

            numSignatureHeadersHeight.Value = (decimal)_parameters.SignatureHeadersTextHeight;
            numSignatureFieldsHeight.Value = (decimal)_parameters.SignatureFieldsTextHeight;

            // Refreshes the scale label from the global config so it reflects the value at load
            // time.
            lblCurrentScale.Text = $"Текущий масштаб поиска: 1:{FindFramesPlugin.Commands.CurrentConfig.SelectedScale:F0}";
        }

        /// <summary>
        /// Writes every control value back into _parameters. It indexes Signatures[0] through [5]
        /// directly, so the list is expected to hold at least six entries when this runs.
        /// </summary>
        public void SaveParameters()
        {
            _parameters.Mode = rbModeEdit.Checked ? StampMode.Edit : StampMode.Add;

            _parameters.Organization = txtOrganization.Text;
            _parameters.ProjectCode = txtProjectCode.Text;
            _parameters.Object = txtObject.Text;
            _parameters.Kit = txtKit.Text;
            _parameters.Stage = cmbStage.Text;

            for (int i = 0; i < 6; i++)
            {
                _parameters.Signatures[i].Position = cmbPositions[i].Text;
                _parameters.Signatures[i].Name = txtNames[i].Text;
            }

            _parameters.Date = txtDate.Text;
            // The "ISOCPEUR" fallback matches the index-0 item that LoadParameters selects when no
            // stored font matches.
            _parameters.SelectedFont = cmbFont.SelectedItem != null ? cmbFont.SelectedItem.ToString() : "ISOCPEUR";

            _parameters.EnableNumbering = chkEnableNumbering.Checked;
            // Each direction is derived from one button: if "LeftToRight" is not checked,
            // "RightToLeft" is saved, and likewise "BottomToTop" whenever "TopToBottom" is
            // unchecked.
            _parameters.HorizontalDirection = rbHorizontalLeftToRight.Checked ? "LeftToRight" : "RightToLeft";
            _parameters.VerticalDirection = rbVerticalTopToBottom.Checked ? "TopToBottom" : "BottomToTop";
            // Priority is always written as the constant "Horizontal", regardless of any control
            // state.
            _parameters.Priority = "Horizontal";

            _parameters.OrganizationTextHeight = (double)numOrganizationHeight.Value;
            _parameters.ProjectCodeTextHeight = (double)numProjectCodeHeight.Value;
            _parameters.ObjectTextHeight = (double)numObjectHeight.Value;
            _parameters.KitTextHeight = (double)numKitHeight.Value;
            _parameters.StageTextHeight = (double)numStageHeight.Value;

            _parameters.SignatureHeadersTextHeight = (double)numSignatureHeadersHeight.Value;
            _parameters.SignatureFieldsTextHeight = (double)numSignatureFieldsHeight.Value;
            // Records the global scale in effect when the dialog is confirmed; it is read from
            // CurrentConfig, not from any control.
            _parameters.LastUsedScale = FindFramesPlugin.Commands.CurrentConfig.SelectedScale;
        }

        /// <summary>
        /// Saving here covers every way of closing with OK, including the OK button and the Enter
        /// key, without a separate click handler.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Cancel, Escape or the close box give a non-OK result, so the caller's object stays
            // unchanged. Saving runs before base.OnFormClosing, so FormClosing subscribers already
            // see the updated parameters.
            if (this.DialogResult == DialogResult.OK)
            {
                SaveParameters();
            }
            base.OnFormClosing(e);
        }
    }
}
