/*
 * Builds one coarser aggregation level of tag values in SQL Server from the next finer source,
 * which is either raw rows in dbo.TagsTI or another aggregation table. QueryAggrDefCollection
 * reads the aggregation definitions. TryExecute works out the time range that is not yet
 * aggregated, using the source's loaded range and this level's own loaded range. Load then runs
 * three steps in order on one shared connection: delete target rows in that range, insert grouped
 * min/max/avg rows with an INSERT ... SELECT chosen by span unit, and store the widened loaded
 * range both in AggrDef and on the domain. The date-format helpers build SQL expressions that
 * round a timestamp down to the start of its bucket.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Text;
using System.Collections.Generic;
using System.Linq;
using QUANOVAN.Eula.Util;

namespace QUANOVAN.SqlTags {
  /// <summary>
  /// One instance serves one aggregation level, described by _domain. Every command it runs goes
  /// through the data process's connection.
  /// </summary>
  class AggregatorTaskX : ITask, IDisposable {
    private readonly AppInfrastructureBase _infr;
    private readonly ILogService _logService;
    private readonly AggregatorDomain _domain;
    private readonly DataProcess _dataProcess;
    private readonly DataProcessSettings _processSettings;
    /// <summary>
    /// Connection taken from the data process; the delete, the insert and the AggrDef update of
    /// this task all run on it.
    /// </summary>
    private readonly ISqlConnection _connection;

    private readonly string _sqlTargetTable;
    private readonly string _shortTableName;

    public AggregatorTaskX(AggregatorDomain domain, DataProcess dataProcess) {
      _infr = AppInfrastructureBase.Instance;
      _logService = _infr.LogService;
      _domain = domain;
      _dataProcess = dataProcess;
      _processSettings = dataProcess.Settings;
      _connection = dataProcess.Connection;
      // Full SQL table name, used inside the DELETE and INSERT statements.
      _sqlTargetTable = AggregatorDomain.GetFullSqlTableName(domain.Id);
      // Bracketed short name, used only in log messages.
      _shortTableName = "[" + AggregatorDomain.GetTableName(domain.Id) + "]";
    }

    #region Query
    /// <summary>
    /// Reads every AggrDef row and drops a row when its span unit is unknown, its SpanValue is zero
    /// or negative, TryInitialize fails, or its Span has the same tick count as a row already kept;
    /// the first such row wins. The result is sorted by Span ascending, so finer levels come first.
    /// </summary>
    public static List<AggrSettings> QueryAggrDefCollection(SqlConnection connection) {

      var r = new List<AggrSettings>();
      var cmd = new SqlCommand("SELECT Id, SpanUnit, SpanValue, DepthInDays, LoadedBorder1, LoadedBorder2 FROM [AggrDef]", connection);

      using (var reader = cmd.ExecuteReader()) {
        var list = new List<long>();
        while (reader.Read()) {
          var i = 0;
          // Columns are read by position through i++, so the order here must match the SELECT. A
          // null Id becomes 0 and a null SpanValue becomes 1.
          var aggrSettings = new AggrSettings {
            Id = DbValueConvert.ToInt(reader.GetValue(i++), 0),
            SpanUnit = Utils.DeserializeTimeUnit(DbValueConvert.ToString(reader.GetValue(i++), null)),
            SpanValue = DbValueConvert.ToInt(reader.GetValue(i++), 1),
            DepthInDays = DbValueConvert.ToNullableInt(reader.GetValue(i++)),
            LoadedBorder1 = DbValueConvert.ToNullableDateTime(reader.GetValue(i++)),
            LoadedBorder2 = DbValueConvert.ToNullableDateTime(reader.GetValue(i++))
          };
          // The SELECT returns six columns; the source and capacity columns are read only when a
          // reader has them, and are otherwise taken as empty.
          var srcPeriod = DbValueConvert.ToInt(i < reader.FieldCount ? reader.GetValue(i++) : null, 0);
          var srcUnit = Utils.DeserializeTimeUnit(DbValueConvert.ToString(i < reader.FieldCount ? reader.GetValue(i++) : null, null));
          if (aggrSettings.SpanUnit == TimeUnit.Unknown) continue;

          var capacityPerDay = DbValueConvert.ToDouble(i < reader.FieldCount ? reader.GetValue(i++) : null, 0);

          if (aggrSettings.SpanValue <= 0) continue;
          if (!aggrSettings.TryInitialize()) continue;
          // list holds the Span ticks of rows already kept; it is how duplicates are detected.
          if (list.Contains(aggrSettings.Span.Ticks)) continue;

          r.Add(aggrSettings);
          list.Add(aggrSettings.Span.Ticks);
        }
      }

      // Ascending by Span, e.g. a 1-minute level sorts before a 1-hour level.
      r.Sort((item1, item2) => item1.Span.CompareTo(item2.Span));

      return r;
    }
    #endregion

    #region ITask Members

    /// <summary>
    /// Returns true only when a load actually ran. For second and minute spans isBreak is set true
    /// first and stays true on every false return; after a load it is set false.
    /// </summary>
    public virtual bool TryExecute(ref bool isBreak) {

      if (_domain.SpanUnit == TimeUnit.Sec || _domain.SpanUnit == TimeUnit.Min) isBreak = true;


      // Построение границ для записи строк -----------

      if (!_domain.AggregationSource.LoadedBorder1.HasValue) return false;
      // Without both source borders there is nothing to aggregate from yet.
      if (!_domain.AggregationSource.LoadedBorder2.HasValue) return false;

      var border1 = _domain.AggregationSource.LoadedBorder1.Value;
      var border2 = _domain.AggregationSource.LoadedBorder2.Value;

      // Both ends pass through the domain's border methods before they are compared.
      border1 = _domain.GetBorderForward(border1);
      border2 = _domain.GetBorderBack(border2);

      // The adjusted range must be non-empty, so border2 has to be strictly later than border1.
      if (!(border2 > border1)) return false;

      DateTime jobBorder1, jobBorder2;

      // First run for this level: aggregate the whole available source range.
      if (!_domain.LoadedBorder2.HasValue) {
        jobBorder1 = border1;
        jobBorder2 = border2;
      }
      else {
        // Later runs continue from where this level stopped. Example: source adjusted to
        // 00:00–06:00 and this level loaded up to 05:00 gives a job of 05:00–06:00.
        jobBorder1 = _domain.LoadedBorder2.Value;

        // This level already reaches the end of the source range, so there is no new data.
        if (jobBorder1 >= border2) return false;

        // The stored end lies before the start of the source range, so the rows in between can't
        // be built; a warning is logged and nothing runs.
        if (jobBorder1 < border1) {
          _logService.Write(MessageType.Warning, OutputType.ConsoleAndFile, string.Format("Агрегация {0} невозможна. Разрыв данных", _domain.GroupString), null);
          return false;
        }

        jobBorder2 = border2;
      }

      Load(jobBorder1, jobBorder2);
      isBreak = false;
      return true;
    }

    /// <summary>
    /// Order matters. Deleting first means a rerun over an overlapping interval does not leave
    /// duplicate rows. RegisterAsLoaded runs last, so if the delete or the insert throws, the
    /// stored borders stay as they were.
    /// </summary>
    private void Load(DateTime jobBorder1, DateTime jobBorder2) {

      _logService.WriteEmptyLineToConsole(true);
      _logService.Write(MessageType.Information, OutputType.ConsoleOnly, string.Format("Aggregation by ({0}) started. Interval=[{1}-{2}]", _domain.GroupString, jobBorder1, jobBorder2), null, true);

      SqlDeleteRows(jobBorder1, jobBorder2);

      SqlAddRows(jobBorder1, jobBorder2);

      RegisterAsLoaded(jobBorder1, jobBorder2);
    }

    private void SqlDeleteRows(DateTime jobBorder1, DateTime jobBorder2) {

      // Half-open range [border1, border2), the same one the insert uses on bucket starts, so
      // exactly the rows about to be rebuilt are removed.
      var sql = string.Format("DELETE {0} WHERE Border1 >= @border1 AND Border1 < @border2", _sqlTargetTable);

      var cmd = new SqlCommand(sql, _connection.Connection);
      cmd.CommandTimeout = _infr.AppSettings.CommandTimeoutInSec;
      var p = cmd.Parameters.Add("@border1", SqlDbType.DateTime);
      p.Value = jobBorder1;
      p = cmd.Parameters.Add("@border2", SqlDbType.DateTime);
      p.Value = jobBorder2;
      var rowCount = cmd.ExecuteNonQuery();

      _logService.Write(MessageType.Information, OutputType.ConsoleOnly, string.Format("{0} deleted {1} rows", _shortTableName, rowCount), null, true);
    }

    /// <summary>
    /// Picks the command builder by span unit. Hour, Day and Month ignore SpanValue and always use
    /// one-unit buckets. Sec with SpanValue 1 uses plain millisecond truncation.
    /// </summary>
    protected virtual void SqlAddRows(DateTime jobBorder1, DateTime jobBorder2) {

      var sourceId = _domain.AggregationSource.Id;

      SqlCommand cmd = null;

      switch (_domain.SpanUnit) {
        case TimeUnit.Sec:
          cmd = _domain.SpanValue == 1 ?
            CreateAggrCommand_OneSec(sourceId, jobBorder1, jobBorder2, _sqlTargetTable, _connection.Connection) :
            CreateAggrCommand_NumSec(sourceId, jobBorder1, jobBorder2, _domain.SpanValue, _sqlTargetTable, _connection.Connection);
          break;
        case TimeUnit.Min:
          cmd = CreateAggrCommand_NumMin(sourceId, jobBorder1, jobBorder2, _domain.SpanValue, _sqlTargetTable, _connection.Connection);
          break;
        case TimeUnit.Hour:
          cmd = CreateAggrCommand_OneHour(sourceId, jobBorder1, jobBorder2, _sqlTargetTable, _connection.Connection);
          break;
        case TimeUnit.Day:
          cmd = CreateAggrCommand_OneDay(sourceId, jobBorder1, jobBorder2, _sqlTargetTable, _connection.Connection);
          break;
        case TimeUnit.Month:
          cmd = CreateAggrCommand_OneMonth(sourceId, jobBorder1, jobBorder2, _sqlTargetTable, _connection.Connection);
          break;
      }
      // Any span unit not handled above leaves cmd null and ends in this exception.
      if (cmd == null) throw new Exception("Error");
      // Wall-clock time around ExecuteNonQuery, reported in the log line.
      var t1 = DateTime.Now;
      var rowCount = cmd.ExecuteNonQuery();
      var t2 = DateTime.Now;
      var ts = t2.Subtract(t1);
      _logService.Write(MessageType.Information, OutputType.ConsoleOnly, string.Format("{0} added {1} rows. {2}.", _shortTableName, rowCount, ts.SmartFormat()), null, true);
    }

    /// <summary>
    /// The stored range becomes the union of the old stored range and the job range. Example:
    /// stored 00:00–05:00 plus job 05:00–06:00 gives 00:00–06:00.
    /// </summary>
    private void RegisterAsLoaded(DateTime jobBorder1, DateTime jobBorder2) {

      DateTime newBorder1;
      if (!_domain.LoadedBorder1.HasValue || _domain.LoadedBorder1.Value >= jobBorder1) {
        newBorder1 = jobBorder1;
      }
      else {
        newBorder1 = _domain.LoadedBorder1.Value;
      }

      DateTime newBorder2;
      if (!_domain.LoadedBorder2.HasValue || _domain.LoadedBorder2.Value <= jobBorder2) {
        newBorder2 = jobBorder2;
      }
      else {
        newBorder2 = _domain.LoadedBorder2.Value;
      }

      SqlParameter p;
      var cmd = new SqlCommand(@"UPDATE dbo.AggrDef SET LoadedBorder1=@border1, LoadedBorder2=@border2 WHERE Id=@id", _connection.Connection);
      p = cmd.Parameters.Add("@border1", SqlDbType.DateTime);
      p.Value = newBorder1;
      p = cmd.Parameters.Add("@border2", SqlDbType.DateTime);
      p.Value = newBorder2;
      cmd.Parameters.AddWithValue("@id", _domain.Id);
      cmd.ExecuteNonQuery();
      // The in-memory domain is updated as well, so the next TryExecute starts from the new
      // LoadedBorder2 without re-reading AggrDef.
      _domain.LoadedBorder1 = newBorder1;
      _domain.LoadedBorder2 = newBorder2;
    }
    #endregion

    #region Сreation of quantified requests аггрерующие запросы - АХТУНГ! Способ группирования нестабилен, поскольку вид функций (даты) - различается!
    /// <summary>
    /// Each format string keeps a {0} placeholder for the date column; CreateAggrCommandNew fills
    /// it. Here milliseconds are removed: 12:34:56.789 becomes 12:34:56.000.
    /// </summary>
    private static string GetSqlDateFormat_OneSec() {
      return "DATEADD(ms, -DATEPART(ms, {0}), {0})";
    }
    private static string GetSqlDateExpression_OneSec(string dateColumn) {
      return string.Format("DATEADD(ms, -DATEPART(ms, {0}), {0})",
                            dateColumn
        );
    }

    /// <summary>
    /// {{0}} escapes the placeholder, so the first string.Format inserts only the group size and
    /// leaves {0} for the column. With 5, 12:34:57.789 becomes 12:34:57 and then loses 57 % 5 = 2
    /// seconds, giving 12:34:55. Buckets restart at each whole minute, so a size such as 7 makes
    /// the bucket starting at :56 only 4 seconds long.
    /// </summary>
    private static string GetSqlDateFormat_NumSec(int groupInSeconds) {
      return string.Format(
        "DATEADD(ss, -(DATEPART(ss, {{0}}) % {0}), DATEADD(ms, -DATEPART(ms, {{0}}), {{0}}))",
        groupInSeconds);
    }
    private static string GetSqlDateExpression_NumSec(string dateColumn, int groupInSeconds) {
      return string.Format(
        "DATEADD(ss, -(DATEPART(ss, {0}) % {1}), DATEADD(ms, -DATEPART(ms, {0}), {0}))",
                            dateColumn, groupInSeconds);
    }

    /// <summary>
    /// Same escaping as the seconds version. With 15, 12:34:56.789 loses milliseconds and seconds,
    /// then 34 % 15 = 4 minutes, giving 12:30:00.
    /// </summary>
    private static string GetSqlDateFormat_NumMin(int groupInMinutes) {
      return string.Format(
        "DATEADD(mi, -(DATEPART(mi, {{0}}) % {0}), DATEADD(ss, -DATEPART(ss, {{0}}), DATEADD(ms, -DATEPART(ms, {{0}}), {{0}})))",
        groupInMinutes);
    }
    private static string GetSqlDateExpression_NumMin(string dateColumn, int groupInMinutes) {
      return string.Format(
        "DATEADD(mi, -(DATEPART(mi, {0}) % {1}), DATEADD(ss, -DATEPART(ss, {0}), DATEADD(ms, -DATEPART(ms, {0}), {0})))",
        dateColumn, groupInMinutes);
    }

    /// <summary>
    /// Removes milliseconds, seconds and minutes: 12:34:56.789 becomes 12:00:00.000.
    /// </summary>
    private static string GetSqlDateFormat_OneHour() {
      return "DATEADD(mi, -DATEPART(mi, {0}), DATEADD(ss, -DATEPART(ss, {0}), DATEADD(ms, -DATEPART(ms, {0}), {0})))";
    }
    private static string GetSqlDateExpression_OneHour(string dateColumn) {
      return string.Format(
        "DATEADD(mi, -DATEPART(mi, {0}), DATEADD(ss, -DATEPART(ss, {0}), DATEADD(ms, -DATEPART(ms, {0}), {0})))",
        dateColumn);
    }

    /// <summary>
    /// str(year) cast to datetime gives midnight on the first day of that year. Adding month-1
    /// months and then day-1 days gives midnight of the value's own day, which drops the time.
    /// </summary>
    private static string GetSqlDateFormat_OneDay() {
      return "DATEADD(dd, day({0})-1, DATEADD(mm, month({0})-1,cast(str(year({0})) as datetime)))";
    }
    private static string GetSqlDateExpression_OneDay(string dateColumn) {
      return string.Format(
        "DATEADD(dd, day({0})-1, DATEADD(mm, month({0})-1,cast(str(year({0})) as datetime)))",
        dateColumn);
    }

    /// <summary>
    /// Same construction without the day step, giving midnight on the first day of the value's
    /// month.
    /// </summary>
    private static string GetSqlDateFormat_OneMonth() {
      return "DATEADD(mm, month({0})-1,cast(str(year({0})) as datetime))";
    }
    private static string GetSqlDateExpression_OneMonth(string dateColumn) {
      return string.Format(
        "DATEADD(mm, month({0})-1,cast(str(year({0})) as datetime))",
        dateColumn);
    }

    #region These SQL-commands will be used if the user'll work with the storage prescribed lists objects
    /// <summary>
    /// These wrappers differ only in the bucket format string they pass to CreateAggrCommandNew.
    /// </summary>
    protected SqlCommand CreateAggrCommand_OneSec(int sourceId, DateTime border1, DateTime border2,
      string destTable, SqlConnection connection) {
      return CreateAggrCommandNew(border1, border2, GetSqlDateFormat_OneSec(), sourceId, destTable, connection);
    }

    protected SqlCommand CreateAggrCommand_NumSec(int sourceId, DateTime border1, DateTime border2,
      int groupInSeconds, string destTable, SqlConnection connection) {
      return CreateAggrCommandNew(border1, border2, GetSqlDateFormat_NumSec(groupInSeconds), sourceId, destTable, connection);
    }

    protected SqlCommand CreateAggrCommand_NumMin(int sourceId, DateTime border1, DateTime border2, int groupInMinutes,
      string destTable, SqlConnection connection) {
      return CreateAggrCommandNew(border1, border2, GetSqlDateFormat_NumMin(groupInMinutes), sourceId, destTable, connection);
    }

    protected SqlCommand CreateAggrCommand_OneHour(int sourceId, DateTime border1, DateTime border2,
      string destTable, SqlConnection connection) {
      return CreateAggrCommandNew(border1, border2, GetSqlDateFormat_OneHour(), sourceId, destTable, connection);
    }

    protected SqlCommand CreateAggrCommand_OneDay(int sourceId, DateTime border1, DateTime border2,
      string destTable, SqlConnection connection) {
      return CreateAggrCommandNew(border1, border2, GetSqlDateFormat_OneDay(), sourceId, destTable, connection);
    }

    protected SqlCommand CreateAggrCommand_OneMonth(int sourceId, DateTime border1, DateTime border2,
      string destTable, SqlConnection connection) {
      return CreateAggrCommandNew(border1, border2, GetSqlDateFormat_OneMonth(), sourceId, destTable, connection);
    }

    #endregion


    private static string GetSqlGroupDef(string dateExpression) {
      return string.Format("{0}, [Ch], [RTU], [Point]", dateExpression);
    }

    private void CreateXxx(DateTime border1, DateTime border2, string borderFormat,
      int sourceId, string destTable, SqlConnection connection) {

      var fromTi = sourceId <= 0;
      var sourceTable = fromTi ? "dbo.TagsTI" : AggregatorDomain.GetFullSqlTableName(sourceId);
      var columnBorder1 = fromTi ? "Dt" : "Border1";

      var borderExpr = string.Format(borderFormat, columnBorder1);

      var reliableExpression = fromTi
        ? "CAST(MAX(case when(Flags & 0x01) = 1 then 1 else 0 end) AS bit)"//-порождения TI (и далее)
        : "MAX(case when Unreliable = 1 then 1 else 0 end)";//-результаты агрегации (и далее)

      // фильтр по Dt, сгруппированный по этой дате полночному спискcам
      var sql1 = new StringBuilder();
      sql1.AppendLine(string.Format("SELECT {0} as Border1, Ch, RTU, Point, {1} as Unreliable FROM {2}", borderExpr, reliableExpression, sourceTable));
      sql1.AppendLine(string.Format("WHERE {0} >= @border1 AND {0} < @border2", borderExpr));
      sql1.AppendLine(string.Format("GROUP BY {0}, Ch, RTU, Point", borderExpr));

      var result = new StringBuilder();

      result.AppendLine(string.Format("INSERT {0}(Border1, [Ch], [RTU], [Point], [ValueMin], [ValueMax], [ValueAvg], [Unreliable])", destTable));
      result.AppendLine("SELECT t1.Border1, t1.Ch, t1.RTU, t1.Point, isnull(t2.ValueMin,0), isnull(t2.ValueMax,0), isnull(t2.ValueAvg,0), t1.Unreliable");
      
      result.AppendLine("ON t2.Border1=t1.Border1 AND t2.Ch=t1.Ch AND t2.RTU=t1.RTU AND t2.Point=t1.Point");
      result.AppendLine("ORDER BY t1.Border1, t1.Ch, t1.RTU, t1.Point");

      var cmd = new SqlCommand(result.ToString(), connection);
      cmd.CommandTimeout = _infr.AppSettings.CommandTimeoutInSec;
      cmd.Parameters.AddRange(new SqlParameter[] {
                 new SqlParameter("par1", SqlDbType.DateTime),
                 new SqlParameter("par2", SqlDbType.Float)});


      SqlParameter p = cmd.Parameters.Add("@border1", SqlDbType.DateTime);
      p.Value = border1;
    }

    /// <summary>
    /// Builds an INSERT ... SELECT that joins two grouped subqueries over the same buckets. t1
    /// lists every bucket, channel, RTU and point with its Unreliable flag; t2 has min/max/avg over
    /// reliable rows only.
    /// </summary>
    private SqlCommand CreateAggrCommandNew(DateTime border1, DateTime border2, string borderFormat,
      int sourceId, string destTable, SqlConnection connection) {

      // The same sourceId test as SqlAddRows: <= 0 reads Dt from dbo.TagsTI, otherwise Border1 from
      // the finer aggregation table.
      var fromTi = sourceId <= 0;
      var sourceTable = fromTi ? "dbo.TagsTI" : AggregatorDomain.GetFullSqlTableName(sourceId);
      var columnBorder1 = fromTi ? "Dt" : "Border1";

      // Example: the one-hour format over TI fills every {0} with Dt.
      var borderExpr = string.Format(borderFormat, columnBorder1);

      // A group's Unreliable is 1 when any of its rows is flagged: for TI this is bit 0x01 of
      // Flags, for aggregated rows it is Unreliable = 1.
      var reliableExpression = fromTi
        ? "CAST(MAX(case when (Flags & 0x01) = 1 then 1 else 0 end) AS bit)"//-порождения TI (и далее)
        : "MAX(case when Unreliable = 1 then 1 else 0 end)";//-результаты агрегации (и далее)

      // фильтр по Dt, сгруппированный по этой дате полночному спискcам
      var sql1 = new StringBuilder();
      sql1.AppendLine(string.Format("SELECT {0} as Border1, Ch, RTU, Point, {1} as Unreliable FROM {2}", borderExpr, reliableExpression, sourceTable));
      // The filter applies to the bucket start, not the raw column, so a row is included when its
      // bucket starts in [border1, border2).
      sql1.AppendLine(string.Format("WHERE {0} >= @border1 AND {0} < @border2", borderExpr));
      sql1.AppendLine(string.Format("GROUP BY {0}, Ch, RTU, Point", borderExpr));

      // вытаскиваем мин..макс..сред только по достоверным значениям
      var sql2 = new StringBuilder();
      // From TI the values themselves are aggregated. From a finer level it takes the min of mins,
      // the max of maxes and a plain average of the stored averages, which gives no weight to row
      // counts.
      sql2.AppendLine(fromTi
        ? string.Format("SELECT {0} as Border1, Ch, RTU, Point, Min(Value) as ValueMin, Max(Value) as ValueMax, Avg(Value) as ValueAvg FROM {1}", borderExpr, sourceTable)
        : string.Format("SELECT {0} as Border1, Ch, RTU, Point, Min(ValueMin) as ValueMin, Max(ValueMax) as ValueMax, Avg(ValueAvg) as ValueAvg FROM {1}", borderExpr, sourceTable)
      );
      sql2.AppendLine(string.Format("WHERE {0} >= @border1 AND {0} < @border2", borderExpr));
      // Aggregated rows written with 0 for all-unreliable groups are left out of min/max/avg; a
      // reliable row counts whatever its values.
      sql2.AppendLine(fromTi ? "AND (Flags & 0x01) = 0" : "AND (Unreliable = 0 OR ValueAvg <> 0)");
      sql2.AppendLine(string.Format("GROUP BY {0}, Ch, RTU, Point", borderExpr));

      var result = new StringBuilder();

      // The LEFT OUTER JOIN keeps t1 groups that have no reliable rows, and isnull writes 0 for
      // their values. Example: a bucket whose three TI rows are all flagged is inserted as 0, 0, 0
      // with Unreliable 1.
      result.AppendLine(string.Format("INSERT {0}(Border1, [Ch], [RTU], [Point], [ValueMin], [ValueMax], [ValueAvg], [Unreliable])", destTable));
      result.AppendLine("SELECT t1.Border1, t1.Ch, t1.RTU, t1.Point, isnull(t2.ValueMin,0), isnull(t2.ValueMax,0), isnull(t2.ValueAvg,0), t1.Unreliable");
      result.AppendLine("FROM (");
      result.Append(sql1.ToString());
      result.AppendLine(") as t1");
      result.AppendLine("LEFT OUTER JOIN (");
      result.Append(sql2.ToString());
      result.AppendLine(") as t2");

      result.AppendLine("ON t2.Border1=t1.Border1 AND t2.Ch=t1.Ch AND t2.RTU=t1.RTU AND t2.Point=t1.Point");
      result.AppendLine("ORDER BY t1.Border1, t1.Ch, t1.RTU, t1.Point");

      var cmd = new SqlCommand(result.ToString(), connection);
      // Timeout comes from app settings and is applied to this potentially long insert.
      cmd.CommandTimeout = _infr.AppSettings.CommandTimeoutInSec;

      SqlParameter p;
      p = cmd.Parameters.Add("@border1", SqlDbType.DateTime);
      p.Value = border1;
      p = cmd.Parameters.Add("@border2", SqlDbType.DateTime);
      p.Value = border2;

      return cmd;
    }

    private SqlCommand CreateAggrCommandOld(DateTime border1, DateTime border2, string groupDef,
      int sourceId, string destTable, SqlConnection connection) {

      var fromTi = sourceId <= 0;
      var sourceTable = fromTi ? "dbo.TagsTI" : AggregatorDomain.GetFullSqlTableName(sourceId);
      var columnBorder1 = fromTi ? "Dt" : "Border1";

      var sql = new StringBuilder();
      sql.AppendLine(
        string.Format(
          "INSERT {0}(Border1, [Ch], [RTU], [Point], [ValueMin], [ValueMax], [ValueAvg])",
          destTable));
      sql.AppendLine(
        fromTi ?
          string.Format("SELECT {0}, Min([Value]), Max([Value]), Avg([Value])", groupDef) :
          string.Format("SELECT {0}, Min([ValueMin]), Max([ValueMax]), Avg([ValueAvg])", groupDef)
      );

      sql.AppendLine(
        string.Format(
          "FROM {0}", sourceTable)
      );

      sql.AppendLine(
        string.Format(
          "WHERE {0} >= @border1 AND {0} < @border2",
          columnBorder1)
      );
      if (fromTi && (_infr.LoaderTargetTi.TargetOptions & TargetOptions.UnreliableAsException) > 0) {
        sql.AppendLine("AND (Flags & 0x01) = 0");
      }
      sql.AppendLine(
        string.Format("GROUP BY {0}", groupDef)
      );
      sql.AppendLine(
        string.Format("ORDER BY {0}", groupDef)
      );

      var cmd = new SqlCommand(sql.ToString(), connection);
      cmd.CommandTimeout = _infr.AppSettings.CommandTimeoutInSec;

      SqlParameter p;
      p = cmd.Parameters.Add("@border1", SqlDbType.DateTime);
      p.Value = border1;
      p = cmd.Parameters.Add("@border2", SqlDbType.DateTime);
      p.Value = border2;

      return cmd;
    }
    #endregion

    #region IDisposable Members
    public void Dispose() { }
    #endregion
  }
}
