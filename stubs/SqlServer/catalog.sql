-- SQL Server's catalog for the SQL Server stand-in: the sys views and TYPE_NAME that the
-- workbench's schema query reads, over PostgreSQL's own catalog of the user's tables, views,
-- procedures and functions. Loaded into the sample database at every start; "char" is the
-- one-byte type that the stand-in sends as tinyint.
DROP SCHEMA IF EXISTS sys CASCADE;
CREATE SCHEMA sys;

CREATE OR REPLACE VIEW sys.schemas AS
SELECT n.oid::integer AS schema_id, n.nspname::text AS name
FROM pg_namespace AS n;

CREATE OR REPLACE VIEW sys.objects AS
SELECT c.oid::integer AS object_id, c.relname::text AS name, c.relnamespace::integer AS schema_id,
       CASE c.relkind WHEN 'v' THEN 'V' ELSE 'U' END AS type,
       (n.nspname IN ('pg_catalog', 'information_schema', 'sys', 'pg_toast'))::integer AS is_ms_shipped
FROM pg_class AS c JOIN pg_namespace AS n ON n.oid = c.relnamespace
WHERE c.relkind IN ('r', 'p', 'v')
UNION ALL
SELECT p.oid::integer, p.proname::text, p.pronamespace::integer,
       CASE WHEN p.prokind = 'p' THEN 'P' WHEN p.proretset THEN 'TF' ELSE 'FN' END,
       (n.nspname IN ('pg_catalog', 'information_schema', 'sys', 'pg_toast'))::integer
FROM pg_proc AS p JOIN pg_namespace AS n ON n.oid = p.pronamespace
WHERE p.prokind IN ('f', 'p');

CREATE OR REPLACE VIEW sys.columns AS
SELECT a.attrelid::integer AS object_id, a.attnum::integer AS column_id, a.attname::text AS name,
       a.atttypid::integer AS user_type_id,
       (CASE WHEN a.attlen > 0 THEN a.attlen
             WHEN a.atttypid IN ('varchar'::regtype, 'bpchar'::regtype) AND a.atttypmod > 4 THEN a.atttypmod - 4
             ELSE -1 END)::smallint AS max_length,
       (CASE a.atttypid WHEN 'int2'::regtype THEN 5 WHEN 'int4'::regtype THEN 10 WHEN 'int8'::regtype THEN 19
             WHEN 'numeric'::regtype THEN CASE WHEN a.atttypmod > 4 THEN ((a.atttypmod - 4) >> 16) & 65535 ELSE 38 END
             ELSE 0 END)::"char" AS precision,
       (CASE WHEN a.atttypid = 'numeric'::regtype AND a.atttypmod > 4 THEN (a.atttypmod - 4) & 65535 ELSE 0 END)::"char" AS scale,
       NOT a.attnotnull AS is_nullable,
       a.attidentity <> '' AS is_identity
FROM pg_attribute AS a
WHERE a.attnum > 0 AND NOT a.attisdropped;

CREATE OR REPLACE FUNCTION sys.type_name(type_id integer) RETURNS text LANGUAGE sql STABLE
AS $$ SELECT format_type(type_id::oid, NULL) $$;

-- TYPE_NAME is called unqualified, as SQL Server's built-in is.
ALTER DATABASE sample SET search_path = "$user", public, sys;
