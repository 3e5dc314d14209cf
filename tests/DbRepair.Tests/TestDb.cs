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
        /// Table a holds rows 1 to 2000 on about fifty pages; b mirrors it through a trigger, and
        /// an index, a view and user_version 7 complete the schema. A page in the middle of a is
        /// overwritten after the file is closed.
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
                    "CREATE TABLE b(id INTEGER PRIMARY KEY, v TEXT);" +
                    "INSERT INTO b SELECT * FROM a;" +
                    "CREATE TRIGGER a_to_b AFTER INSERT ON a BEGIN INSERT INTO b VALUES(new.id, new.v); END;" +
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
