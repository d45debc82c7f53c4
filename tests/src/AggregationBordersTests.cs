/*
 * Checks how aggregation levels place period borders and which finer level each one reads from.
 * Level builds a domain through Assign and asserts that Assign accepted it. The list of already
 * accepted levels passed to Assign is where the aggregation source is chosen from. Each test
 * constructs an AppInfrastructureBase first and does not keep the result.
 */
using System;
using System.Collections.Generic;
using QUANOVAN.SqlTags;
using Xunit;

namespace TagsToSql.Tests {
  public class AggregationBordersTests {
    /// <summary>
    /// Months need MonthAggregatorDomain, because the plain domain refuses them, as
    /// LevelsThatCantBeBuiltAreRefused shows.
    /// </summary>
    static AggregatorDomain Level(TimeUnit unit, int value, List<AggregatorDomain> accepted = null, int id = 1) {
      AggregatorDomain d = unit == TimeUnit.Month ? new MonthAggregatorDomain() : new AggregatorDomain();
      Assert.True(d.Assign(new AggrSettings { Id = id, SpanUnit = unit, SpanValue = value }, accepted ?? new List<AggregatorDomain>()));
      return d;
    }

    /// <summary>
    /// InvariantCulture keeps parsing of the test times independent of the machine's regional
    /// settings.
    /// </summary>
    static DateTime T(string s) { return DateTime.Parse(s, System.Globalization.CultureInfo.InvariantCulture); }

    /// <summary>
    /// Periods restart at each enclosing unit. With 7 s, 12:34:57 goes back to 12:34:56 (8 x 7) and
    /// forward to 12:35:00 rather than 12:35:03. With 7 min, 23:57 goes forward to the next
    /// midnight. A time that is already on a border maps to itself in both directions.
    /// </summary>
    [Theory]
    [InlineData(TimeUnit.Sec, 15, "2026-03-04 12:34:56.789", "2026-03-04 12:35:00", "2026-03-04 12:34:45")]
    [InlineData(TimeUnit.Sec, 15, "2026-03-04 12:34:45", "2026-03-04 12:34:45", "2026-03-04 12:34:45")]
    [InlineData(TimeUnit.Sec, 7, "2026-03-04 12:34:57", "2026-03-04 12:35:00", "2026-03-04 12:34:56")]
    [InlineData(TimeUnit.Min, 15, "2026-03-04 12:34:56", "2026-03-04 12:45:00", "2026-03-04 12:30:00")]
    [InlineData(TimeUnit.Min, 7, "2026-03-04 23:57:00.5", "2026-03-05 00:00:00", "2026-03-04 23:56:00")]
    [InlineData(TimeUnit.Hour, 1, "2026-03-04 12:00:00.001", "2026-03-04 13:00:00", "2026-03-04 12:00:00")]
    [InlineData(TimeUnit.Day, 1, "2026-03-04 05:06:00", "2026-03-05 00:00:00", "2026-03-04 00:00:00")]
    [InlineData(TimeUnit.Month, 1, "2026-12-15 01:00:00", "2027-01-01 00:00:00", "2026-12-01 00:00:00")]
    [InlineData(TimeUnit.Month, 1, "2026-12-01 00:00:00", "2026-12-01 00:00:00", "2026-12-01 00:00:00")]
    public void BordersMoveToPeriodStarts(TimeUnit unit, int value, string dt, string forward, string back) {
      new AppInfrastructureBase();
      var level = Level(unit, value);
      Assert.Equal(T(forward), level.GetBorderForward(T(dt)));
      Assert.Equal(T(back), level.GetBorderBack(T(dt)));
    }

    [Fact]
    public void EachLevelReadsTheCoarsestFinerLevelThatNests() {
      new AppInfrastructureBase();
      var accepted = new List<AggregatorDomain>();
      // Each level is assigned with only the levels before it, mirroring an ascending load; ids
      // run 1 to 6.
      foreach (var level in new[] { Tuple.Create(TimeUnit.Sec, 10), Tuple.Create(TimeUnit.Sec, 15), Tuple.Create(TimeUnit.Sec, 30),
                                    Tuple.Create(TimeUnit.Min, 7), Tuple.Create(TimeUnit.Hour, 1), Tuple.Create(TimeUnit.Month, 1) })
        accepted.Add(Level(level.Item1, level.Item2, accepted, accepted.Count + 1));
      Assert.Null(accepted[0].AggregationSource);       // the loader's, not set up here
      Assert.Null(accepted[1].AggregationSource);       // 15 s does not hold whole 10 s periods
      // Both 10 s and 15 s divide 30 s, and the coarser 15 s is chosen.
      Assert.Same(accepted[1], accepted[2].AggregationSource);
      // 7 min is 420 s, which is 14 whole 30-second periods, so it reads from the 30-second level.
      Assert.Same(accepted[2], accepted[3].AggregationSource);
      Assert.Same(accepted[3], accepted[4].AggregationSource);
      Assert.Same(accepted[4], accepted[5].AggregationSource);
    }

    [Fact]
    public void LevelsThatCantBeBuiltAreRefused() {
      new AppInfrastructureBase();
      var none = new List<AggregatorDomain>();
      Assert.False(new AggregatorDomain().Assign(new AggrSettings { SpanUnit = TimeUnit.Month, SpanValue = 1 }, none));
      // 90 seconds is refused when no level exists yet.
      Assert.False(new AggregatorDomain().Assign(new AggrSettings { SpanUnit = TimeUnit.Sec, SpanValue = 90 }, none));
      Assert.False(new MonthAggregatorDomain().Assign(new AggrSettings { SpanUnit = TimeUnit.Day, SpanValue = 1 }, none));
    }
  }
}
