using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;

namespace DbRepair
{
    public static class DbTools
    {
        /// <summary>
        /// Mirrors SQLite's primary result codes by number, so the provider's ResultCode value can
        /// be cast into it through int in GetSqliteError.
        /// </summary>
        public enum SQLiteErrorCode
        {
            Ok = 0,        /* Successful result */
            Error = 1,     /* SQL error or missing database */
            Internal = 2,  /* Internal logic error in SQLite */
            Perm = 3,      /* Access permission denied */
            Abort = 4,     /* Callback routine requested an abort */
            Busy = 5,      /* The database file is locked */
            Locked = 6,    /* A table in the database is locked */
            NoMem = 7,     /* A malloc() failed */
            ReadOnly = 8,     /* Attempt to write a readonly database */
            Interrupt = 9,     /* Operation terminated by sqlite3_interrupt()*/
            IOErr = 10,    /* Some kind of disk I/O error occurred */
            Corrupt = 11,  /* The database disk image is malformed */
            NotFound = 12, /* Unknown opcode in sqlite3_file_control() */
            Full = 13,     /* Insertion failed because database is full */
            CantOpen = 14, /* Unable to open the database file */
            Protocol = 15, /* Database lock protocol error */
            Empty = 16,    /* Database is empty */
            Schema = 17,   /* The database schema changed */
            TooBig = 18,   /* String or BLOB exceeds size limit */
            Constraint = 19,   /* Abort due to constraint violation */
            Mismatch = 20, /* Data type mismatch */
            Misuse = 21,   /* Library used incorrectly */
            NOLFS = 22,    /* Uses OS features not supported on host */
            Auth = 23,     /* Authorization denied */
            Format = 24,   /* Auxiliary database format error */
            Range = 25,    /* 2nd parameter to sqlite3_bind out of range */
            NotADatabase = 26, /* File opened that is not a database file */

            Row = 100,      /* sqlite3_step() has another row ready */
            Done = 101      /* sqlite3_step() has finished executing */
        }

        /// <summary>
        /// Connection type handed to Activator.CreateInstance in OpenConnection.
        /// </summary>
        private static readonly System.Type connectionType;
        private static readonly System.Type exceptionType;
        /// <summary>
        /// Getter for SQLiteException.ResultCode, resolved once here and then invoked on each
        /// caught exception.
        /// </summary>
        private static readonly PropertyInfo errorCodeProperty;

        static DbTools()
        {
            // Picks the native build by pointer size (8 bytes in a 64-bit process) and loads it
            // from the SQLite subfolder beside the executable before any connection is made; the
            // handle returned by LoadLibrary is not checked.
            if (System.IntPtr.Size == 8)
                LoadLibrary(Path.GetDirectoryName(Application.ExecutablePath) + @"\SQLite\x64\sqlite3.dll");
            else
                LoadLibrary(Path.GetDirectoryName(Application.ExecutablePath) + @"\SQLite\x86\sqlite3.dll");

            connectionType = typeof(System.Data.SQLite.SQLiteConnection);
            exceptionType = typeof(System.Data.SQLite.SQLiteException);
            errorCodeProperty = exceptionType.GetProperty("ResultCode", typeof(System.Data.SQLite.SQLiteErrorCode));
        }

        [DllImport("kernel32.dll", CharSet = CharSet.Auto)]
        private static extern System.IntPtr LoadLibrary(string lpFileName);

        /// <summary>
        /// Both connections must already be open, and the destination should be empty, since
        /// auto_vacuum can only be changed before any table exists and the copied CREATE statements
        /// fail on names that are already there.
        /// </summary>
        public static void CopyDatabase(IDbConnection source, IDbConnection destination, bool forceAutoVacuum)
        {
            var tablesToCopy = new List<String>();

            int autoVacuum;

            // Copy auto_vacuum property
            using (var sourceCommand = source.CreateCommand())
            {
                sourceCommand.CommandText = "pragma auto_vacuum;";
                autoVacuum = Convert.ToInt32(sourceCommand.ExecuteScalar());

                // Only mode 0 (none) is raised, to 1 (full); a source in incremental mode (2)
                // keeps it.
                if (forceAutoVacuum && autoVacuum == 0)
                    autoVacuum = 1;

                using (var destCommand = destination.CreateCommand())
                {
                    destCommand.CommandText = "pragma auto_vacuum=" + autoVacuum;
                    destCommand.ExecuteNonQuery();
                }
            }

            // Copy user_version property
            using (var sourceCommand = source.CreateCommand())
            {
                sourceCommand.CommandText = "pragma user_version;";
                using (var destCommand = destination.CreateCommand())
                {
                    destCommand.CommandText = "pragma user_version=" + sourceCommand.ExecuteScalar();
                    destCommand.ExecuteNonQuery();
                }
            }

            using (var destTransaction = destination.BeginTransaction())
            {
                // sqlite_sequence is left out because SQLite creates it by itself when an
                // AUTOINCREMENT table is created in the destination.
                using (var sourceCommand = source.CreateCommand())
                {
                    // Grab everything
                    sourceCommand.CommandText = @"SELECT name, type, sql FROM sqlite_master WHERE sql NOT NULL AND type=='table' AND name!='sqlite_sequence'";

                    using (var reader = sourceCommand.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            string tableName = reader.GetString(0);
                            string sql = reader.GetString(2);

                            // Create table
                            CopyTable(source, destination, tableName, reader.GetString(1), sql);
                            
							// Copy table contents
                            if (!sql.StartsWith("CREATE VIRTUAL TABLE ", StringComparison.OrdinalIgnoreCase))
                                tablesToCopy.Add(tableName);
                        }
                    }
                }

                destTransaction.Commit();
            }

