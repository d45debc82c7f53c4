/*
 * Drives the configuration window's main form against fresh databases by clicking its buttons and
 * filling the dialogs they open, then checks the shown messages, the database tables and the saved
 * _AF.xml settings file. Window.Click returns the texts of the message boxes a click raises, and
 * its optional callback fills in the modal dialog and closes it. Env supplies database names and
 * runs queries to check results.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Xml;
using Xunit;

namespace TagsToSql.Tests {
  public class WindowTests {
    [Fact]
    public void CreateDbMakesTablesAndASecondRunKeepsThem() {
      string db = Env.NewDbName("win");
      using (var form = Window.Open(db)) {
        Assert.Equal(new[] { "Операция выполнена" }, Window.Click(form, "createDbButton"));
        Assert.Equal(3, Env.Count(db, "dbo.TagType"));
        // The row added between the two clicks must survive, so a second create keeps Settings and
        // does not duplicate the three TagType rows.
        Env.Scalar(db, "INSERT INTO Settings(LoadingFileID) VALUES(7)");
        Assert.Equal(new[] { "Операция выполнена" }, Window.Click(form, "createDbButton"));
        Assert.Equal(7L, Env.Scalar(db, "SELECT LoadingFileID FROM Settings"));
        Assert.Equal(3, Env.Count(db, "dbo.TagType"));
      }
    }

    /// <summary>
    /// The '&amp;' access-key markers are removed before comparing, so a button labelled "&amp;OK"
    /// still matches "OK".
    /// </summary>
    static Button ButtonOf(Form f, string text) { return Window.Find<Button>(f, b => b.Text.Replace("&", "") == text); }

    [Fact]
    public void SettingsDialogShowsEditsAndSaves() {
      string db = Env.NewDbName("win");
      using (var form = Window.Open(db)) {
        Window.Click(form, "editSettingsButton", dialog => {
          // The text boxes are taken in the dialog's control order: index 0 holds the connection
          // string and index 2 the pipe name.
          var boxes = dialog.Controls.OfType<TextBox>().ToList();
          Assert.Contains("Initial Catalog=" + db, boxes[0].Text);
          Assert.Equal("TMS", boxes[2].Text);
          boxes[2].Text = "TMS2";
          dialog.Controls.OfType<NumericUpDown>().First().Value = 5000;
          // The dialog's only check box controls auto-truncation, so clearing it must save
          // enabled="0".
          dialog.Controls.OfType<CheckBox>().Single().Checked = false;
          ButtonOf(dialog, "OK").PerformClick();
        });
      }
      var doc = new XmlDocument();
      doc.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "_AF.xml"));
      Assert.Equal("TMS2", doc.SelectSingleNode("/root/tmServer/config/@pipe").Value);
      Assert.Equal("5000", doc.SelectSingleNode("//tagsToSql/@bulkRowCount").Value);
      Assert.Equal("0", doc.SelectSingleNode("//dbAutoTruncate/@enabled").Value);
      // The ti depth was not edited, yet it must still be written as 365.
      Assert.Equal("365", doc.SelectSingleNode("//dbAutoTruncate/table[@alias='ti']/@depthInDays").Value);
      // Saved while truncation is off, the hour and depths stay as the file has them.
      using (var form = Window.Open(db, d => ((XmlElement)d.SelectSingleNode("//dbAutoTruncate")).SetAttribute("enabled", "0")))
        Window.Click(form, "editSettingsButton", dialog => ButtonOf(dialog, "OK").PerformClick());
      // The file is read again because the second window rewrote it.
      doc.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "_AF.xml"));
      Assert.Equal("3", doc.SelectSingleNode("//dbAutoTruncate/@startHour").Value);
      Assert.Equal("365", doc.SelectSingleNode("//dbAutoTruncate/table[@alias='ts']/@depthInDays").Value);
    }

    [Fact]
    public void AggregationDialogListsAddsAndChangesLevels() {
      string db = Env.NewDbName("win");
      // The tables are created first so the aggregation dialog has an AggrDef table to list.
      Window.CreateDb(db);
      using (var form = Window.Open(db)) {
        Window.Click(form, "configureDbButton", dialog => {
          var list = Window.Find<ListView>(dialog);
          Assert.Empty(list.Items.Cast<ListViewItem>());
          var boxes = dialog.Controls.OfType<TextBox>().ToList();
          Window.Find<ComboBox>(dialog).SelectedIndex = 1;  // мин
          Window.Find<NumericUpDown>(dialog).Value = 15;
          // When adding, boxes[1] supplies the depth in days; the empty text used for the second
          // level is stored as NULL.
          boxes[1].Text = "30";
          ButtonOf(dialog, "Добавить").PerformClick();
          Window.Find<ComboBox>(dialog).SelectedIndex = 4;  // месяц
          Window.Find<NumericUpDown>(dialog).Value = 1;
          boxes[1].Text = "";
          ButtonOf(dialog, "Добавить").PerformClick();
          Assert.Equal(new[] { "1 мин 15 30", "2 месяц 1 " },
            list.Items.Cast<ListViewItem>().Select(i => string.Join(" ", i.SubItems.Cast<ListViewItem.ListViewSubItem>().Select(x => x.Text))));
          // When changing the selected level, boxes[0] supplies the depth, so 45 replaces the 30
          // given at adding.
          list.Items[0].Selected = true;
          boxes[0].Text = "45";
          ButtonOf(dialog, "Изменить").PerformClick();
          ButtonOf(dialog, "Закрыть").PerformClick();
        });
      }
      // The list shows the unit in Russian, while the table stores it as "min", with SpanValue
      // read as a byte and DepthInDays as a short.
      Assert.Equal(new object[] { (byte)1, "min", (byte)15, (short)45 }, Env.Rows(db, "SELECT Id, SpanUnit, SpanValue, DepthInDays FROM AggrDef ORDER BY Id")[0]);
      Assert.Equal(DBNull.Value, Env.Scalar(db, "SELECT DepthInDays FROM AggrDef WHERE Id = 2"));
      // Both per-level tables exist after adding levels, since counting them succeeds, and they
      // are empty.
      Assert.Equal(0, Env.Count(db, "dbo.TagsAggr1") + Env.Count(db, "dbo.TagsAggr2"));
    }

    [Fact]
    public void CopyTagCatalogFillsTheCatalogsFromTheTagTree() {
      string db = Env.NewDbName("win");
      Window.CreateDb(db);
      string tree = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "tmsTagTree.txt");
      using (var form = Window.Open(db)) {
        // The tree file is removed first so the first click takes the no-data path.
        File.Delete(tree);
        Assert.Equal(new[] { "Данные отсутствуют" }, Window.Click(form, "copyTagCatalogButton"));
        // Each line is a kind followed by channel, RTU, point and name; the tii line has no name,
        // and only the three tag lines count toward the total of 3.
        File.WriteAllText(tree, "ch 1 Подстанция\nrtu 1 2 КП-2\nts 1 2 10 Выключатель\ntit 1 2 11 Ток\ntii 1 2 12\n");
        try {
          Assert.Equal(new[] { "Операция выполнена. Всего объектов = 3" }, Window.Click(form, "copyTagCatalogButton"));
        }
        finally { File.Delete(tree); }
      }
      Assert.Equal(new object[] { (byte)1, "Подстанция" }, Env.Rows(db, "SELECT Ch, Name FROM ChCatalog").Single());
      Assert.Equal(new object[] { (byte)1, (byte)2, "КП-2" }, Env.Rows(db, "SELECT Ch, RTU, Name FROM RtuCatalog").Single());
      // ts, tit and tii become tag types 1, 2 and 3, and the nameless tii tag shows an empty name.
      Assert.Equal(new[] { "1 10 Выключатель", "2 11 Ток", "3 12 " },
        Env.Rows(db, "SELECT TagType, Point, TagName FROM TagCatalog ORDER BY TagType").Select(r => r[0] + " " + r[1] + " " + r[2]));
    }

    [Fact]
    public void SqlTestShowsTheColumnsOfTagsTi() {
      string db = Env.NewDbName("win");
      Window.CreateDb(db);
      using (var form = Window.Open(db)) {
        // A single message box is shown, and it must list every TagsTI column in brackets.
        string text = Window.Click(form, "sqlTestButton").Single();
        foreach (var column in new[] { "Dt", "FixDt", "Ch", "RTU", "Point", "Value", "Flags", "FlagsHi", "fileId" })
          Assert.Contains("[" + column + "]", text);
      }
    }

    [Fact]
    public void DtmxTestDecodesAChosenFileIntoTheLog() {
      string dir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "TestData");
      // Tma takes channel, RTU and point, which appear as Ch=1 RTU=2 Point=10 in the log; the
      // flags 0x00030001 split into Flags=0x0001 and FlagsHi=0x0003.
      string file = new Dtmx().Status(Dtmx.Tma(1, 2, 10), new DateTime(2026, 3, 4, 5, 6, 7, 8), 0x00030001, 1, 7)
        .Analog(Dtmx.Tma(3, 4, 5), new DateTime(2026, 3, 4), 0, 2.5f, badChecksum: true)
        .Analog(Dtmx.Tma(3, 4, 5), new DateTime(2026, 3, 4), 0, 1.5f).Save(dir, 0x2B);
      using (var form = Window.Open(Env.NewDbName("win"))) {
        var shown = Window.Click(form, "dtmxTestButton", dialog => {
          // The visible editable combo box in the file dialog is the file-name box; typing the
          // path there and pressing Open chooses the file.
          Window.Find<ComboBox>(dialog, c => c.Visible && c.DropDownStyle == ComboBoxStyle.DropDown).Text = file;
          ButtonOf(dialog, "Open").PerformClick();
        });
        Assert.Equal(new[] { "See file " + Path.Combine(dir, "log.txt") }, shown);
      }
      // The log is written in code page 1251, so it must be read with the same encoding.
      var lines = File.ReadAllLines(Path.Combine(dir, "log.txt"), System.Text.Encoding.GetEncoding(1251));
      Assert.Equal("001 Status Dt=2026-03-04 05:06:07.008 FixDt=2026-03-04 05:06:07.008 Ch=1 RTU=2 Point=10 Flags=0x0001 FlagsHi=0x0003 Value=1 S2=7", lines[0]);
      // The record with the bad checksum yields only a rejection line and no number, so the next
      // accepted record is numbered 002.
      Assert.Equal("Запись забракована (chks)", lines[1]);
      Assert.Equal("002 Analog Dt=2026-03-04 00:00:00.000 FixDt=2026-03-04 00:00:00.000 Ch=3 RTU=4 Point=5 Flags=0x0000 FlagsHi=0x0000 Value=1.5", lines[2]);
    }
  }
}
