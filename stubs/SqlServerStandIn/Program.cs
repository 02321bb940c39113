// A stand-in for SQL Server, used only for development and tests: a plain TDS 7.4 listener on 127.0.0.1 that hands
// each statement to PostgreSQL (through Npgsql) after a small T-SQL rewrite. PostgreSQL does the real work.
//   SqlServerStandIn --port 14330 --database Accounting --user torlelix --password 'Sample#Pass1'
//                    --pg 'Host=/var/run/postgresql;Username=postgres;Database=accounting'
using System.Net;
using System.Net.Sockets;
using Npgsql;

namespace SqlServerStandIn;

sealed record Options(int Port, string Database, string User, string Password, string Pg);

static class Program
{
    static int Main(string[] args)
    {
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        for (int i = 0; i + 1 < args.Length; i += 2) values[args[i].TrimStart('-')] = args[i + 1];
        string Arg(string name) => values.TryGetValue(name, out var v) ? v
            : throw new ArgumentException("missing --" + name + " (needs --port --database --user --password --pg)");
        Options options;
        try
        {
            options = new Options(int.Parse(Arg("port")), Arg("database"), Arg("user"), Arg("password"), Arg("pg"));
        }
        catch (Exception e) when (e is ArgumentException or FormatException)
        {
            Console.Error.WriteLine(e.Message);
            return 2;
        }
        using (var connection = new NpgsqlConnection(options.Pg))
        {
            connection.Open();
            using var setup = new NpgsqlCommand(SetupSql, connection);
            setup.ExecuteNonQuery();
            connection.ReloadTypes(); // citext may be new
        }
        var listener = new TcpListener(IPAddress.Loopback, options.Port);
        listener.Start();
        Console.WriteLine($"SQL Server stand-in on 127.0.0.1:{options.Port}, database {options.Database}");
        while (true)
        {
            var client = listener.AcceptTcpClient();
            client.NoDelay = true;
            new Thread(() => new Session(client, options).Run()) { IsBackground = true }.Start();
        }
    }

    /// <summary>
    /// What the rewritten T-SQL calls: schema dbo, the stand-in's own schema (functions named as in T-SQL), and
    /// sys.columns / sys.indexes with names compared case-blind. Definitions are kept as object comments.
    /// </summary>
    const string SetupSql = """
        CREATE SCHEMA IF NOT EXISTS dbo;
        CREATE SCHEMA IF NOT EXISTS standin;
        CREATE SCHEMA IF NOT EXISTS sys;
        CREATE EXTENSION IF NOT EXISTS citext SCHEMA standin;
        CREATE OR REPLACE FUNCTION standin.servername() RETURNS text LANGUAGE sql STABLE
            AS $$ SELECT current_setting('standin.server', true) $$;
        CREATE OR REPLACE FUNCTION standin.db_name() RETURNS text LANGUAGE sql STABLE
            AS $$ SELECT current_setting('standin.db', true) $$;
        CREATE OR REPLACE FUNCTION standin.suser_sname() RETURNS text LANGUAGE sql STABLE
            AS $$ SELECT current_setting('standin.login', true) $$;
        CREATE OR REPLACE FUNCTION standin.serverproperty(p text) RETURNS text LANGUAGE sql STABLE
            AS $$ SELECT CASE lower(p) WHEN 'productversion' THEN current_setting('server_version')
                  WHEN 'servername' THEN current_setting('standin.server', true)
                  WHEN 'edition' THEN 'PostgreSQL stand-in' END $$;
        CREATE OR REPLACE FUNCTION standin.object_id(n text, kind text DEFAULT NULL) RETURNS int LANGUAGE plpgsql STABLE AS $$
        DECLARE
            p text[] := string_to_array(lower(replace(replace(n, '[', ''), ']', '')), '.');
            k text := upper(trim(kind));
            r int;
        BEGIN
            IF array_length(p, 1) = 3 THEN
                IF p[1] <> lower(current_setting('standin.db', true)) THEN RETURN NULL; END IF;
                p := p[2:3];
            ELSIF array_length(p, 1) = 1 THEN
                p := ARRAY['dbo', p[1]];
            ELSIF array_length(p, 1) IS DISTINCT FROM 2 THEN
                RETURN NULL;
            END IF;
            IF k IS NULL OR k IN ('U', 'V') THEN
                SELECT c.oid::int INTO r FROM pg_class c JOIN pg_namespace s ON s.oid = c.relnamespace
                WHERE s.nspname = p[1] AND c.relname = p[2]
                  AND c.relkind = ANY (CASE k WHEN 'U' THEN '{r,p}'::char[] WHEN 'V' THEN '{v}' ELSE '{r,p,v}' END);
            END IF;
            IF r IS NULL AND (k IS NULL OR k = 'P') THEN
                SELECT f.oid::int INTO r FROM pg_proc f JOIN pg_namespace s ON s.oid = f.pronamespace
                WHERE s.nspname = p[1] AND f.proname = p[2] AND f.prokind = 'p' LIMIT 1;
            END IF;
            RETURN r;
        END $$;
        CREATE OR REPLACE FUNCTION standin.object_definition(id int) RETURNS text LANGUAGE sql STABLE
            AS $$ SELECT coalesce(obj_description(id::oid, 'pg_class'), obj_description(id::oid, 'pg_proc')) $$;
        CREATE OR REPLACE FUNCTION standin.col_length(t text, c text) RETURNS int LANGUAGE sql STABLE AS $$
            SELECT CASE WHEN a.attlen > 0 THEN a.attlen::int WHEN a.atttypmod > 4 THEN (a.atttypmod - 4) * 2 ELSE -1 END
            FROM pg_attribute a
            WHERE a.attrelid = standin.object_id(t)::oid AND lower(a.attname) = lower(c) AND a.attnum > 0 AND NOT a.attisdropped $$;
        CREATE OR REPLACE PROCEDURE standin.set_definition(kind text, n text, body text) LANGUAGE plpgsql AS $$
        BEGIN
            IF kind = 'V' THEN EXECUTE format('COMMENT ON VIEW %s IS %L', n::regclass, body);
            ELSE EXECUTE format('COMMENT ON PROCEDURE %s IS %L', (n || '()')::regprocedure, body);
            END IF;
        END $$;
        CREATE OR REPLACE VIEW sys.columns AS
            SELECT a.attrelid::int AS object_id, a.attname::text::standin.citext AS name
            FROM pg_attribute a WHERE a.attnum > 0 AND NOT a.attisdropped;
        CREATE OR REPLACE VIEW sys.indexes AS
            SELECT i.indrelid::int AS object_id, c.relname::text::standin.citext AS name
            FROM pg_index i JOIN pg_class c ON c.oid = i.indexrelid;
        """;
}