            // Restart the connection
            destination.Close();
            // Reopening makes the destination reload the schema, including the rows that CopyTable
            // wrote straight into sqlite_master for virtual tables.
            destination.Open();

            using (var destTransaction = destination.BeginTransaction())
            {
                using (var sourceCommand = source.CreateCommand())
                {
                    // Rows with NULL sql (automatic indexes for UNIQUE and PRIMARY KEY) are
                    // skipped, since the table definitions already recreate them.
                    sourceCommand.CommandText = @"SELECT sql FROM sqlite_master WHERE sql NOT NULL AND type IN ('index','view') AND name NOT LIKE 'sqlite_%'";
                    using (var reader = sourceCommand.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            using (var destCommand = destination.CreateCommand())
                            {
                                destCommand.CommandText = reader.GetString(0);
                                destCommand.ExecuteNonQuery();
                            }
                        }
                    }
                }

                foreach (string table in tablesToCopy)
                {
                    try
                    {
                        CopyContents(source, destination, table, "SELECT * FROM \"" + table.Replace("\"", "\"\"") + "\"");
                    }
                    catch (DbException ex)
                    {
                        // Only corruption is tolerated; any other error aborts the copy and the
                        // open transaction is not committed.
                        if (GetSqliteError(ex) == SQLiteErrorCode.Corrupt)
                        {
                            // Retry reading the table from its end
                            try
                            {
                                // Rows already copied by the first pass come back again here; in a
                                // table with a unique key they fail with a constraint error, which
                                // CopyContents swallows, so only the rows beyond the damaged area
                                // are added.
                                CopyContents(source, destination, table, "SELECT * FROM \"" + table.Replace("\"", "\"\"") + "\" ORDER BY rowid DESC");
                            }
                            catch (DbException ex2)
                            {
                                // A second corruption error leaves the table with whatever both
                                // passes managed to insert and moves on to the next table.
                                if (GetSqliteError(ex2) != SQLiteErrorCode.Corrupt)
                                    throw;
                            }
                        }
                        else
                            throw;
                    }
                }

                // Create the triggers last, so that they don't fire on the copied rows
                using (var sourceCommand = source.CreateCommand())
                {
                    sourceCommand.CommandText = @"SELECT sql FROM sqlite_master WHERE sql NOT NULL AND type='trigger' AND name NOT LIKE 'sqlite_%'";
                    using (var reader = sourceCommand.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            using (var destCommand = destination.CreateCommand())
                            {
                                destCommand.CommandText = reader.GetString(0);
                                destCommand.ExecuteNonQuery();
                            }
                        }
                    }
                }

