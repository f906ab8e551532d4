-- Makes the local PostgreSQL stand in for SQL Server: the login role "cydemex" (password
-- "cydemex") for runs and tests, and the database "master" whose sp_databases() gives
-- database_name of every database that is not a template, as SQL Server's procedure does.
DO $$
BEGIN
    IF NOT EXISTS (SELECT FROM pg_roles WHERE rolname = 'cydemex') THEN
        CREATE ROLE cydemex LOGIN PASSWORD 'cydemex' CREATEDB;
    END IF;
END
$$;
GRANT pg_read_all_settings TO cydemex;
SELECT 'CREATE DATABASE master OWNER cydemex'
WHERE NOT EXISTS (SELECT FROM pg_database WHERE datname = 'master')\gexec
\c master
CREATE OR REPLACE FUNCTION sp_databases() RETURNS TABLE (database_name name)
LANGUAGE sql AS $$ SELECT datname FROM pg_database WHERE NOT datistemplate $$;
