-- Part of the SQL Server stand-in: what PostgreSQL needs to give the service's T-SQL its SQL Server
-- meaning. Run as the superuser in template1 (so every new database has it) and in existing databases.
-- Idempotent.

-- SQL Server's catalog views, as far as the service reads them.
CREATE SCHEMA IF NOT EXISTS sys;
CREATE OR REPLACE VIEW sys.objects AS
  SELECT c.oid::int AS object_id, c.relname::text AS name,
         CASE c.relkind WHEN 'v' THEN 'V' ELSE 'U' END::text AS type
  FROM pg_class c JOIN pg_namespace n ON n.oid = c.relnamespace
  WHERE n.nspname = 'public' AND c.relkind IN ('r', 'v', 'p');
CREATE OR REPLACE VIEW sys.columns AS
  SELECT a.attrelid::int AS object_id, a.attname::text AS name, a.attnum::int AS column_id,
         NOT a.attnotnull AS is_nullable
  FROM pg_attribute a JOIN pg_class c ON c.oid = a.attrelid JOIN pg_namespace n ON n.oid = c.relnamespace
  WHERE n.nspname = 'public' AND a.attnum > 0 AND NOT a.attisdropped;
GRANT USAGE ON SCHEMA sys TO PUBLIC;
GRANT SELECT ON ALL TABLES IN SCHEMA sys TO PUBLIC;

-- OBJECT_ID(N'[dbo].[name]'): the table's id, NULL when there is none. Names are case-insensitive.
CREATE OR REPLACE FUNCTION public.object_id(name text) RETURNS int LANGUAGE sql STABLE AS $$
  SELECT c.oid::int FROM pg_class c JOIN pg_namespace n ON n.oid = c.relnamespace
  WHERE n.nspname = 'public'
    AND c.relname = lower(regexp_replace(regexp_replace($1, '[\[\]"]', '', 'g'), '^(dbo\.|\.)+', '', 'i'))
$$;

-- CONVERT(int, x) truncates toward zero; text that is no number fails as SQL Server's does.
CREATE OR REPLACE FUNCTION public.tsql_int(numeric) RETURNS int LANGUAGE sql IMMUTABLE AS 'SELECT trunc($1)::int';
CREATE OR REPLACE FUNCTION public.tsql_int(double precision) RETURNS int LANGUAGE sql IMMUTABLE AS 'SELECT trunc($1)::int';
CREATE OR REPLACE FUNCTION public.tsql_text_int(text) RETURNS int LANGUAGE plpgsql IMMUTABLE AS $$
BEGIN
  RETURN trim($1)::int;
EXCEPTION WHEN others THEN
  RAISE EXCEPTION 'Conversion failed when converting the nvarchar value ''%'' to data type int.', $1 USING ERRCODE = '22P02';
END $$;
CREATE OR REPLACE FUNCTION public.tsql_int(text) RETURNS int LANGUAGE sql IMMUTABLE AS 'SELECT public.tsql_text_int($1)';

-- '+' joins strings (NULL if either side is NULL); unary '+' leaves a string as it is.
CREATE OR REPLACE FUNCTION public.tsql_concat(text, text) RETURNS text LANGUAGE sql IMMUTABLE AS 'SELECT $1 || $2';
CREATE OR REPLACE FUNCTION public.tsql_plus(text) RETURNS text LANGUAGE sql IMMUTABLE AS 'SELECT $1';

-- Comparing a number with a string converts the string to the number (int has the higher precedence).
CREATE OR REPLACE FUNCTION public.tsql_eq(int, text) RETURNS boolean LANGUAGE sql IMMUTABLE AS 'SELECT $1 = public.tsql_text_int($2)';
CREATE OR REPLACE FUNCTION public.tsql_eq(text, int) RETURNS boolean LANGUAGE sql IMMUTABLE AS 'SELECT public.tsql_text_int($1) = $2';
CREATE OR REPLACE FUNCTION public.tsql_ne(int, text) RETURNS boolean LANGUAGE sql IMMUTABLE AS 'SELECT $1 <> public.tsql_text_int($2)';
CREATE OR REPLACE FUNCTION public.tsql_ne(text, int) RETURNS boolean LANGUAGE sql IMMUTABLE AS 'SELECT public.tsql_text_int($1) <> $2';

DO $$
BEGIN
  IF NOT EXISTS (SELECT 1 FROM pg_operator WHERE oprname = '+' AND oprleft = 'text'::regtype AND oprright = 'text'::regtype) THEN
    CREATE OPERATOR public.+ (LEFTARG = text, RIGHTARG = text, FUNCTION = public.tsql_concat);
  END IF;
  IF NOT EXISTS (SELECT 1 FROM pg_operator WHERE oprname = '+' AND oprleft = 0 AND oprright = 'text'::regtype) THEN
    CREATE OPERATOR public.+ (RIGHTARG = text, FUNCTION = public.tsql_plus);
  END IF;
  IF NOT EXISTS (SELECT 1 FROM pg_operator WHERE oprname = '=' AND oprleft = 'int'::regtype AND oprright = 'text'::regtype) THEN
    CREATE OPERATOR public.= (LEFTARG = int, RIGHTARG = text, FUNCTION = public.tsql_eq);
    CREATE OPERATOR public.= (LEFTARG = text, RIGHTARG = int, FUNCTION = public.tsql_eq);
    CREATE OPERATOR public.<> (LEFTARG = int, RIGHTARG = text, FUNCTION = public.tsql_ne);
    CREATE OPERATOR public.<> (LEFTARG = text, RIGHTARG = int, FUNCTION = public.tsql_ne);
  END IF;
  -- Inserting a string into a number column converts it, as SQL Server does.
  IF NOT EXISTS (SELECT 1 FROM pg_cast WHERE castsource = 'varchar'::regtype AND casttarget = 'int'::regtype) THEN
    CREATE CAST (varchar AS int) WITH INOUT AS ASSIGNMENT;
    CREATE CAST (text AS int) WITH INOUT AS ASSIGNMENT;
    CREATE CAST (varchar AS numeric) WITH INOUT AS ASSIGNMENT;
    CREATE CAST (text AS numeric) WITH INOUT AS ASSIGNMENT;
  END IF;
  IF NOT EXISTS (SELECT 1 FROM pg_cast WHERE castsource = 'text'::regtype AND casttarget = 'timestamp'::regtype) THEN
    CREATE CAST (text AS timestamp) WITH INOUT AS ASSIGNMENT;
    CREATE CAST (varchar AS timestamp) WITH INOUT AS ASSIGNMENT;
  END IF;
END $$;
