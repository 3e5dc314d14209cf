/*
 * Rewrites the serialized account records stored in the accounts table, clearing the
 * server-discovered CalDAV settings of every account that is not deleted. Each blob is read with
 * BinaryFormatter, changed, serialized again and written back to the same id while the reader over
 * the table is still open on that connection. A record that fails to deserialize is written to the
 * trace output and left unchanged.
 */
using System;
using System.Data.SQLite;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using MailClient.Accounts;
using MailClient.CalDav;

// ReSharper disable once CheckNamespace
namespace MailClient.Db
{
    public class DatabaseUpgrade
    {
        public static void UpdateAccounts(System.Data.IDbConnection connection)
        {
            using (var command = connection.CreateCommand())
            {
                command.CommandText = "SELECT \"id\", \"data\" FROM accounts";

                command.Prepare();

                BinaryFormatter formatter = new BinaryFormatter();

                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        int id = Convert.ToInt32(reader[0], CultureInfo.InvariantCulture);
                        byte[] bytes = (byte[])reader[1];

                        try
                        {
                            // The catch handlers below cover only serialization and constructor
                            // failures; a blob that deserializes to some other type fails the cast
                            // with an exception they do not catch.
                            AccountConfiguration account = (AccountConfiguration)formatter.Deserialize(new MemoryStream(bytes));

                            // Deleted accounts and accounts that are not CalDAV accounts are left
                            // untouched, so their rows are not rewritten.
                            if (!account.Deleted && account is ICalDavAccountConfiguration calDavAccount)
                            {
                                // Clears the discovered addresses, URIs and default folder paths
                                // and sets their priorities to NotSet.
                                calDavAccount.CalendarUserAddressSet = new string[0];
                                calDavAccount.DefaultCalendarPath = null;
                                calDavAccount.DefaultCalendarPriority = DefaultFolderPriority.NotSet;
                                calDavAccount.DefaultContactsPath = null;
                                calDavAccount.DefaultContactsPriority = DefaultFolderPriority.NotSet;
                                calDavAccount.DefaultTasksPath = null;
                                calDavAccount.DefaultTasksPriority = DefaultFolderPriority.NotSet;
                                calDavAccount.PrincipalUri = null;
                                calDavAccount.ScheduleInboxUri = null;
                                calDavAccount.ScheduleOutboxUri = null;

                                MemoryStream serializeStream = new MemoryStream();
                                formatter.Serialize(serializeStream, account);

                                using (var updateCommand = connection.CreateCommand())
                                {
                                    byte[] data = serializeStream.ToArray();
                                    // Runs once per changed account and is not wrapped in a
                                    // transaction, so each update stands on its own.
                                    updateCommand.CommandText = "UPDATE accounts SET \"data\"=@data WHERE \"id\"=@id";
                                    ((SQLiteCommand)updateCommand).Parameters.AddWithValue("@id", id);
                                    ((SQLiteCommand)updateCommand).Parameters.AddWithValue("@data", data);
                                    updateCommand.ExecuteNonQuery();
                                }
                            }
                        }
                        catch (System.Runtime.Serialization.SerializationException ex)
                        {
                            // A record that cannot be read is skipped and the loop goes on with
                            // the next row.
                            Trace.WriteLine(ex.ToString());
                        }
                        catch (System.Reflection.TargetInvocationException ex)
                        {
                            Trace.WriteLine(ex.ToString());
                        }
                    }
                }
            }
        }
    }
}
