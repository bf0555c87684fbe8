-- Stand-in for SQL Server's built-ins: PostgreSQL functions, operators and types that the T-SQL runner
-- (stubs/Cloud) leaves in the rewritten SQL. Loaded first, into schema dbo (search_path: dbo, public).

CREATE SCHEMA IF NOT EXISTS dbo;
SET search_path = dbo, public;

-- T-SQL's datetime, usable in both dialects' CREATE TABLE
CREATE DOMAIN dbo.datetime AS timestamp(3);

-- '+' on strings concatenates (NULL if either side is NULL)
CREATE FUNCTION dbo.tsql_concat(text, text) RETURNS text
    LANGUAGE sql IMMUTABLE AS 'SELECT $1 || $2';
CREATE OPERATOR dbo.+ (LEFTARG = text, RIGHTARG = text, FUNCTION = dbo.tsql_concat);

CREATE FUNCTION dbo.isnull(anycompatible, anycompatible) RETURNS anycompatible
    LANGUAGE sql IMMUTABLE AS 'SELECT coalesce($1, $2)';

CREATE FUNCTION dbo.getdate() RETURNS timestamp
    LANGUAGE sql STABLE AS 'SELECT localtimestamp(3)';

-- LEN ignores trailing blanks
CREATE FUNCTION dbo.len(text) RETURNS integer
    LANGUAGE sql IMMUTABLE AS 'SELECT length(rtrim($1))';

CREATE FUNCTION dbo.charindex(text, text) RETURNS integer
    LANGUAGE sql IMMUTABLE AS 'SELECT strpos($2, $1)';

CREATE FUNCTION dbo.quotename(text) RETURNS text
    LANGUAGE sql IMMUTABLE AS $$SELECT '[' || replace($1, ']', ']]') || ']'$$;

-- LTRIM/RTRIM of a number give its text, as T-SQL's implicit conversion does
CREATE FUNCTION dbo.ltrim(numeric) RETURNS text
    LANGUAGE sql IMMUTABLE AS 'SELECT $1::text';
CREATE FUNCTION dbo.rtrim(numeric) RETURNS text
    LANGUAGE sql IMMUTABLE AS 'SELECT $1::text';

-- STUFF(s, start, length, replacement)
CREATE FUNCTION dbo.stuff(text, integer, integer, text) RETURNS text
    LANGUAGE sql IMMUTABLE AS 'SELECT overlay($1 placing $4 from $2 for $3)';

-- DATEDIFF counts the boundaries crossed between two dates
CREATE FUNCTION dbo.datediff(text, timestamp, timestamp) RETURNS integer
    LANGUAGE sql IMMUTABLE AS $$
SELECT CASE lower($1)
    WHEN 'year' THEN extract(year FROM $3)::int - extract(year FROM $2)::int
    WHEN 'yy' THEN extract(year FROM $3)::int - extract(year FROM $2)::int
    WHEN 'month' THEN (extract(year FROM $3)::int - extract(year FROM $2)::int) * 12 + extract(month FROM $3)::int - extract(month FROM $2)::int
    WHEN 'mm' THEN (extract(year FROM $3)::int - extract(year FROM $2)::int) * 12 + extract(month FROM $3)::int - extract(month FROM $2)::int
    WHEN 'hour' THEN (extract(epoch FROM date_trunc('hour', $3) - date_trunc('hour', $2)) / 3600)::int
    WHEN 'hh' THEN (extract(epoch FROM date_trunc('hour', $3) - date_trunc('hour', $2)) / 3600)::int
    ELSE $3::date - $2::date
END$$;

-- OBJECT_ID: the object's oid, or NULL; '#name' (also 'tempdb..#name', 'tempdb.dbo.#name') is a session temp table
CREATE FUNCTION dbo.object_id(text) RETURNS integer
    LANGUAGE sql STABLE AS $$
SELECT CASE WHEN position('#' IN $1) > 0
    THEN to_regclass('pg_temp.' || quote_ident(lower(substring($1 FROM position('#' IN $1)))))::oid::integer
    ELSE to_regclass(replace($1, '.dbo.', '.'))::oid::integer
END$$;

-- new keys, one per call, also per row of one statement
CREATE SEQUENCE dbo.func_newid_seq START 1000000;
CREATE FUNCTION dbo.func_newid() RETURNS bigint
    LANGUAGE sql VOLATILE AS $$SELECT nextval('dbo.func_newid_seq')$$;

-- splits a comma list into rows of column str2table
CREATE FUNCTION dbo.func_str2table(text) RETURNS TABLE (str2table text)
    LANGUAGE sql IMMUTABLE AS $$SELECT trim(s) FROM unnest(string_to_array($1, ',')) s$$;

-- T-SQL converts strings to numbers and dates where an expression needs them ('123' = bigint column,
-- varchar column + int, a text column inserted into a bigint column), an empty string to 0 or 1900-01-01;
-- PostgreSQL only does so for literals. (To smallint and integer only on assignment: comparisons go through
-- bigint, so that an operator stays unique.)
CREATE FUNCTION dbo.text_to_int2(text) RETURNS smallint LANGUAGE sql IMMUTABLE STRICT
    AS $$SELECT CASE WHEN btrim($1) = '' THEN 0 ELSE int2in(textout(btrim($1))) END$$;
CREATE FUNCTION dbo.text_to_int4(text) RETURNS integer LANGUAGE sql IMMUTABLE STRICT
    AS $$SELECT CASE WHEN btrim($1) = '' THEN 0 ELSE int4in(textout(btrim($1))) END$$;
CREATE FUNCTION dbo.text_to_int8(text) RETURNS bigint LANGUAGE sql IMMUTABLE STRICT
    AS $$SELECT CASE WHEN btrim($1) = '' THEN 0 ELSE int8in(textout(btrim($1))) END$$;
CREATE FUNCTION dbo.text_to_numeric(text) RETURNS numeric LANGUAGE sql IMMUTABLE STRICT
    AS $$SELECT CASE WHEN btrim($1) = '' THEN 0 ELSE numeric_in(textout(btrim($1)), 0, -1) END$$;
CREATE FUNCTION dbo.text_to_timestamp(text) RETURNS timestamp LANGUAGE sql STABLE STRICT
    AS $$SELECT CASE WHEN btrim($1) = '' THEN timestamp '1900-01-01' ELSE timestamp_in(textout($1), 0, -1) END$$;
CREATE CAST (text AS smallint) WITH FUNCTION dbo.text_to_int2(text) AS ASSIGNMENT;
CREATE CAST (text AS integer) WITH FUNCTION dbo.text_to_int4(text) AS ASSIGNMENT;
CREATE CAST (text AS bigint) WITH FUNCTION dbo.text_to_int8(text) AS IMPLICIT;
CREATE CAST (text AS numeric) WITH FUNCTION dbo.text_to_numeric(text) AS IMPLICIT;
CREATE CAST (text AS timestamp) WITH FUNCTION dbo.text_to_timestamp(text) AS IMPLICIT;
CREATE CAST (varchar AS smallint) WITH FUNCTION dbo.text_to_int2(text) AS ASSIGNMENT;
CREATE CAST (varchar AS integer) WITH FUNCTION dbo.text_to_int4(text) AS ASSIGNMENT;
CREATE CAST (varchar AS bigint) WITH FUNCTION dbo.text_to_int8(text) AS IMPLICIT;
CREATE CAST (varchar AS numeric) WITH FUNCTION dbo.text_to_numeric(text) AS IMPLICIT;
CREATE CAST (varchar AS timestamp) WITH FUNCTION dbo.text_to_timestamp(text) AS IMPLICIT;