                destTransaction.Commit();
            }
        }

        /// <summary>
        /// The source and type arguments are unused; only the table name and its CREATE statement
        /// decide what is run.
        /// </summary>
        private static void CopyTable(IDbConnection source, IDbConnection destination, string tableName, string type, string sql)
        {
            using (IDbCommand destCommand = destination.CreateCommand())
            {
                if (sql.StartsWith("CREATE VIRTUAL TABLE ", StringComparison.OrdinalIgnoreCase))
                {
                    // Writing the row with rootpage 0 registers the virtual table without calling
                    // its module, so the copy works even when the module is not loaded on this
                    // connection.
                    destCommand.CommandText = "PRAGMA writable_schema=ON;" +
                        "INSERT INTO sqlite_master(type,name,tbl_name,rootpage,sql) " +
                        "VALUES('table',@name,@name,0,@sql);" +
                        "PRAGMA writable_schema=OFF;";

                    // Name
                    var nameParameter = destCommand.CreateParameter();
                    nameParameter.ParameterName = "name";
                    nameParameter.Value = tableName;
                    destCommand.Parameters.Add(nameParameter);

                    // Create table statement
                    var sqlParameter = destCommand.CreateParameter();
                    sqlParameter.ParameterName = "sql";
                    sqlParameter.Value = sql;
                    destCommand.Parameters.Add(sqlParameter);
                }
                else
                    destCommand.CommandText = sql;

                destCommand.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Copies every row the query returns into a table of the same name, with one positional
        /// placeholder per result column; the destination table must therefore have the same column
        /// count and order as the query's result.
        /// </summary>
        private static void CopyContents(IDbConnection source, IDbConnection destination, string tableName, string query)
        {
            using (var sourceCommand = source.CreateCommand())
            {
                sourceCommand.CommandText = query;
                using (var reader = sourceCommand.ExecuteReader())
                {
                    using (var destCommand = destination.CreateCommand())
                    {
                        bool first = true;
                        int count = reader.FieldCount;
                        IDataParameter[] parameters = new IDataParameter[count];
                        StringBuilder queryBuilder = new StringBuilder("INSERT INTO \"" + tableName.Replace("\"", "\"\"") + "\" VALUES(");

                        // Builds the placeholders and parameters from the last column down;
                        // inserting each parameter at index 0 puts them back in column order, e.g.
                        // with 3 columns the loop creates parameters 2, 1, 0 and the collection
                        // ends as [p0, p1, p2].
                        for (; --count >= 0; )
                        {
                            if (!first)
                                queryBuilder.Append(',');
                            queryBuilder.Append('?');
                            first = false;

                            parameters[count] = destCommand.CreateParameter();
                            destCommand.Parameters.Insert(0, parameters[count]);
                        }

                        queryBuilder.Append(')');

                        destCommand.CommandText = queryBuilder.ToString();

                        while (reader.Read())
                        {
                            // The same parameter objects are reused for every row, so ResetDbType
                            // clears the type inferred from the previous row's value and lets the
                            // new value, possibly of another type or DBNull, set it again.
                            for (int i = reader.FieldCount; --i >= 0; )
                            {
                                ((DbParameter)parameters[i]).ResetDbType();
                                parameters[i].Value = reader.GetValue(i);
                            }

                            try
                            {
                                destCommand.ExecuteNonQuery();
                            }
                            catch (DbException ex)
                            {
                                // A row that breaks a constraint, such as a duplicate key, is
                                // dropped and the loop continues with the next row.
                                if (GetSqliteError(ex) != SQLiteErrorCode.Constraint)
                                    throw;
                                // System.Data.SQLite 2 leaves the failed statement unreset, so the next row
                                // could not bind; the reset reports the same constraint error once more
                                try
                                {
                                    ((SQLiteCommand)destCommand).Reset();
                                }
                                catch (DbException)
                                {
                                }
                            }
                        }
                    }
                }
            }
        }

        public static IDbConnection OpenConnection(string fileName)
        {
            // DateTimeFormat=TICKS is a System.Data.SQLite option under which DateTime values are
            // read and written as tick counts.
            string connectionString = "Data Source=" + fileName + ";DateTimeFormat=TICKS";
            IDbConnection connection = (IDbConnection)System.Activator.CreateInstance(connectionType, connectionString);
            connection.Open();
            return connection;
        }

        public static int GetSchemaVersion(string fileName)
        {
            int version = 0;
            if (File.Exists(fileName))
            {
                // FileShare.ReadWrite lets the header be read while another connection still has
                // the file open.
                using (var file = File.Open(fileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    if (file.Length >= 100)
                    {
                        BinaryReader reader = new BinaryReader(file);
                        file.Seek(60, SeekOrigin.Begin);
                        version = reader.ReadInt32();
                        if (BitConverter.IsLittleEndian)
                        {
                            // BinaryReader reads little-endian, so on such hosts the four bytes
                            // are reversed, e.g. stored bytes 00 00 00 05 are read as 0x05000000
                            // and turn back into 5.
                            version = ((version & 0xFF) << 24) + ((version & 0xFF00) << 8) + ((version & 0xFF0000) >> 8) + ((int)((uint)version >> 24));
                        }
                    }
                }
            }
            return version;
        }

        public static bool IsAutoVacuum(IDbConnection connection)
        {
            using (IDbCommand command = connection.CreateCommand())
            {
                command.CommandText = "pragma auto_vacuum;";
                // auto_vacuum is 0 for none, 1 for full and 2 for incremental, so both non-zero
                // modes count as enabled.
                return !command.ExecuteScalar().ToString().Equals("0");
            }
        }

        /// <summary>
        /// Reverses the byte order of a 32-bit value, turning the big-endian numbers stored in the
        /// file into host values after a little-endian read.
        /// </summary>
        private static uint Swap(uint n)
        {
            return
                (n >> 24 & 0xff) |
                (n >> 16 & 0xff) << 8 |
                (n >> 8 & 0xff) << 16 |
                (n & 0xff) << 24;
        }

        /// <summary>
        /// Returns true when a problem is found. CheckMode.Quick runs quick_check and
        /// CheckMode.None runs the full integrity_check, each limited to one result row; every
        /// other mode skips SQLite and only checks the raw file's header and freelist trunk chain.
        /// </summary>
        public static bool IsCorrupted(string path, IDbConnection connection, CheckMode checkMode)
        {
            if (checkMode == CheckMode.None || checkMode == CheckMode.Quick)
            {
                using (IDbCommand command = connection.CreateCommand())
                {
                    command.CommandText = checkMode == CheckMode.Quick ? "pragma quick_check(1);" : "pragma integrity_check(1);";
                    // With a limit of 1, a healthy database answers the single row "ok"; anything
                    // else is the first problem found.
                    return !command.ExecuteScalar().ToString().Equals("ok");
                }
            }
            else
            {
                using (BinaryReader reader = new BinaryReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                {
                    var fileLength = reader.BaseStream.Length;
                    if (fileLength < 100) return true; // No header
                    if (Encoding.ASCII.GetString(reader.ReadBytes(16)) != "SQLite format 3\0") return true; // Invalid header
                    reader.BaseStream.Seek(16, SeekOrigin.Begin); // Get header value
                    // Page size is stored big-endian but read little-endian here, which for the
                    // power-of-two sizes equals the true size divided by 256: 4096 is stored as 10
                    // 00 and read as 0x0010 = 16, and 16 * 256 gives 4096 back; 65536 is stored as
                    // 00 01 and read as 256, giving 256 * 256.
                    var pageSize = (uint)reader.ReadUInt16();
                    pageSize = pageSize == 1 ? 65536 : pageSize * 256;
                    reader.BaseStream.Seek(32, SeekOrigin.Begin);
                    // Offset 32 holds the page number of the first freelist trunk page; 0 means
                    // the freelist is empty and the loop below never runs.
                    var trunkPage = Swap(reader.ReadUInt32());
                    // pageCount bounds the walk: a healthy chain cannot hold more trunk pages than
                    // the file has pages.
                    var pageCount = pageSize == 0 ? 0 : fileLength / pageSize;
                    while (trunkPage != 0)
                    {
                        if (--pageCount < 0) return true; // More trunk pages than the file holds: the chain loops
                        // Page numbers start at 1, so page n begins at (n - 1) * pageSize, e.g.
                        // page 3 of a 4096-byte file starts at 8192.
                        var pagePosition = (long)(trunkPage - 1) * pageSize;
                        // The first 4 bytes of each trunk page hold the next trunk page number, so
                        // a page starting within the last 4 bytes of the file cannot be read.
                        if (pagePosition > fileLength - 4) return true;
                        reader.BaseStream.Seek(pagePosition, SeekOrigin.Begin);
                        trunkPage = Swap(reader.ReadUInt32());
                    }
                    return false;
                }
            }
        }
        
        /// <summary>
        /// Accepts "table" or "schema.table"; the name is matched against every sqlite_master
        /// entry, so an index, view or trigger of that name also counts.
        /// </summary>
        public static bool TableExists(IDbConnection connection, string name)
        {
            using (IDbCommand command = connection.CreateCommand())
            {
                string database;
                string table;
                var nameSplit = name.Split(new char[] { '.' });
                // A name with more than one dot falls to the else branch, e.g. "a.b.c" looks in
                // main for "a".
                if (nameSplit.Length == 2)
                {
                    database = nameSplit[0];
                    table = nameSplit[1];
                }
                else
                {
                    database = "main";
                    table = nameSplit[0];
                }

                // The schema name is quoted with doubled inner quotes because it is part of the
                // SQL text; the object name goes in as a parameter.
                command.CommandText = "SELECT name FROM \"" + database.Replace("\"", "\"\"") + "\".sqlite_master WHERE name=@name";

                // Name
                var nameParameter = command.CreateParameter();
                nameParameter.ParameterName = "name";
                nameParameter.Value = table;
                command.Parameters.Add(nameParameter);

                using (IDataReader reader = command.ExecuteReader())
                    return reader.Read();
            }
        }

        /// <summary>
        /// The reflected getter belongs to SQLiteException, so an exception of any other
        /// DbException type makes the reflection call throw instead of returning a code.
        /// </summary>
        private static SQLiteErrorCode GetSqliteError(DbException exception)
        {
            return (SQLiteErrorCode)(int)errorCodeProperty.GetValue(exception, null);
        }
    }
}
