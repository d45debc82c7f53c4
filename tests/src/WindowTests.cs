using System;
using System.Linq;
using Xunit;

namespace TagsToSql.Tests {
  public class WindowTests {
    [Fact]
    public void CreateDbMakesTablesAndASecondRunKeepsThem() {
      string db = Env.NewDbName("win");
      using (var form = Window.Open(db)) {
        Assert.Equal(new[] { "Операция выполнена" }, Window.Click(form, "createDbButton"));
        Assert.Equal(3, Env.Count(db, "dbo.TagType"));
        Env.Scalar(db, "INSERT INTO Settings(LoadingFileID) VALUES(7)");
        Assert.Equal(new[] { "Операция выполнена" }, Window.Click(form, "createDbButton"));
        Assert.Equal(7L, Env.Scalar(db, "SELECT LoadingFileID FROM Settings"));
        Assert.Equal(3, Env.Count(db, "dbo.TagType"));
      }
    }
  }
}
