/*
 * Shows a fixed dialog for the settings that AppSettings saves. The controls are stacked by
 * AddRow, filled from a freshly loaded settings object, and copied back only when OK is pressed.
 * okButton_Click writes every control into that same object, calls SaveSettings, and closes the
 * dialog with OK only if nothing threw; Cancel closes without copying anything. The three cleanup
 * controls are enabled only while the auto-truncate box is checked, but their values are saved
 * either way.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using QUANOVAN.SqlTags;

namespace AppNs
{
    /// <summary>
    /// Edits the values of _AF.xml that AppSettings writes back with SaveSettings(): the
    /// connection string, the TM server and pipe, bulkRowCount and dbAutoTruncate.
    /// </summary>
    public class EditSettingsForm : Form
    {
        /// <summary>
        /// The window's own instance when there is one, so the other buttons use the saved values
        /// at once. It is reloaded from the file before it is shown.
        /// </summary>
        private readonly AppSettings _settings;

        /// <summary>
        /// Each input below maps to exactly one AppSettings property: the constructor fills it and
        /// okButton_Click copies it back.
        /// </summary>
        private readonly TextBox _connectionTextBox = new TextBox();
        private readonly TextBox _serverTextBox = new TextBox();
        private readonly TextBox _pipeTextBox = new TextBox();
        private readonly NumericUpDown _bulkRowCountUpDown = new NumericUpDown();
        private readonly CheckBox _truncateCheckBox = new CheckBox();
        private readonly NumericUpDown _startHourUpDown = new NumericUpDown();
        private readonly NumericUpDown _tiDepthUpDown = new NumericUpDown();
        private readonly NumericUpDown _tsDepthUpDown = new NumericUpDown();

        /// <summary>
        /// The y position of the next row. It starts at 12 and grows by 34 per AddRow, so after the
        /// eight rows it is 284 and the buttons sit at y 296, ending at 324 inside the 336-pixel
        /// client height.
        /// </summary>
        private int _top = 12;

        public EditSettingsForm()
        {
            // The ?. gives null when there is no Instance, and as gives null when its AppSettings
            // is some other type; both cases fall back to a new Create4UiApp object.
            _settings = AppInfrastructure.Instance?.AppSettings as AppSettings ?? AppSettings.Create4UiApp();
            _settings.Load();

            Text = "Настройки (_AF.XML)";
            Font = new Font("Verdana", 8F);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(610, 336);

            // Limits are set before the values at the end of the constructor, because assigning a
            // Value outside Minimum and Maximum throws.
            _bulkRowCountUpDown.Maximum = 1000000;
            _bulkRowCountUpDown.Minimum = 1;
            _startHourUpDown.Maximum = 23;
            _tiDepthUpDown.Maximum = 100000;
            _tsDepthUpDown.Maximum = 100000;
            _truncateCheckBox.Text = "Автоочистка БД (dbAutoTruncate)";
            _truncateCheckBox.CheckedChanged += (sender, e) => UpdateTruncateControls();

            // Call order sets the vertical order, because every call moves _top down.
            AddRow("Строка подключения к БД:", _connectionTextBox, 400);
            AddRow("Сервер ТМ:", _serverTextBox, 200);
            AddRow("Канал (pipe) ТМ:", _pipeTextBox, 200);
            AddRow("Строк в пакете (bulkRowCount):", _bulkRowCountUpDown, 100);
            AddRow("", _truncateCheckBox, 300);
            AddRow("Час запуска очистки:", _startHourUpDown, 100);
            AddRow("Глубина ТИ, дней:", _tiDepthUpDown, 100);
            AddRow("Глубина ТС, дней:", _tsDepthUpDown, 100);

            Button okButton = new Button { Text = "OK", Location = new Point(412, _top + 12), Size = new Size(90, 28) };
            Button cancelButton = new Button { Text = "Отмена", Location = new Point(508, _top + 12), Size = new Size(90, 28) };
            cancelButton.DialogResult = DialogResult.Cancel;
            okButton.Click += okButton_Click;
            Controls.Add(okButton);
            Controls.Add(cancelButton);
            // Enter runs okButton_Click; Esc and the cancel button close with Cancel without
            // touching _settings.
            AcceptButton = okButton;
            CancelButton = cancelButton;

            _connectionTextBox.Text = _settings.ConnectionString;
            _serverTextBox.Text = _settings.TmcServerName;
            _pipeTextBox.Text = _settings.TmcPipeName;
            // Clamped to the control's range so that an out-of-range stored value cannot throw;
            // for example a stored 0 is shown as 1.
            _bulkRowCountUpDown.Value = Math.Max(1, Math.Min(1000000, _settings.BulkRowCount));
            _truncateCheckBox.Checked = _settings.IsDbAutoTruncate;
            _startHourUpDown.Value = _settings.TruncateStartHour;
            _tiDepthUpDown.Value = Math.Max(0, Math.Min(100000, _settings.TruncateTiDepthInDays));
            _tsDepthUpDown.Value = Math.Max(0, Math.Min(100000, _settings.TruncateTsDepthInDays));
            // CheckedChanged does not fire when Checked keeps its default false, so the Enabled
            // states are set here explicitly.
            UpdateTruncateControls();
        }

        /// <summary>
        /// The label is shifted 3 pixels down so that its text lines up with the control beside it.
        /// </summary>
        private void AddRow(string caption, Control control, int width)
        {
            Controls.Add(new Label { Text = caption, Location = new Point(12, _top + 3), Size = new Size(170, 30) });
            control.Location = new Point(190, _top);
            control.Width = width;
            Controls.Add(control);
            _top += 34;
        }

        /// <summary>
        /// Enables or disables only the three cleanup inputs; their values stay as they are either
        /// way.
        /// </summary>
        private void UpdateTruncateControls()
        {
            _startHourUpDown.Enabled = _truncateCheckBox.Checked;
            _tiDepthUpDown.Enabled = _truncateCheckBox.Checked;
            _tsDepthUpDown.Enabled = _truncateCheckBox.Checked;
        }

        private void okButton_Click(object sender, EventArgs e)
        {
            try
            {
                _settings.ConnectionString = _connectionTextBox.Text;
                _settings.TmcServerName = _serverTextBox.Text;
                _settings.TmcPipeName = _pipeTextBox.Text;
                _settings.BulkRowCount = (int)_bulkRowCountUpDown.Value;
                _settings.IsDbAutoTruncate = _truncateCheckBox.Checked;
                // The control allows 0 to 23, so the value always fits the byte property.
                _settings.TruncateStartHour = (byte)_startHourUpDown.Value;
                _settings.TruncateTiDepthInDays = (int)_tiDepthUpDown.Value;
                _settings.TruncateTsDepthInDays = (int)_tsDepthUpDown.Value;
                // Any exception from the property setters above or from saving ends up in the
                // catch below.
                _settings.SaveSettings();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Ошибка");
                // Returning without setting DialogResult keeps the dialog open, so the user can
                // correct the values.
                return;
            }

            // Setting DialogResult on a modal form closes it, and ShowDialog returns OK to the
            // caller.
            DialogResult = DialogResult.OK;
        }
    }
}
