/*
 * Takes a database path and an optional check mode, reports the schema version and auto-vacuum
 * setting, and checks the file for corruption. When it is corrupted, the open file is copied into
 * a sibling ".new" database, which then takes the original's place while the original is kept as
 * ".bak". The file at the path, repaired or not, is then reopened so its accounts table can be
 * upgraded. Main returns 1 for bad arguments or a missing file and 0 otherwise.
 */
using System;
using System.IO;
using System.Linq;
using MailClient.Db;

namespace DbRepair
{
    /// <summary>
    /// Command-line start: checks a database, repairs it into a copy when it is corrupted and
    /// upgrades the saved accounts it holds.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            // The name is matched case-insensitively and the enum's own spelling is kept, so
            // "quick" becomes "Quick" for Enum.Parse below, while an unknown name such as "Full"
            // gives null and the usage text; with only a path the mode is None.
            string modeName = args.Length > 1
                ? Enum.GetNames(typeof(CheckMode)).FirstOrDefault(name => name.Equals(args[1], StringComparison.OrdinalIgnoreCase))
                : CheckMode.None.ToString();
            if (args.Length == 0 || modeName == null)
            {
                Console.WriteLine("Usage: DbRepair <database file> [None|Quick|Header]");
                return 1;
            }

            string path = args[0];
            // Opening a missing file would create an empty database
            if (!File.Exists(path))
            {
                Console.WriteLine("File not found: " + path);
                return 1;
            }

            Console.WriteLine("Schema version: " + DbTools.GetSchemaVersion(path));

            bool corrupted;
            using (var connection = DbTools.OpenConnection(path))
            {
                Console.WriteLine("Auto vacuum: " + DbTools.IsAutoVacuum(connection));
                corrupted = DbTools.IsCorrupted(path, connection, (CheckMode)Enum.Parse(typeof(CheckMode), modeName));
                Console.WriteLine("Corrupted: " + corrupted);

                if (corrupted)
                {
                    // The copy is made while the source connection is still open, inside its using
                    // block.
                    using (var destination = DbTools.OpenConnection(path + ".new"))
                        DbTools.CopyDatabase(connection, destination, true);
                }
            }

            // This runs after the using block has disposed both connections, so neither file is
            // held open while they are swapped.
            if (corrupted)
            {
                File.Replace(path + ".new", path, path + ".bak");
                Console.WriteLine("Repaired, original kept as " + path + ".bak");
            }

            // After a repair this path names the copied database, not the damaged one.
            using (var connection = DbTools.OpenConnection(path))
            {
                if (DbTools.TableExists(connection, "accounts"))
                {
                    DatabaseUpgrade.UpdateAccounts(connection);
                    Console.WriteLine("Accounts updated");
                }
            }

            return 0;
        }
    }
}
