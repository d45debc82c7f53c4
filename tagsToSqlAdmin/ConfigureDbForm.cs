/*
 * Lets the user view and edit the aggregation levels stored in AggrDef, in the database named by
 * the current connection string. On load, and after every change, LoadLevels opens a fresh
 * connection, reads the levels through QueryAggrDefCollection and rebuilds the list, keeping each
 * AggrSettings in its item's Tag. Selecting an item copies its depth into the edit box. The update
 * button writes that depth back by id. The add button takes the next free id, creates the level's
 * table and then inserts its AggrDef row. Every database step opens and disposes its own
 * connection, and any exception goes to a message box while the dialog stays open.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Drawing;
using System.Windows.Forms;
using QUANOVAN.SqlTags;

namespace AppNs
{
    /// <summary>
    /// Lists the aggregation levels of AggrDef, adds a level with its table dbo.TagsAggr&lt;id&gt;
    /// and changes a level's depth. Rows that QueryAggrDefCollection cannot use, such as 2 hours or
    /// a span that is already there, are not listed.
    /// </summary>
    public class ConfigureDbForm : Form
    {
        /// <summary>
        /// Filled by the constructor and never replaced; only their contents and the items change.
        /// </summary>
        private readonly ListView _listView = new ListView();
        private readonly TextBox _depthTextBox = new TextBox();
        private readonly ComboBox _unitComboBox = new ComboBox();
        private readonly NumericUpDown _valueUpDown = new NumericUpDown();
        private readonly TextBox _newDepthTextBox = new TextBox();
        /// <summary>
        /// Replaced on every LoadLevels call by the list the query returns, so it always matches
        /// the items shown.
        /// </summary>
        private List<AggrSettings> _levels = new List<AggrSettings>();

        /// <summary>
        /// Builds every control in code at fixed pixel positions inside a 640 x 340 client area, so
        /// moving or resizing one control may mean moving its neighbours.
        /// </summary>
        public ConfigureDbForm()
        {
            Text = "Настройка агрегации (БД)";
            Font = new Font("Verdana", 8F);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(640, 340);

            _listView.View = View.Details;
            _listView.FullRowSelect = true;
            _listView.MultiSelect = false;
            _listView.HideSelection = false;
            _listView.Location = new Point(12, 12);
            _listView.Size = new Size(616, 200);
            _listView.Columns.Add("Id", 50);
            _listView.Columns.Add("Единица", 120);
            _listView.Columns.Add("Значение", 100);
            _listView.Columns.Add("Глубина, дней", 120);
            _listView.SelectedIndexChanged += listView_SelectedIndexChanged;
            Controls.Add(_listView);

            Controls.Add(new Label { Text = "Глубина выбранного уровня, дней (пусто - без ограничения):", Location = new Point(12, 227), Size = new Size(440, 20) });
            _depthTextBox.Location = new Point(460, 224);
            _depthTextBox.Width = 50;
            Controls.Add(_depthTextBox);
            // Applies the depth typed above it to the level selected in the list.
            Button updateButton = new Button { Text = "Изменить", Location = new Point(518, 221), Size = new Size(110, 28) };
            updateButton.Click += updateButton_Click;
            Controls.Add(updateButton);

            Controls.Add(new Label { Text = "Новый уровень:", Location = new Point(12, 265), Size = new Size(110, 20) });
            // The items follow TimeUnit from Sec to Month, so the index plus one is the unit.
            for (TimeUnit unit = TimeUnit.Sec; unit <= TimeUnit.Month; unit++)
                _unitComboBox.Items.Add(Utils.ToDisplay(unit));
            _unitComboBox.DropDownStyle = ComboBoxStyle.DropDownList;
            _unitComboBox.SelectedIndex = 0;
            _unitComboBox.Location = new Point(125, 262);
            _unitComboBox.Width = 85;
            Controls.Add(_unitComboBox);
            Controls.Add(new Label { Text = "значение:", Location = new Point(218, 265), Size = new Size(70, 20) });
            // SpanValue is a tinyint column.
            _valueUpDown.Minimum = 1;
            _valueUpDown.Maximum = 255;
            _valueUpDown.Location = new Point(290, 262);
            _valueUpDown.Width = 55;
            Controls.Add(_valueUpDown);
            Controls.Add(new Label { Text = "глубина, дней:", Location = new Point(353, 265), Size = new Size(105, 20) });
            _newDepthTextBox.Location = new Point(460, 262);
            _newDepthTextBox.Width = 50;
            Controls.Add(_newDepthTextBox);
            // Adds a level built from the unit, value and depth fields in this row.
            Button addButton = new Button { Text = "Добавить", Location = new Point(518, 259), Size = new Size(110, 28) };
            addButton.Click += addButton_Click;
            Controls.Add(addButton);

            Button closeButton = new Button { Text = "Закрыть", Location = new Point(518, 300), Size = new Size(110, 28) };
            // Together with CancelButton below, this lets both the button and the Esc key close
            // the dialog with Cancel.
            closeButton.DialogResult = DialogResult.Cancel;
            Controls.Add(closeButton);
            CancelButton = closeButton;
        }

        /// <summary>
        /// Loads the list when the dialog first opens. A failed connection or query leaves the list
        /// empty and shows the error, but the dialog still opens.
        /// </summary>
        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);

            try
            {
                LoadLevels();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Ошибка");
            }
        }

        /// <summary>
        /// The connection string is read on every call, so a string saved in the settings dialog
        /// is used at once. Its Initial Catalog names the target database.
        /// </summary>
        private static SqlConnection OpenConnection()
        {
            // A malformed connection string makes this constructor throw, and an unreachable
            // server makes Open throw; every caller catches both cases and shows them in a message
            // box.
            SqlConnection connection = new SqlConnection(AppInfrastructure.Instance.AppSettings.ConnectionString);
            connection.Open();
            return connection;
        }

        /// <summary>
        /// Shared by OnLoad and both buttons. The caller handles exceptions, and an exception
        /// thrown by the query leaves the list already cleared.
        /// </summary>
        private void LoadLevels()
        {
            // Clearing first keeps a reload after an update or add from showing each level twice;
            // it also drops the current selection.
            _listView.Items.Clear();

            // The connection is closed before the items are built, so it is held only for the
            // query.
            using (SqlConnection connection = OpenConnection())
                _levels = AppInfrastructureBase.QueryAggrDefCollection(connection);

            foreach (AggrSettings level in _levels)
            {
                ListViewItem item = new ListViewItem(new string[]
                {
                    level.Id.ToString(),
                    Utils.ToDisplay(level.SpanUnit),
                    level.SpanValue.ToString(),
                    level.DepthInDays.HasValue ? level.DepthInDays.Value.ToString() : ""
                });
                // The selection handler and the update button read the level back from here
                // instead of parsing the row's text.
                item.Tag = level;
                _listView.Items.Add(item);
            }
        }

        /// <summary>
        /// An empty box gives null, which means the level's rows are never deleted. DepthInDays is
        /// a smallint column.
        /// </summary>
        private static bool TryReadDepth(TextBox textBox, out int? depth)
        {
            // Set before any return, so the out value is null both for an empty box and for text
            // that fails to parse.
            depth = null;
            string s = textBox.Text.Trim();
            if (s == "")
                return true;

            int value;
            // Text such as "abc" or "1.5" fails here. A negative whole number such as "-3" passes.
            if (!int.TryParse(s, out value))
            {
                // Reports the problem here so that callers only need to stop when the method
                // returns false.
                MessageBox.Show("Глубина: целое число или пусто", "Ошибка");
                return false;
            }

            depth = value;
            return true;
        }

        /// <summary>
        /// Keeps the depth box in step with the selected level so that the update button starts
        /// from the stored value.
        /// </summary>
        private void listView_SelectedIndexChanged(object sender, EventArgs e)
        {
            // The event also fires when the selection is cleared, for example by Items.Clear in
            // LoadLevels; the box then keeps its last text.
            if (_listView.SelectedItems.Count == 0)
                return;

            AggrSettings level = (AggrSettings)_listView.SelectedItems[0].Tag;
            _depthTextBox.Text = level.DepthInDays.HasValue ? level.DepthInDays.Value.ToString() : "";
        }

        /// <summary>
        /// Checks that a level is selected and that the depth is valid, then writes the depth, then
        /// reloads. A failed step leaves the list unchanged.
        /// </summary>
        private void updateButton_Click(object sender, EventArgs e)
        {
            if (_listView.SelectedItems.Count == 0)
            {
                MessageBox.Show("Выберите уровень в списке", "Сообщение");
                return;
            }

            // The level is read before the depth is checked, but nothing is written to the
            // database unless the depth is valid.
            AggrSettings level = (AggrSettings)_listView.SelectedItems[0].Tag;
            int? depth;
            if (!TryReadDepth(_depthTextBox, out depth))
                return;

            try
            {
                using (SqlConnection connection = OpenConnection())
                    MainForm.UpdateSqlRowOfAggrDef(connection, level.Id, depth);

                // The list is reloaded so that it shows the depth as stored; the selection is lost
                // at this point.
                LoadLevels();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Ошибка");
            }
        }

        /// <summary>
        /// Reads all three inputs and validates the depth before any connection is opened, so bad
        /// input never touches the database.
        /// </summary>
        private void addButton_Click(object sender, EventArgs e)
        {
            TimeUnit unit = (TimeUnit)(_unitComboBox.SelectedIndex + 1);
            int value = (int)_valueUpDown.Value;
            int? depth;
            if (!TryReadDepth(_newDepthTextBox, out depth))
                return;

            try
            {
                using (SqlConnection connection = OpenConnection())
                {
                    // The next id follows every row of AggrDef, including rows the list leaves
                    // out.
                    object maxId = new SqlCommand("SELECT MAX(Id) FROM AggrDef", connection).ExecuteScalar();
                    // MAX over an empty table returns NULL, which arrives as DBNull, so the first
                    // level gets id 1. When ids 1 to 5 exist, the new level gets 6.
                    int id = (maxId == null || maxId == DBNull.Value) ? 1 : Convert.ToInt32(maxId) + 1;

                    // The table is created first: if it already exists, the CREATE fails and no
                    // row is added.
                    MainForm.CreateSqlTableOfAggr(connection, id);
                    // Runs only if the table was created without error. A failure here leaves the
                    // new table without a matching AggrDef row.
                    MainForm.InsertSqlRowOfAggrDef(connection, id, unit, value, depth);
                }

                // Reloading shows the new level only if QueryAggrDefCollection accepts it; a span
                // it rejects is saved but not listed.
                LoadLevels();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Ошибка");
            }
        }
    }
}
