/*
 * Tests DbTools: both SQL check modes against a sound and a damaged file, Header mode against a
 * freelist cycle, a bad page size, a trunk page past the end, a wrong format string and a
 * truncated header, then schema version and table lookup, and CopyDatabase on damaged and
 * full-text data.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Xunit;

namespace DbRepair.Tests
{
    public class DbToolsTests
    {
        [Fact]
        public void IsCorruptedBySqlFindsAnOverwrittenPage()
        {
            string sound = TestDb.NewPath();
            using (var connection = DbTools.OpenConnection(sound))
                TestDb.Scalar(connection, "CREATE TABLE t(x);INSERT INTO t VALUES(1);");
            string damaged = TestDb.CreateDamaged();

            // Both SQL-based modes must pass the sound file and flag the damaged one.
            foreach (var mode in new[] { CheckMode.None, CheckMode.Quick })
            {
                using (var connection = DbTools.OpenConnection(sound))
                    Assert.False(DbTools.IsCorrupted(sound, connection, mode));
                using (var connection = DbTools.OpenConnection(damaged))
                    Assert.True(DbTools.IsCorrupted(damaged, connection, mode));
            }
        }

        [Fact]
        public void IsCorruptedByHeaderChecksHeaderAndFreelist()
        {
            string path = TestDb.NewPath();
            // Filling a table with 500 random 100-byte blobs and dropping it leaves the freed
            // pages on the freelist, so header bytes 32 to 35 hold a non-zero first trunk page.
            using (var connection = DbTools.OpenConnection(path))
                TestDb.Scalar(connection, "CREATE TABLE t(x);" +
                    "WITH RECURSIVE n(i) AS (SELECT 1 UNION ALL SELECT i+1 FROM n WHERE i<500) " +
                    "INSERT INTO t SELECT randomblob(100) FROM n;" +
                    "DROP TABLE t;");
            byte[] bytes = File.ReadAllBytes(path);
            Assert.NotEqual(0, bytes[32] | bytes[33] | bytes[34] | bytes[35]); // the freelist has a trunk page
            // No connection is passed, so Header mode reads the file on its own.
            Assert.False(DbTools.IsCorrupted(path, null, CheckMode.Header));
            // Opening with FileShare.None throws if the check left its own handle open.
            File.Open(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None).Dispose(); // the check closed the file

            // The first trunk page points back to itself, then the page size reads 0
            int trunk = bytes[32] << 24 | bytes[33] << 16 | bytes[34] << 8 | bytes[35];
            byte pageSizeByte = bytes[16];
            // The page size is big-endian at offsets 16 and 17 (4096 reads 0x10, 0x00), and page n
            // starts at (n - 1) times the page size; copying the header's trunk number into that
            // page's first four bytes makes the trunk list point to itself.
            Array.Copy(bytes, 32, bytes, (trunk - 1) * (pageSizeByte << 8 | bytes[17]), 4);
            foreach (byte size in new[] { pageSizeByte, (byte)0 })
            {
                bytes[16] = size;
                File.WriteAllBytes(path, bytes);
                // The check runs on a task with a ten-second limit, so a check that loops forever
                // fails the test instead of hanging it.
                var check = Task.Run(() => DbTools.IsCorrupted(path, null, CheckMode.Header));
                Assert.True(check.Wait(10000) && check.Result);
            }
            // Restoring the page size leaves the trunk number as the only broken value in the next
            // case.
            bytes[16] = pageSizeByte;

            // With 0x7F as the top byte the trunk number is above two billion, far past the pages
            // this file holds.
            bytes[32] = 0x7F; // first trunk page far past the end of the file
            File.WriteAllBytes(path, bytes);
            Assert.True(DbTools.IsCorrupted(path, null, CheckMode.Header));

            // The magic string is wrong but the file is longer than a 100-byte header.
            File.WriteAllBytes(path, System.Text.Encoding.ASCII.GetBytes("SQLite format 2\0" + new string(' ', 100)));
            Assert.True(DbTools.IsCorrupted(path, null, CheckMode.Header));

            // The magic string is right, but the file ends after 16 bytes, short of a full header.
            File.WriteAllBytes(path, System.Text.Encoding.ASCII.GetBytes("SQLite format 3\0"));
            Assert.True(DbTools.IsCorrupted(path, null, CheckMode.Header));
        }

        [Fact]
        public void SchemaVersionAndTableLookup()
        {
            string path = TestDb.NewPath();
            // No connection has opened this path yet, and the version reads 0.
            Assert.Equal(0, DbTools.GetSchemaVersion(path));
            using (var connection = DbTools.OpenConnection(path))
            {
                // 258 does not fit in one byte, so a version read from only part of the field
                // would fail the later check.
                TestDb.Scalar(connection, "pragma user_version=258;CREATE TABLE accounts(id integer, data blob);");
                Assert.True(DbTools.TableExists(connection, "accounts"));
                // A schema-qualified name must be found as well.
                Assert.True(DbTools.TableExists(connection, "main.accounts"));
                Assert.False(DbTools.TableExists(connection, "missing"));
            }
            Assert.Equal(258, DbTools.GetSchemaVersion(path));
        }

        [Fact]
        public void CopyDatabaseSavesRowsAroundTheDamageAndKeepsTheSchema()
        {
            string damaged = TestDb.CreateDamaged();
            string copy = TestDb.NewPath();
            using (var source = DbTools.OpenConnection(damaged))
            using (var destination = DbTools.OpenConnection(copy))
                DbTools.CopyDatabase(source, destination, true);

            using (var connection = DbTools.OpenConnection(copy))
            {
                Assert.False(DbTools.IsCorrupted(copy, connection, CheckMode.None));
                // The smallest and largest ids show that rows on both sides of the overwritten
                // page were saved.
                Assert.Equal(1L, TestDb.Scalar(connection, "SELECT min(id) FROM a"));
                Assert.Equal(2000L, TestDb.Scalar(connection, "SELECT max(id) FROM a"));
                long rows = (long)TestDb.Scalar(connection, "SELECT count(*) FROM a");
                // Between 1900 and 1999 rows means some rows were lost with the page but no more
                // than about a page's worth, and an equal count of distinct v values shows that no
                // row was copied twice.
                Assert.InRange(rows, 1900L, 1999L);
                Assert.Equal(rows, TestDb.Scalar(connection, "SELECT count(DISTINCT v) FROM a"));
                // Row 1 of b breaks its CHECK and is skipped; the rows after it still arrive
                Assert.Equal(1999L, TestDb.Scalar(connection, "SELECT count(*) FROM b"));
                // The trigger comes after the rows, so it logged none of them
                Assert.Equal(0L, TestDb.Scalar(connection, "SELECT count(*) FROM log"));
                // The view still works over the rows that were saved.
                Assert.Equal(rows, TestDb.Scalar(connection, "SELECT count(*) FROM a_view"));
                Assert.True(DbTools.TableExists(connection, "a_v"));
                Assert.True(DbTools.TableExists(connection, "a_log"));
                Assert.True(DbTools.IsAutoVacuum(connection));
            }
            // The copy also carries user_version 7 from the source.
            Assert.Equal(7, DbTools.GetSchemaVersion(copy));
        }

        [Fact]
        public void CopyDatabaseBringsAVirtualTableAcross()
        {
            string path = TestDb.NewPath();
            string copy = TestDb.NewPath();
            using (var source = DbTools.OpenConnection(path))
            {
                // An fts4 table is created and filled, and the MATCH query on the copy below shows
                // its full-text index still answers.
                TestDb.Scalar(source, "CREATE VIRTUAL TABLE docs USING fts4(body);" +
                    "INSERT INTO docs VALUES('repair the mailbox');INSERT INTO docs VALUES('calendar sync');");
                using (var destination = DbTools.OpenConnection(copy))
                    DbTools.CopyDatabase(source, destination, false);
            }

            using (var connection = DbTools.OpenConnection(copy))
                Assert.Equal("calendar sync", TestDb.Scalar(connection, "SELECT body FROM docs WHERE docs MATCH 'calendar'"));
        }
    }
}
