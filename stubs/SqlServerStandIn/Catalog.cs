// A stand-in for SQL Server that hands statements to PostgreSQL.
// This file: what the stand-in keeps in each PostgreSQL database (schema dbo, helper functions in
// schema tsql, original names and T-SQL types as comments) and the catalog queries it answers with.
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Npgsql;

namespace SqlServerStandIn;

static class Catalog
{
  // Run once per database and process: schema dbo, and in schema tsql the conversions the translator
  // calls for CAST(x AS datetime) (four digits: 1 January of that year), CAST(x AS bit) and STR(x, ...).
  const string Setup = @"begin;
select pg_advisory_xact_lock(14330);
create schema if not exists dbo;
create schema if not exists tsql;
create or replace function tsql.todatetime(v timestamp) returns timestamp language sql immutable as 'select v::timestamp(3)';
create or replace function tsql.todatetime(v text) returns timestamp language sql stable as $$
 select case when btrim(v) ~ '^\d{4}$' then make_timestamp(btrim(v)::int, 1, 1, 0, 0, 0)
     when btrim(v) ~ '^\d{8}$' then to_date(btrim(v), 'YYYYMMDD')::timestamp
     else btrim(v)::timestamp(3) end$$;
create or replace function tsql.tobit(v double precision) returns smallint language sql immutable
 as $$select (case when v <> 0 then 1 when v = 0 then 0 end)::smallint$$;
create or replace function tsql.str(v double precision, width int default 10, places int default 0) returns varchar
 language sql immutable as $$
 select case when length(round(v::numeric, places)::text) > width then repeat('*', width)
     else lpad(round(v::numeric, places)::text, width) end$$;
commit;";

  // Each column made through the stand-in carries the comment 'OriginalName|t-sql type'; each table
  // the comment 'OriginalName'; each database the comment 'OriginalName'.
  const string NameOf = "(case when lower(split_part(d.description, '|', 1)) = a.attname then split_part(d.description, '|', 1) else a.attname end)::text";
  const string TableName = "(case when lower(obj_description(c.oid, 'pg_class')) = c.relname then obj_description(c.oid, 'pg_class') else c.relname end)::text";
  public const string DatabaseName = "(case when lower(shobj_description(d.oid, 'pg_database')) = d.datname then shobj_description(d.oid, 'pg_database') else d.datname end)::text";
  const string Described = "left join pg_description d on d.objoid = a.attrelid and d.classoid = 'pg_class'::regclass and d.objsubid = a.attnum ";
  const string UserTables = "c.relkind in ('r', 'v', 'p') and n.nspname not in ('information_schema', 'tsql') and n.nspname not like 'pg\\_%' ";

  static readonly object Lock = new();
  static readonly HashSet<string> Ready = new();
  static readonly Dictionary<string, Dictionary<long, (string Name, string Type)>> Known =
    new Dictionary<string, Dictionary<long, (string, string)>>();

  public static void Prepare(NpgsqlConnection pg, string database)
  {
    lock (Lock)
    {
      if (Ready.Contains(database)) return;
      using (var cmd = new NpgsqlCommand(Setup, pg)) cmd.ExecuteNonQuery();
      Ready.Add(database);
    }
  }

  public static long Key(uint table, int column) => ((long)table << 16) | (ushort)column;

  // Original names and T-SQL types of the columns of a database, by table oid and column number.
  public static Dictionary<long, (string Name, string Type)> Columns(NpgsqlConnection pg, string database)
  {
    lock (Lock)
    {
      if (Known.TryGetValue(database, out var known)) return known;
      known = new Dictionary<long, (string, string)>();
      const string sql = "select objoid::bigint, objsubid, description from pg_description " +
        "where classoid = 'pg_class'::regclass and objsubid > 0 and strpos(description, '|') > 0";
      using (var cmd = new NpgsqlCommand(sql, pg))
      using (var r = cmd.ExecuteReader())
        while (r.Read())
        {
          string[] parts = r.GetString(2).Split('|');
          known[Key((uint)r.GetInt64(0), r.GetInt32(1))] = (parts[0], parts[1]);
        }
      Known[database] = known;
      return known;
    }
  }

  // Called after DDL (names are read again before the next result set) and, with made, after
  // CREATE DATABASE (the database gets ready again on first use).
  public static void Stale(string database, bool made = false)
  {
    lock (Lock)
    {
      Known.Remove(database);
      if (made) Ready.Remove(database);
    }
  }

