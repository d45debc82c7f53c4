using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using System.Xml;

namespace TagsToSql.Tests {
  /// <summary>
  /// Places and settings shared by the tests: the checkout, an _AF.xml made from the shipped one
  /// for a database of the test's own, and reads through the SQL Server stand-in.
  /// </summary>
  public static class Env {
    public static readonly string Root = FindRoot();

    static string FindRoot() {
      var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
      while (!File.Exists(Path.Combine(dir.FullName, "TagsToSql.slnx"))) dir = dir.Parent;
      return dir.FullName;
    }

    public static string NewDbName(string prefix) { return prefix + DateTime.Now.ToString("MMddHHmmss") + new Random().Next(1000); }

    public static string ConnectionString(string db) {
      var doc = new XmlDocument();
      doc.Load(Path.Combine(Root, "_AF.xml"));
      return new SqlConnectionStringBuilder(doc.SelectSingleNode("/root/targetDb/config/connection").InnerText) { InitialCatalog = db }.ConnectionString;
    }

    /// <summary>
    /// Writes _AF.xml into dir: the shipped file with the test's database and edits.
    /// </summary>
    public static void WriteSettings(string dir, string db, Action<XmlDocument> edit = null) {
      var doc = new XmlDocument();
      doc.Load(Path.Combine(Root, "_AF.xml"));
      doc.SelectSingleNode("/root/targetDb/config/connection").InnerText = ConnectionString(db);
      if (edit != null) edit(doc);
      doc.Save(Path.Combine(dir, "_AF.xml"));
    }

    public static object Scalar(string db, string sql) {
      using (var c = new SqlConnection(ConnectionString(db))) {
        c.Open();
        return new SqlCommand(sql, c).ExecuteScalar();
      }
    }

    public static List<object[]> Rows(string db, string sql) {
      var list = new List<object[]>();
      using (var c = new SqlConnection(ConnectionString(db))) {
        c.Open();
        using (var r = new SqlCommand(sql, c).ExecuteReader())
          while (r.Read()) { var row = new object[r.FieldCount]; r.GetValues(row); list.Add(row); }
      }
      return list;
    }

    public static int Count(string db, string table) { return Convert.ToInt32(Scalar(db, "SELECT COUNT(*) FROM " + table)); }
  }

  /// <summary>
  /// The administration window run in this process as its Program joins it: clicks go through
  /// the buttons, and every message box or dialog that opens is answered by the test.
  /// </summary>
  public static class Window {
    public static AppNs.MainForm Open(string db, Action<XmlDocument> edit = null) {
      Env.WriteSettings(AppDomain.CurrentDomain.BaseDirectory, db, edit);
      new AppNs.AppInfrastructure();
      var form = new AppNs.MainForm();
      form.Show();
      Application.DoEvents();
      return form;
    }

    /// <summary>
    /// Clicks the named button and returns the texts of the message boxes it showed; other
    /// dialogs are handed to answer, which must close them.
    /// </summary>
    public static List<string> Click(Form form, string buttonName, Action<Form> answer = null) {
      var texts = new List<string>();
      var seen = new HashSet<Form> { form };
      var timer = new Timer { Interval = 100 };
      timer.Tick += (s, e) => {
        foreach (Form f in Application.OpenForms.Cast<Form>().ToList()) {
          if (!f.Visible || !seen.Add(f)) continue;
          if (f.GetType().Name == "MessageBoxForm") {
            texts.Add((string)f.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(f));
            f.Close();
          }
          else if (answer != null) answer(f);
          else f.Close();
        }
      };
      timer.Start();
      try { ((Button)form.Controls.Find(buttonName, true)[0]).PerformClick(); }
      finally {
        timer.Stop(); timer.Dispose();
        foreach (Form f in Application.OpenForms.Cast<Form>().Where(f => f != form).ToList()) f.Close();
      }
      return texts;
    }

    public static T Find<T>(Control parent, Func<T, bool> match = null) where T : Control {
      return All(parent).OfType<T>().First(c => match == null || match(c));
    }

    static IEnumerable<Control> All(Control parent) {
      foreach (Control c in parent.Controls) { yield return c; foreach (var d in All(c)) yield return d; }
    }

    /// <summary>
    /// Creates a database with the window's "Создать / Дополнить БД".
    /// </summary>
    public static void CreateDb(string db) {
      using (var form = Open(db)) {
        Click(form, "createDbButton");
        form.Close();
      }
    }
  }
}
