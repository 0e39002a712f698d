/*
 * SQL text for a PostgreSQL call log table named wscalllog. It holds an existence probe, the table
 * definition with a per-row insert trigger, and the trigger function that moves each row into a
 * daily child table. It also holds a one-shot insert and a two-step insert-then-update sequence
 * that writes a call's data as it becomes known.
 */
using System;
using System.Linq;

namespace LoggedHttp
{
    public static class Constants
    {
        /// <summary>
        /// WHERE 1=2 matches no rows, so the query reads no data and only succeeds or fails
        /// depending on whether the table exists.
        /// </summary>
        public const string CheckTableExistenceSql = @"SELECT * FROM wscalllog WHERE 1=2";

        /// <summary>
        /// Column definitions joined into CreateTableSql; they must stay declared above it, because
        /// static initializers run in text order and String.Join would otherwise get null.
        /// </summary>
        public static readonly string[] RequiredTableFields = new string[] {
            "id bigserial NOT NULL",
            "duration bigint NOT NULL",
            "serializationduration bigint default 0",
            "deserializationduration bigint default 0",
            "callcontextid uuid",
            "entityid uuid",
            "ok boolean NOT NULL",
            "accesstime timestamp without time zone NOT NULL",
            "sequence int",
            "application character varying(150)",
            "url character varying(250)",
            "action character varying(250)",
            "functionname character varying(150)",
            "sessionid character varying(250)",
            "messageid character varying(50)",
            "request text",
            "response text",
            "error text",
            "callcontext text"
        };

        /// <summary>
        /// The trigger calls wscalllog_insert_trigger, so CreateInsertProcSql has to run before
        /// this statement.
        /// </summary>
        public static readonly string CreateTableSql =
            "CREATE TABLE wscalllog\n" +
            "(\n" +
            "  " + String.Join(",\r\n  ", RequiredTableFields) + "," +
            "\n CONSTRAINT wscalllog_pk PRIMARY KEY (id)\n" +
            ")\n" +
            "WITH (\n" +
            "  OIDS=FALSE\n" +
            ");\n" +
            "CREATE TRIGGER insert_wscalllog_trigger\n" +
            "  BEFORE INSERT\n" +
            "  ON wscalllog\n" +
            "  FOR EACH ROW\n" +
            "  EXECUTE PROCEDURE wscalllog_insert_trigger();";

        /// <summary>
        /// The target table is wscalllog_ plus accesstime as YYYYMMDD. If pg_class has no table by
        /// that name, one is created that inherits wscalllog, with a CHECK range from midnight of
        /// that day up to the next midnight. The new table is given the database owner and gets
        /// indexes on accesstime and callcontextid. The row is then copied in with ON CONFLICT (id)
        /// DO NOTHING, and RETURN NULL keeps it out of the parent table.
        /// </summary>
        public const string CreateInsertProcSql =
"CREATE OR REPLACE FUNCTION wscalllog_insert_trigger()\n" +
"RETURNS TRIGGER AS $$\n" +
"DECLARE \n" +
"\ttablename varchar;\n" +
"\tfrom_date varchar;\n" +
"\tto_date varchar;\n" +
"\ttexist varchar;\n" +
"\town name;\n" +
"BEGIN\n" +
"\ttablename :='wscalllog_' || to_char(NEW.accesstime, 'YYYYMMDD');\n" +
"\tEXECUTE format('SELECT relname FROM pg_class where relname=%L', tablename)  INTO texist;\n" +
"\tIF texist IS NULL THEN\n" +
"\t\tfrom_date := to_char(date_trunc('day',NEW.accesstime), 'YYYYMMDD');\n" +
"\t\tto_date :=  to_char(date_trunc('day', NEW.accesstime)+interval '1 day', 'YYYYMMDD');\n" +
"\t\tSELECT u.usename INTO own\n" +
"\t\t FROM pg_database d\n" +
"\t\t  JOIN pg_user u ON (d.datdba = u.usesysid)\n" +
"\t\t WHERE d.datname = (SELECT current_database());\n" +
"\t\tEXECUTE format('CREATE TABLE IF NOT EXISTS %I (\n" +
"\t\t\tCONSTRAINT %I PRIMARY KEY (id),\n" +
"\t\t\tCHECK ( accesstime >= DATE %L AND accesstime < DATE %L )\n" +
"\t\t) INHERITS (wscalllog);\n" +
"\t\tALTER TABLE %I OWNER TO %I;\n" +
"\t\tCREATE INDEX %I ON %I (accesstime ASC NULLS LAST);\n" +
"\t\tCREATE INDEX %I ON %I (callcontextid ASC NULLS LAST);',\n" +
"\t\ttablename, tablename||'_pk', \n" +
"\t\tfrom_date, to_date, \n" +
"\t\ttablename, own,\n" +
"\t\ttablename || '_idx_accesstime', tablename,\n" +
"\t\ttablename || '_idx_callcontextid', tablename\n" +
"\t\t);\n" +
"\tEND IF;\n" +
"\tEXECUTE format('INSERT INTO %I SELECT $1.* ON CONFLICT (id) DO NOTHING', tablename)\n" +
"\tUSING NEW;\n" +
"\tRETURN NULL;\n" +
"END;\n" +
"\t$$\n" +
"LANGUAGE plpgsql;";

        /// <summary>
        /// Writes a finished call in one statement, including response and error, and asks for no
        /// id back.
        /// </summary>
        public const string InsertItemOnceSql =
"INSERT INTO wscalllog(\n" +
"\taccesstime, application, url, functionname, sessionid, sequence,\n" +
"\tmessageid, duration, ok, request, response, callcontextid, callcontext,\n" +
"\tentityid, serializationduration, deserializationduration, error\n" +
") VALUES (\n" +
"\t@accesstime, @application, @url, @functionname, @sessionid, @sequence,\n" +
"\t@messageid, @duration, @ok, @request, @response, @callcontextid, @callcontext,\n" +
"\t@entityid, @serializationduration, @deserializationduration, @error\n" +
")";

        public const string InsertItemSql = "INSERT INTO wscalllog(\n" +
"accesstime, application, url, functionname, \n" +
"sessionid, sequence, messageid, duration, ok,\n" +
"request, callcontextid, callcontext, entityid, \n" +
"serializationduration, deserializationduration)\n" +
"VALUES (@accesstime, @application, @url, @functionname, \n" +
"@sessionid, @sequence, @messageid, 0, false,\n" +
"@request, @callcontextid, @callcontext, @entityid, \n" +
"@serializationduration, 0)\n" +
"RETURNING id";

        /// <summary>
        /// On PostgreSQL, an UPDATE on wscalllog also reaches rows stored in the inheriting daily
        /// tables.
        /// </summary>
        public const string UpdateSql = "UPDATE wscalllog\n" +
"SET deserializationduration=@deserializationduration, ok=@ok, error=@error\n" +
"WHERE id=@id";

        public const string UpdateResponseSql = "UPDATE wscalllog\n" +
"SET response=@response, duration=@duration\n" +
"WHERE id=@id";
    }
}