  // The queries SqlConnection.GetSchema sends for Columns, Tables and Databases (server version 9),
  // answered from PostgreSQL's catalog: names in their original case, restrictions compared as
  // whole names without regard to case, as those queries compare them.
  public static PgStatement Recognize(string text, string catalog, string maintenance)
  {
    var st = new PgStatement { Kind = Kind.Query, Command = 0xC1 };
    string cat = Translator.Literal(catalog);
    if (Regex.IsMatch(text, @"\bfrom\s+INFORMATION_SCHEMA\.COLUMNS\b", RegexOptions.IgnoreCase))
    {
      st.Params.AddRange(new[] { "catalog", "owner", "table", "column" });
      st.Sql = "select " + cat + "::text as \"TABLE_CATALOG\", n.nspname::text as \"TABLE_SCHEMA\", " + TableName +
        " as \"TABLE_NAME\", " + NameOf + @" as ""COLUMN_NAME"", a.attnum::int as ""ORDINAL_POSITION"",
 pg_get_expr(ad.adbin, ad.adrelid) as ""COLUMN_DEFAULT"", case when a.attnotnull then 'NO' else 'YES' end as ""IS_NULLABLE"",
 t.name as ""DATA_TYPE"",
 case when p.octets > 0 then (case when t.size = 'max' then -1 else t.size::int end) end as ""CHARACTER_MAXIMUM_LENGTH"",
 case when p.octets > 0 then (case when t.size = 'max' then -1 else p.octets * t.size::int end) end as ""CHARACTER_OCTET_LENGTH"",
 p.prec::smallint as ""NUMERIC_PRECISION"", p.radix::smallint as ""NUMERIC_PRECISION_RADIX"", p.scale as ""NUMERIC_SCALE"",
 p.dtprec::smallint as ""DATETIME_PRECISION"", null::text as ""CHARACTER_SET_CATALOG"", null::text as ""CHARACTER_SET_SCHEMA"",
 p.charset as ""CHARACTER_SET_NAME"",
 null::text as ""COLLATION_CATALOG""
from pg_attribute a join pg_class c on c.oid = a.attrelid join pg_namespace n on n.oid = c.relnamespace
left join pg_attrdef ad on ad.adrelid = a.attrelid and ad.adnum = a.attnum " + Described + @"
cross join lateral (select coalesce(nullif(split_part(d.description, '|', 2), ''), format_type(a.atttypid, null)) as spec) f
cross join lateral (select split_part(f.spec, '(', 1) as name, nullif(rtrim(split_part(f.spec, '(', 2), ')'), '') as size) t
left join (values ('tinyint', 3, 10, 0, null, null, null), ('smallint', 5, 10, 0, null, null, null), ('int', 10, 10, 0, null, null, null),
 ('bigint', 19, 10, 0, null, null, null), ('real', 24, 2, null, null, null, null), ('float', 53, 2, null, null, null, null),
 ('datetime', null, null, null, 3, null, null), ('smalldatetime', null, null, null, 0, null, null), ('char', null, null, null, null, 'cp1251', 1),
 ('varchar', null, null, null, null, 'cp1251', 1), ('nchar', null, null, null, null, 'UNICODE', 2), ('nvarchar', null, null, null, null, 'UNICODE', 2),
 ('binary', null, null, null, null, null, 1), ('varbinary', null, null, null, null, null, 1)) p(name, prec, radix, scale, dtprec, charset, octets)
 on p.name = t.name
where " + UserTables + @"and a.attnum > 0 and not a.attisdropped
 and ($1::text is null or lower($1::text) = lower(" + cat + @"))
 and ($2::text is null or lower($2::text) = lower(n.nspname))
 and ($3::text is null or lower($3::text) = lower(" + TableName + @"))
 and ($4::text is null or lower($4::text) = lower(" + NameOf + @"))
order by 1, 2, lower(" + TableName + "), lower(" + NameOf + ")";
      return st;
    }
    if (Regex.IsMatch(text, @"\bfrom\s+INFORMATION_SCHEMA\.TABLES\b", RegexOptions.IgnoreCase))
    {
      st.Params.AddRange(new[] { "catalog", "owner", "name", "tabletype" });
      st.Sql = "select " + cat + "::text as \"TABLE_CATALOG\", n.nspname::text as \"TABLE_SCHEMA\", " + TableName +
        @" as ""TABLE_NAME"", case c.relkind when 'v' then 'VIEW' else 'BASE TABLE' end as ""TABLE_TYPE""
from pg_class c join pg_namespace n on n.oid = c.relnamespace
where " + UserTables + @"
 and ($1::text is null or lower($1::text) = lower(" + cat + @"))
 and ($2::text is null or lower($2::text) = lower(n.nspname))
 and ($3::text is null or lower($3::text) = lower(" + TableName + @"))
 and ($4::text is null or upper($4::text) = case c.relkind when 'v' then 'VIEW' else 'BASE TABLE' end)";
      return st;
    }
    if (Regex.IsMatch(text, @"\bfrom\s+(\[?master\]?\s*\.\s*(\[?dbo\]?)?\s*\.\s*)?\[?sysdatabases\b", RegexOptions.IgnoreCase))
    {
      string name = "(case when d.datname = " + Translator.Literal(maintenance) + " then 'master' else " + DatabaseName + " end)";
      st.Params.Add("name");
      st.Sql = "select " + name + @" as database_name, d.oid::int as dbid,
 (pg_stat_file('base/' || d.oid || '/PG_VERSION')).modification::timestamp(3) as create_date
from pg_database d where not d.datistemplate and d.datallowconn
 and ($1::text is null or lower($1::text) = lower(" + name + @"))
order by d.oid";
      return st;
    }
    return null;
  }

  // sp_tablecollations_90 / _100, run by SqlBulkCopy for its destination table: one row per column
  // in the order of SELECT *, with the collation of the text columns.
  public static PgStatement TableCollations(string table)
  {
    var parts = Translator.Tokenize(table).Where(t => t.IsName).Select(t => "\"" + t.L.Replace("\"", "\"\"") + "\"").Prepend("dbo");
    string name = string.Join(".", parts.TakeLast(2));
    return new PgStatement
    {
      Kind = Kind.Query,
      Command = 0xC1,
      Sql = "select a.attnum::int as colid, " + NameOf + @" as name,
 case when t.typcategory = 'S' then '\x" + System.Convert.ToHexString(Tds.Collation) + @"'::bytea end as tds_collation,
 case when t.typcategory = 'S' then '" + Tds.CollationName + @"' end as collation_name
from pg_attribute a join pg_type t on t.oid = a.atttypid " + Described + @"
where a.attrelid = to_regclass(" + Translator.Literal(name) + ") and a.attnum > 0 and not a.attisdropped order by a.attnum"
    };
  }
}
