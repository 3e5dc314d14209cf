/*
 * Checks that DatabaseUpgrade.UpdateAccounts rewrites only the accounts rows holding a live CalDAV
 * account, resetting their discovered server URIs and default folder settings, while a blob that
 * is not a serialized account and a deleted account come back byte for byte. A second test checks
 * how an account fills in a missing name and reports changes to its notification settings. Rows
 * are built with BinaryFormatter, the same format the first test uses to read the result back.
 */
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using MailClient.Accounts;
using MailClient.CalDav;
using MailClient.CalDav.Db;
using MailClient.Db;
using Xunit;

namespace DbRepair.Tests
{
    public class AccountTests
    {
        /// <summary>
        /// Everything but the account name and host is fixed; the second test passes a null name.
        /// </summary>
        static CalDavAccountConfiguration NewAccount(string accountName, string host)
        {
            return new CalDavAccountConfiguration(accountName, "user", "secret", true, true, host,
                CredentialsModelTypes.UseAccountDefaults, new NotificationSettingCollection(), 1);
        }

        static byte[] Serialize(CalDavAccountConfiguration account)
        {
            var stream = new MemoryStream();
            new BinaryFormatter().Serialize(stream, account);
            return stream.ToArray();
        }

        [Fact]
        public void UpdateAccountsClearsCalDavDiscoveryOfLiveAccounts()
        {
            var live = NewAccount("Work", "dav.example");
            var deleted = NewAccount("Old", "dav.example");
            // Apart from this flag the deleted account gets the same data as the live one, so any
            // difference in the outcome comes from the flag alone.
            deleted.Deleted = true;
            foreach (var account in new[] { live, deleted })
            {
                account.PrincipalUri = "/principals/user/";
                account.ScheduleInboxUri = "/inbox/";
                account.ScheduleOutboxUri = "/outbox/";
                account.CalendarUserAddressSet = new[] { "mailto:user@dav.example" };
                account.DefaultCalendarPath = "/calendar/";
                account.DefaultCalendarPriority = DefaultFolderPriority.UserSet;
                account.DefaultContactsPath = "/contacts/";
                account.DefaultContactsPriority = DefaultFolderPriority.MatchByName;
                account.DefaultTasksPath = "/tasks/";
                account.DefaultTasksPriority = DefaultFolderPriority.ServerDefault;
            }
            // Row 0 is three bytes that are not a serialized object; each row's id is its index in
            // this array.
            var rows = new[] { new byte[] { 1, 2, 3 }, Serialize(live), Serialize(deleted) };

            using (var connection = DbTools.OpenConnection(TestDb.NewPath()))
            {
                TestDb.Scalar(connection, "CREATE TABLE accounts(id integer, data blob)");
                for (int id = 0; id < rows.Length; id++)
                {
                    // The cast exposes Parameters.AddWithValue, so the byte array is bound as a
                    // blob.
                    using (var insert = (System.Data.SQLite.SQLiteCommand)connection.CreateCommand())
                    {
                        insert.CommandText = "INSERT INTO accounts VALUES(@id, @data)";
                        insert.Parameters.AddWithValue("@id", id);
                        insert.Parameters.AddWithValue("@data", rows[id]);
                        insert.ExecuteNonQuery();
                    }
                }

                DatabaseUpgrade.UpdateAccounts(connection);

                // Rows 0 and 2 are compared byte for byte, so any rewrite of the unreadable row or
                // of the deleted account fails the test.
                Assert.Equal(rows[0], TestDb.Scalar(connection, "SELECT data FROM accounts WHERE id=0"));
                Assert.Equal(rows[2], TestDb.Scalar(connection, "SELECT data FROM accounts WHERE id=2"));
                var updated = (ICalDavAccountConfiguration)new BinaryFormatter().Deserialize(
                    new MemoryStream((byte[])TestDb.Scalar(connection, "SELECT data FROM accounts WHERE id=1")));
                Assert.Equal("Work", updated.AccountName);
                Assert.Null(updated.PrincipalUri);
                Assert.Null(updated.ScheduleInboxUri);
                Assert.Null(updated.ScheduleOutboxUri);
                // The address set is expected to be empty, not null.
                Assert.Empty(updated.CalendarUserAddressSet);
                Assert.Null(updated.DefaultCalendarPath);
                Assert.Null(updated.DefaultContactsPath);
                Assert.Null(updated.DefaultTasksPath);
                // All three priorities began with different values (UserSet, MatchByName,
                // ServerDefault), and each must come back as NotSet.
                Assert.Equal(DefaultFolderPriority.NotSet, updated.DefaultCalendarPriority);
                Assert.Equal(DefaultFolderPriority.NotSet, updated.DefaultContactsPriority);
                Assert.Equal(DefaultFolderPriority.NotSet, updated.DefaultTasksPriority);
            }
        }

        [Fact]
        public void AccountNameHostAndNotificationRules()
        {
            // With a null name the host gains a trailing slash, "dav.example" becoming
            // "dav.example/", and AccountName returns that host until a name is set.
            var account = NewAccount(null, "dav.example");
            Assert.Equal("dav.example/", account.Host);
            Assert.Equal("dav.example/", account.AccountName);
            account.AccountName = "Work";
            Assert.Equal("Work", account.AccountName);

            var changes = new List<string>();
            account.PropertyChanged += (sender, e) => changes.Add(e.PropertyName);
            // The indexer yields a setting for a key never added, and changing its Popup raises
            // exactly one account-level change, named "NotificationSettings.Popup".
            account.NotificationSettings["x"].Popup = NotificationSettingValue.Force;
            Assert.Equal(new[] { "NotificationSettings.Popup" }, changes);
        }
    }
}
