using System;
using System.Data;
using System.IO;

namespace DbRepair.Tests
{
    /// <summary>
    /// Makes throw-away databases in the temp folder, sound or with one table page overwritten.
    /// </summary>
    static class TestDb
    {
        public static string NewPath()
        {
            return Path.Combine(Path.GetTempPath(), "dbrepair-" + Guid.NewGuid().ToString("N") + ".db");
        }

        public static object Scalar(IDbConnection connection, string sql)
        {
            using (var command = connection.CreateCommand())
            {
                command.CommandText = sql;
                return command.ExecuteScalar();
            }
        }

        /// <summary>
        /// Table a holds rows 1 to 2000 on about fifty pages; b copies them, though its CHECK refuses
        /// row 1, and a trigger logs new rows of a. An index, a view and user_version 7 complete the
        /// schema. A page in the middle of a is overwritten after the file is closed.
        /// </summary>
        public static string CreateDamaged()
        {
            string path = NewPath();
            long pageSize;
            using (var connection = DbTools.OpenConnection(path))
            {
                Scalar(connection, "pragma user_version=7;" +
                    "CREATE TABLE a(id INTEGER PRIMARY KEY, v TEXT);" +
                    "WITH RECURSIVE n(i) AS (SELECT 1 UNION ALL SELECT i+1 FROM n WHERE i<2000) " +
                    "INSERT INTO a SELECT i, 'row ' || i || printf('%.80c', '.') FROM n;" +
                    "CREATE TABLE b(id INTEGER PRIMARY KEY, v TEXT CHECK(id > 1));" +
                    "pragma ignore_check_constraints=ON;INSERT INTO b SELECT * FROM a;pragma ignore_check_constraints=OFF;" +
                    "CREATE TABLE log(id INTEGER);" +
                    "CREATE TRIGGER a_log AFTER INSERT ON a BEGIN INSERT INTO log VALUES(new.id); END;" +
                    "CREATE INDEX a_v ON a(v);" +
                    "CREATE VIEW a_view AS SELECT id FROM a;");
                pageSize = Convert.ToInt64(Scalar(connection, "pragma page_size;"));
            }
            using (var file = File.OpenWrite(path))
            {
                file.Seek(25 * pageSize, SeekOrigin.Begin);
                var garbage = new byte[pageSize];
                for (int i = 0; i < garbage.Length; i++)
                    garbage[i] = 0xFF;
                file.Write(garbage, 0, garbage.Length);
            }
            return path;
        }
    }
}
