// SQL Server stand-in: the PostgreSQL functions, operators and catalog tables the translated T-SQL relies on,
// installed once per database (see SqlConnection).
using Npgsql;

#if MICROSOFT_DATA_SQLCLIENT
namespace Microsoft.Data.SqlClient;
#else
namespace System.Data.SqlClient;
#endif

internal static class PgSetup
{
	private static readonly HashSet<string> Done = new();

	public static void Ensure(NpgsqlConnection pg)
	{
		string key = pg.Host + ":" + pg.Port + "/" + pg.Database;
		lock (Done) if (Done.Contains(key)) return;
		using (var check = new NpgsqlCommand("SELECT to_regprocedure('public.tsql_setup_v7()') IS NOT NULL", pg))
		{
			if (check.ExecuteScalar() is not true)
			{
				using var tx = pg.BeginTransaction();
				using (var l = new NpgsqlCommand("SELECT pg_advisory_xact_lock(7345001)", pg, tx)) l.ExecuteNonQuery();
				using (var c = new NpgsqlCommand(Script, pg, tx)) c.ExecuteNonQuery();
				tx.Commit();
			}
		}
		lock (Done) Done.Add(key);
	}

	private const string Script = """
CREATE SCHEMA IF NOT EXISTS tsql;
CREATE SCHEMA IF NOT EXISTS sys;
CREATE TABLE IF NOT EXISTS tsql.procs (name text PRIMARY KEY, params text NOT NULL, body text NOT NULL);
CREATE TABLE IF NOT EXISTS tsql.names (lower text PRIMARY KEY, original text NOT NULL, is_bit boolean NOT NULL DEFAULT false);
CREATE TABLE IF NOT EXISTS tsql.types (name text PRIMARY KEY, columns text NOT NULL, names text NOT NULL);
CREATE SEQUENCE IF NOT EXISTS tsql.rowversion;
CREATE OR REPLACE FUNCTION tsql.rowversion_touch() RETURNS trigger LANGUAGE plpgsql AS $$
BEGIN NEW := jsonb_populate_record(NEW, jsonb_build_object(TG_ARGV[0], int8send(nextval('tsql.rowversion')))); RETURN NEW; END $$;
CREATE OR REPLACE FUNCTION public.sysutcdatetime() RETURNS timestamp LANGUAGE sql STABLE AS $$ SELECT statement_timestamp() AT TIME ZONE 'UTC' $$;
CREATE OR REPLACE FUNCTION public.getutcdate() RETURNS timestamp LANGUAGE sql STABLE AS $$ SELECT statement_timestamp() AT TIME ZONE 'UTC' $$;
CREATE OR REPLACE FUNCTION public.getdate() RETURNS timestamp LANGUAGE sql STABLE AS $$ SELECT statement_timestamp() AT TIME ZONE 'UTC' $$;
CREATE OR REPLACE FUNCTION public.sysdatetime() RETURNS timestamp LANGUAGE sql STABLE AS $$ SELECT statement_timestamp() AT TIME ZONE 'UTC' $$;
CREATE OR REPLACE FUNCTION public.sysdatetimeoffset() RETURNS timestamptz LANGUAGE sql STABLE AS $$ SELECT statement_timestamp() $$;
CREATE OR REPLACE FUNCTION public.newid() RETURNS uuid LANGUAGE sql VOLATILE AS $$ SELECT gen_random_uuid() $$;
CREATE OR REPLACE FUNCTION public.db_id() RETURNS integer LANGUAGE sql STABLE AS $$ SELECT 1 $$;
CREATE OR REPLACE FUNCTION public.len(v text) RETURNS integer LANGUAGE sql IMMUTABLE AS $$ SELECT length(rtrim(v)) $$;
CREATE OR REPLACE FUNCTION public.datalength(v text) RETURNS integer LANGUAGE sql IMMUTABLE AS $$ SELECT length(v) * 2 $$;
CREATE OR REPLACE FUNCTION public.datalength(v bytea) RETURNS integer LANGUAGE sql IMMUTABLE AS $$ SELECT octet_length(v) $$;
CREATE OR REPLACE FUNCTION public.charindex(f text, s text) RETURNS integer LANGUAGE sql IMMUTABLE AS $$ SELECT strpos(s, f) $$;
CREATE OR REPLACE FUNCTION public.charindex(f text, s text, st integer) RETURNS integer LANGUAGE sql IMMUTABLE AS $$ SELECT CASE WHEN strpos(substr(s, greatest(st, 1)), f) = 0 THEN 0 ELSE strpos(substr(s, greatest(st, 1)), f) + greatest(st, 1) - 1 END $$;
CREATE OR REPLACE FUNCTION public.tsql_unit(u text) RETURNS interval LANGUAGE sql IMMUTABLE AS $$
  SELECT CASE lower(u) WHEN 'year' THEN interval '1 year' WHEN 'yy' THEN interval '1 year' WHEN 'yyyy' THEN interval '1 year'
    WHEN 'quarter' THEN interval '3 months' WHEN 'qq' THEN interval '3 months' WHEN 'month' THEN interval '1 month' WHEN 'mm' THEN interval '1 month' WHEN 'm' THEN interval '1 month'
    WHEN 'week' THEN interval '7 days' WHEN 'wk' THEN interval '7 days' WHEN 'ww' THEN interval '7 days' WHEN 'day' THEN interval '1 day' WHEN 'dd' THEN interval '1 day' WHEN 'd' THEN interval '1 day'
    WHEN 'hour' THEN interval '1 hour' WHEN 'hh' THEN interval '1 hour' WHEN 'minute' THEN interval '1 minute' WHEN 'mi' THEN interval '1 minute' WHEN 'n' THEN interval '1 minute'
    WHEN 'second' THEN interval '1 second' WHEN 'ss' THEN interval '1 second' WHEN 's' THEN interval '1 second'
    WHEN 'millisecond' THEN interval '1 millisecond' WHEN 'ms' THEN interval '1 millisecond' ELSE interval '1 microsecond' END $$;
CREATE OR REPLACE FUNCTION public.dateadd(u text, n double precision, d timestamp) RETURNS timestamp LANGUAGE sql IMMUTABLE AS $$
  SELECT CASE WHEN lower(u) IN ('year','yy','yyyy','quarter','qq','month','mm','m') THEN d + trunc(n)::int * tsql_unit(u) ELSE d + n * tsql_unit(u) END $$;
CREATE OR REPLACE FUNCTION public.dateadd(u text, n double precision, d timestamptz) RETURNS timestamptz LANGUAGE sql STABLE AS $$
  SELECT CASE WHEN lower(u) IN ('year','yy','yyyy','quarter','qq','month','mm','m') THEN d + trunc(n)::int * tsql_unit(u) ELSE d + n * tsql_unit(u) END $$;
CREATE OR REPLACE FUNCTION public.dateadd(u text, n double precision, d date) RETURNS timestamp LANGUAGE sql IMMUTABLE AS $$ SELECT dateadd(u, n, d::timestamp) $$;
CREATE OR REPLACE FUNCTION public.datediff(u text, a timestamp, b timestamp) RETURNS integer LANGUAGE sql IMMUTABLE AS $$
  SELECT CASE lower(u)
    WHEN 'year' THEN (extract(year FROM b) - extract(year FROM a))::int WHEN 'yy' THEN (extract(year FROM b) - extract(year FROM a))::int
    WHEN 'month' THEN ((extract(year FROM b) - extract(year FROM a)) * 12 + extract(month FROM b) - extract(month FROM a))::int
    WHEN 'mm' THEN ((extract(year FROM b) - extract(year FROM a)) * 12 + extract(month FROM b) - extract(month FROM a))::int
    WHEN 'day' THEN (b::date - a::date) WHEN 'dd' THEN (b::date - a::date) WHEN 'd' THEN (b::date - a::date)
    WHEN 'hour' THEN (extract(epoch FROM date_trunc('hour', b) - date_trunc('hour', a)) / 3600)::int
    WHEN 'hh' THEN (extract(epoch FROM date_trunc('hour', b) - date_trunc('hour', a)) / 3600)::int
    WHEN 'minute' THEN (extract(epoch FROM date_trunc('minute', b) - date_trunc('minute', a)) / 60)::int
    WHEN 'mi' THEN (extract(epoch FROM date_trunc('minute', b) - date_trunc('minute', a)) / 60)::int
    WHEN 'second' THEN extract(epoch FROM date_trunc('second', b) - date_trunc('second', a))::int
    WHEN 'ss' THEN extract(epoch FROM date_trunc('second', b) - date_trunc('second', a))::int
    WHEN 'millisecond' THEN (extract(epoch FROM b - a) * 1000)::int WHEN 'ms' THEN (extract(epoch FROM b - a) * 1000)::int
    ELSE (extract(epoch FROM b - a) * 1000000)::int END $$;
CREATE OR REPLACE FUNCTION public.datediff(u text, a timestamptz, b timestamptz) RETURNS integer LANGUAGE sql STABLE AS $$ SELECT datediff(u, a AT TIME ZONE 'UTC', b AT TIME ZONE 'UTC') $$;
CREATE OR REPLACE FUNCTION public.datepart(u text, d timestamp) RETURNS integer LANGUAGE sql IMMUTABLE AS $$
  SELECT CASE lower(u) WHEN 'weekday' THEN extract(dow FROM d)::int + 1 WHEN 'dw' THEN extract(dow FROM d)::int + 1 WHEN 'dayofyear' THEN extract(doy FROM d)::int
    WHEN 'yy' THEN extract(year FROM d)::int WHEN 'mm' THEN extract(month FROM d)::int WHEN 'dd' THEN extract(day FROM d)::int WHEN 'hh' THEN extract(hour FROM d)::int
    WHEN 'mi' THEN extract(minute FROM d)::int WHEN 'ss' THEN extract(second FROM d)::int ELSE extract(epoch FROM d)::int * 0 + date_part(lower(u), d)::int END $$;
CREATE OR REPLACE FUNCTION public.tsql_jtext(v jsonb) RETURNS text LANGUAGE sql IMMUTABLE AS $$
  SELECT CASE jsonb_typeof(v) WHEN 'string' THEN v #>> '{}' WHEN 'null' THEN NULL ELSE v::text END $$;
CREATE OR REPLACE FUNCTION public.tsql_jcol(v jsonb, p text) RETURNS text LANGUAGE sql IMMUTABLE AS $$
  SELECT CASE jsonb_typeof(r) WHEN 'string' THEN r #>> '{}' WHEN 'null' THEN NULL WHEN 'boolean' THEN CASE WHEN r = 'true'::jsonb THEN '1' ELSE '0' END
    WHEN 'object' THEN NULL WHEN 'array' THEN NULL ELSE r::text END FROM (SELECT jsonb_path_query_first(v, p::jsonpath) AS r) s $$;
CREATE OR REPLACE FUNCTION public.tsql_jraw(v jsonb, p text) RETURNS text LANGUAGE sql IMMUTABLE AS $$
  SELECT CASE WHEN jsonb_typeof(r) IN ('object', 'array') THEN r::text END FROM (SELECT jsonb_path_query_first(v, p::jsonpath) AS r) s $$;
CREATE OR REPLACE FUNCTION public.json_value(j text, p text) RETURNS text LANGUAGE sql IMMUTABLE AS $$
  SELECT CASE WHEN jsonb_typeof(r) IN ('object', 'array') THEN NULL ELSE tsql_jtext(r) END FROM (SELECT jsonb_path_query_first(j::jsonb, p::jsonpath) AS r) s $$;
CREATE OR REPLACE FUNCTION public.json_query(j text, p text) RETURNS text LANGUAGE sql IMMUTABLE AS $$ SELECT tsql_jraw(j::jsonb, p) $$;
CREATE OR REPLACE FUNCTION public.json_query(j text) RETURNS text LANGUAGE sql IMMUTABLE AS $$ SELECT j $$;
CREATE OR REPLACE FUNCTION public.isjson(j text) RETURNS integer LANGUAGE plpgsql IMMUTABLE AS $$
BEGIN IF j IS NULL THEN RETURN NULL; END IF; PERFORM j::jsonb; RETURN 1; EXCEPTION WHEN others THEN RETURN 0; END $$;
CREATE OR REPLACE FUNCTION public.json_modify(j text, p text, v text) RETURNS text LANGUAGE sql IMMUTABLE AS $$
  SELECT CASE WHEN v IS NULL THEN (j::jsonb #- string_to_array(regexp_replace(p, '^(lax |strict )?\$\.?', ''), '.'))::text
    ELSE jsonb_set(j::jsonb, string_to_array(regexp_replace(p, '^(lax |strict )?\$\.?', ''), '.'), to_jsonb(v), true)::text END $$;
CREATE OR REPLACE FUNCTION public.openjson(j text) RETURNS TABLE("key" text, "value" text, "type" integer) LANGUAGE plpgsql IMMUTABLE AS $$
DECLARE d jsonb;
BEGIN
  IF j IS NULL THEN RETURN; END IF;
  d := j::jsonb;
  IF jsonb_typeof(d) = 'array' THEN
    RETURN QUERY SELECT (x.o - 1)::text, tsql_jtext(x.v), CASE jsonb_typeof(x.v) WHEN 'null' THEN 0 WHEN 'string' THEN 1 WHEN 'number' THEN 2 WHEN 'boolean' THEN 3 WHEN 'array' THEN 4 ELSE 5 END
      FROM jsonb_array_elements(d) WITH ORDINALITY AS x(v, o);
  ELSE
    RETURN QUERY SELECT x.k, tsql_jtext(x.v), CASE jsonb_typeof(x.v) WHEN 'null' THEN 0 WHEN 'string' THEN 1 WHEN 'number' THEN 2 WHEN 'boolean' THEN 3 WHEN 'array' THEN 4 ELSE 5 END
      FROM jsonb_each(d) AS x(k, v);
  END IF;
END $$;
CREATE OR REPLACE FUNCTION public.openjson(j text, p text) RETURNS TABLE("key" text, "value" text, "type" integer) LANGUAGE sql IMMUTABLE AS $$
  SELECT * FROM openjson(jsonb_path_query_first(j::jsonb, p::jsonpath)::text) $$;
CREATE OR REPLACE FUNCTION public.openjson_rows(j text) RETURNS SETOF jsonb LANGUAGE sql IMMUTABLE AS $$
  SELECT CASE WHEN jsonb_typeof(j::jsonb) = 'array' THEN e ELSE j::jsonb END
  FROM (SELECT jsonb_array_elements(CASE WHEN jsonb_typeof(j::jsonb) = 'array' THEN j::jsonb ELSE jsonb_build_array(j::jsonb) END) AS e) s $$;
CREATE OR REPLACE FUNCTION public.openjson_rows(j text, p text) RETURNS SETOF jsonb LANGUAGE sql IMMUTABLE AS $$
  SELECT openjson_rows(jsonb_path_query_first(j::jsonb, p::jsonpath)::text) $$;
CREATE OR REPLACE FUNCTION public.try_cast_uuid(v text) RETURNS uuid LANGUAGE plpgsql IMMUTABLE AS $$ BEGIN RETURN trim(v)::uuid; EXCEPTION WHEN others THEN RETURN NULL; END $$;
CREATE OR REPLACE FUNCTION public.try_cast_integer(v text) RETURNS integer LANGUAGE plpgsql IMMUTABLE AS $$ BEGIN RETURN trim(v)::integer; EXCEPTION WHEN others THEN RETURN NULL; END $$;
CREATE OR REPLACE FUNCTION public.try_cast_smallint(v text) RETURNS integer LANGUAGE plpgsql IMMUTABLE AS $$ BEGIN RETURN CASE lower(trim(v)) WHEN 'true' THEN 1 WHEN 'false' THEN 0 ELSE trim(v)::numeric::integer END; EXCEPTION WHEN others THEN RETURN NULL; END $$;
CREATE OR REPLACE FUNCTION public.try_cast_bigint(v text) RETURNS bigint LANGUAGE plpgsql IMMUTABLE AS $$ BEGIN RETURN trim(v)::bigint; EXCEPTION WHEN others THEN RETURN NULL; END $$;
CREATE OR REPLACE FUNCTION public.try_cast_numeric(v text) RETURNS numeric LANGUAGE plpgsql IMMUTABLE AS $$ BEGIN RETURN trim(v)::numeric; EXCEPTION WHEN others THEN RETURN NULL; END $$;
CREATE OR REPLACE FUNCTION public.try_cast_float(v text) RETURNS double precision LANGUAGE plpgsql IMMUTABLE AS $$ BEGIN RETURN trim(v)::double precision; EXCEPTION WHEN others THEN RETURN NULL; END $$;
CREATE OR REPLACE FUNCTION public.try_cast_timestamp(v text) RETURNS timestamp LANGUAGE plpgsql IMMUTABLE AS $$ BEGIN RETURN trim(v)::timestamp; EXCEPTION WHEN others THEN RETURN NULL; END $$;
CREATE OR REPLACE FUNCTION public.try_cast_timestamptz(v text) RETURNS timestamptz LANGUAGE plpgsql STABLE AS $$ BEGIN RETURN trim(v)::timestamptz; EXCEPTION WHEN others THEN RETURN NULL; END $$;
CREATE OR REPLACE FUNCTION public.try_cast_date(v text) RETURNS date LANGUAGE plpgsql IMMUTABLE AS $$ BEGIN RETURN trim(v)::date; EXCEPTION WHEN others THEN RETURN NULL; END $$;
CREATE OR REPLACE FUNCTION public.tsql_name(n text) RETURNS text LANGUAGE sql IMMUTABLE AS $$
  SELECT lower(regexp_replace(regexp_replace(n, '[\[\]"]', '', 'g'), '^(tempdb\.\.|tempdb\.dbo\.|dbo\.)', '', 'i')) $$;
CREATE OR REPLACE FUNCTION public.object_id(n text, t text DEFAULT NULL) RETURNS integer LANGUAGE plpgsql STABLE AS $$
DECLARE k text := tsql_name(n); r oid;
BEGIN
  IF t IS NULL OR upper(t) IN ('U', 'V', 'IT') THEN r := to_regclass(quote_ident(k)); IF r IS NOT NULL THEN RETURN r::bigint::integer; END IF; END IF;
  IF t IS NULL OR upper(t) IN ('P', 'PC') THEN IF EXISTS (SELECT 1 FROM tsql.procs WHERE name = k) THEN RETURN abs(hashtext(k)); END IF; END IF;
  IF t IS NULL OR upper(t) IN ('PK', 'UQ', 'F', 'C', 'D') THEN SELECT oid INTO r FROM pg_constraint WHERE conname = k LIMIT 1; IF r IS NOT NULL THEN RETURN r::bigint::integer; END IF; END IF;
  RETURN NULL;
END $$;
CREATE OR REPLACE FUNCTION public.col_length(tn text, cn text) RETURNS integer LANGUAGE sql STABLE AS $$
  SELECT CASE WHEN a.atttypmod > 4 THEN (a.atttypmod - 4) * 2 WHEN a.attlen > 0 THEN a.attlen::integer ELSE -1 END
  FROM pg_attribute a WHERE a.attrelid = to_regclass(quote_ident(tsql_name(tn))) AND a.attname = lower(cn) AND NOT a.attisdropped $$;
CREATE OR REPLACE FUNCTION public.applock_mode(principal text, resource text, owner text) RETURNS text LANGUAGE sql STABLE AS $$
  SELECT CASE WHEN bool_or(mode = 'ExclusiveLock') THEN 'Exclusive' WHEN bool_or(mode = 'ShareLock') THEN 'Shared' ELSE 'NoLock' END
  FROM pg_locks, (SELECT hashtextextended(resource, 0) AS k) h
  WHERE locktype = 'advisory' AND pid = pg_backend_pid() AND granted
    AND classid = ((h.k >> 32) & 4294967295)::oid AND objid = (h.k & 4294967295)::oid AND objsubid = 1 $$;
CREATE OR REPLACE FUNCTION public.session_context(k text) RETURNS text LANGUAGE sql STABLE AS $$ SELECT current_setting('tsql_ctx.k' || md5(lower(k)), true) $$;
CREATE OR REPLACE FUNCTION public.tsql_concat(a text, b text) RETURNS text LANGUAGE sql IMMUTABLE AS $$ SELECT a || b $$;
DO $$ BEGIN
  IF NOT EXISTS (SELECT 1 FROM pg_operator WHERE oprname = '+' AND oprleft = 'text'::regtype AND oprright = 'text'::regtype) THEN
    CREATE OPERATOR public.+ (LEFTARG = text, RIGHTARG = text, FUNCTION = public.tsql_concat);
  END IF;
END $$;
CREATE OR REPLACE FUNCTION public.tsql_uuid_eq(a uuid, b text) RETURNS boolean LANGUAGE sql IMMUTABLE AS $$ SELECT a = b::uuid $$;
CREATE OR REPLACE FUNCTION public.tsql_uuid_eq(a text, b uuid) RETURNS boolean LANGUAGE sql IMMUTABLE AS $$ SELECT a::uuid = b $$;
CREATE OR REPLACE FUNCTION public.tsql_uuid_ne(a uuid, b text) RETURNS boolean LANGUAGE sql IMMUTABLE AS $$ SELECT a <> b::uuid $$;
CREATE OR REPLACE FUNCTION public.tsql_uuid_ne(a text, b uuid) RETURNS boolean LANGUAGE sql IMMUTABLE AS $$ SELECT a::uuid <> b $$;
CREATE OR REPLACE FUNCTION public.json_modify(j text, p text, v anyelement) RETURNS text LANGUAGE sql IMMUTABLE AS $$
  SELECT jsonb_set(j::jsonb, string_to_array(regexp_replace(p, '^(lax |strict )?\$\.?', ''), '.'), to_jsonb(v), true)::text $$;
DO $$ BEGIN
  IF NOT EXISTS (SELECT 1 FROM pg_operator WHERE oprname = '=' AND oprleft = 'uuid'::regtype AND oprright = 'text'::regtype) THEN
    CREATE OPERATOR public.= (LEFTARG = uuid, RIGHTARG = text, FUNCTION = public.tsql_uuid_eq);
    CREATE OPERATOR public.= (LEFTARG = text, RIGHTARG = uuid, FUNCTION = public.tsql_uuid_eq);
    CREATE OPERATOR public.<> (LEFTARG = uuid, RIGHTARG = text, FUNCTION = public.tsql_uuid_ne);
    CREATE OPERATOR public.<> (LEFTARG = text, RIGHTARG = uuid, FUNCTION = public.tsql_uuid_ne);
  END IF;
END $$;
-- SQL Server compares a string with a number or date by converting the string, as these operators do.
DO $$ DECLARE t text; f text; BEGIN
  FOREACH t IN ARRAY ARRAY['integer', 'bigint', 'smallint', 'numeric', 'timestamp', 'timestamptz', 'date', 'double precision'] LOOP
    f := 'tsql_cmp_' || replace(t, ' ', '_');
    IF NOT EXISTS (SELECT 1 FROM pg_operator WHERE oprname = '=' AND oprleft = t::regtype AND oprright = 'text'::regtype) THEN
      EXECUTE format('CREATE FUNCTION public.%s_eq(a %s, b text) RETURNS boolean LANGUAGE sql IMMUTABLE AS $f$ SELECT a = b::%s $f$', f, t, t);
      EXECUTE format('CREATE FUNCTION public.%s_eq(a text, b %s) RETURNS boolean LANGUAGE sql IMMUTABLE AS $f$ SELECT a::%s = b $f$', f, t, t);
      EXECUTE format('CREATE FUNCTION public.%s_ne(a %s, b text) RETURNS boolean LANGUAGE sql IMMUTABLE AS $f$ SELECT a <> b::%s $f$', f, t, t);
      EXECUTE format('CREATE FUNCTION public.%s_ne(a text, b %s) RETURNS boolean LANGUAGE sql IMMUTABLE AS $f$ SELECT a::%s <> b $f$', f, t, t);
      EXECUTE format('CREATE OPERATOR public.= (LEFTARG = %s, RIGHTARG = text, FUNCTION = public.%s_eq)', t, f);
      EXECUTE format('CREATE OPERATOR public.= (LEFTARG = text, RIGHTARG = %s, FUNCTION = public.%s_eq)', t, f);
      EXECUTE format('CREATE OPERATOR public.<> (LEFTARG = %s, RIGHTARG = text, FUNCTION = public.%s_ne)', t, f);
      EXECUTE format('CREATE OPERATOR public.<> (LEFTARG = text, RIGHTARG = %s, FUNCTION = public.%s_ne)', t, f);
    END IF;
  END LOOP;
END $$;
-- SQL Server converts an untyped NULL or a string on assignment; these casts need a superuser and are skipped without one.
DO $$ DECLARE t text; BEGIN
  FOREACH t IN ARRAY ARRAY['uuid', 'timestamp', 'timestamptz', 'numeric', 'integer', 'bigint', 'smallint', 'date', 'double precision', 'bytea'] LOOP
    IF NOT EXISTS (SELECT 1 FROM pg_cast WHERE castsource = 'text'::regtype AND casttarget = t::regtype) THEN
      EXECUTE format('CREATE CAST (text AS %s) WITH INOUT AS ASSIGNMENT', t);
    END IF;
  END LOOP;
EXCEPTION WHEN insufficient_privilege THEN NULL;
END $$;
CREATE OR REPLACE FUNCTION public.tsql_str(v text) RETURNS text LANGUAGE sql IMMUTABLE AS $$ SELECT v $$;
CREATE OR REPLACE FUNCTION public.tsql_str(v anyelement) RETURNS text LANGUAGE sql IMMUTABLE AS $$ SELECT CASE WHEN pg_typeof(v) = 'uuid'::regtype THEN upper(v::text) ELSE v::text END $$;
CREATE OR REPLACE FUNCTION public.tsql_rekey(j jsonb) RETURNS jsonb LANGUAGE sql STABLE AS $$
  SELECT CASE jsonb_typeof(j)
    WHEN 'array' THEN (SELECT jsonb_agg(tsql_rekey(e)) FROM jsonb_array_elements(j) AS e)
    WHEN 'object' THEN (SELECT COALESCE(jsonb_object_agg(COALESCE(n.original, x.key),
        CASE WHEN n.is_bit AND jsonb_typeof(x.value) = 'number' THEN to_jsonb(x.value::text <> '0') ELSE tsql_rekey(x.value) END), '{}'::jsonb)
      FROM jsonb_each(j) AS x LEFT JOIN tsql.names n ON n.lower = x.key)
    ELSE j END $$;
CREATE OR REPLACE VIEW sys.databases AS SELECT datname::text AS name, 1 AS database_id, 1 AS is_read_committed_snapshot_on, 1 AS snapshot_isolation_state FROM pg_database WHERE datname = current_database();
CREATE OR REPLACE VIEW sys.objects AS
  SELECT c.relname::text AS name, c.oid::bigint::integer AS object_id, CASE c.relkind WHEN 'v' THEN 'V' ELSE 'U' END::text AS type, 1 AS schema_id
  FROM pg_class c JOIN pg_namespace n ON n.oid = c.relnamespace WHERE n.nspname = 'public' AND c.relkind IN ('r', 'v', 'p')
  UNION ALL SELECT name, abs(hashtext(name)), 'P', 1 FROM tsql.procs;
CREATE OR REPLACE VIEW sys.tables AS SELECT name, object_id, schema_id FROM sys.objects WHERE type = 'U';
CREATE OR REPLACE VIEW sys.indexes AS SELECT i.relname::text AS name, x.indrelid::bigint::integer AS object_id, CASE WHEN x.indisunique THEN 1 ELSE 0 END AS is_unique,
  CASE WHEN x.indisprimary THEN 1 ELSE 0 END AS is_primary_key FROM pg_index x JOIN pg_class i ON i.oid = x.indexrelid;
CREATE OR REPLACE VIEW sys.columns AS SELECT a.attname::text AS name, a.attrelid::bigint::integer AS object_id, a.attnum::integer AS column_id
  FROM pg_attribute a WHERE a.attnum > 0 AND NOT a.attisdropped;
CREATE OR REPLACE VIEW sys.types AS SELECT name, CASE WHEN true THEN 1 END AS is_table_type, abs(hashtext(name)) AS user_type_id FROM tsql.types;
CREATE OR REPLACE VIEW sys.table_types AS SELECT * FROM sys.types;
CREATE OR REPLACE VIEW sys.procedures AS SELECT name, object_id, schema_id FROM sys.objects WHERE type = 'P';
-- SUM with SQL Server's result types: int for int, smallint and tinyint, bigint for bigint (PostgreSQL gives bigint and numeric).
CREATE OR REPLACE AGGREGATE tsql.sum(integer) (SFUNC = int4pl, STYPE = integer);
CREATE OR REPLACE FUNCTION tsql.sum_smallint(s integer, v smallint) RETURNS integer LANGUAGE sql IMMUTABLE AS $$ SELECT CASE WHEN v IS NULL THEN s ELSE COALESCE(s, 0) + v END $$;
CREATE OR REPLACE AGGREGATE tsql.sum(smallint) (SFUNC = tsql.sum_smallint, STYPE = integer);
CREATE OR REPLACE AGGREGATE tsql.sum(bigint) (SFUNC = int8pl, STYPE = bigint);
CREATE OR REPLACE AGGREGATE tsql.sum(numeric) (SFUNC = numeric_add, STYPE = numeric);
CREATE OR REPLACE AGGREGATE tsql.sum(double precision) (SFUNC = float8pl, STYPE = double precision);
CREATE OR REPLACE FUNCTION public.tsql_setup_v7() RETURNS void LANGUAGE sql AS $$ SELECT $$;
""";
}
