/*
 * Runs Main end to end: it repairs a damaged database and keeps the original, and it rejects bad
 * arguments with exit code 1 without creating the database file.
 */
using System.IO;
using Xunit;

namespace DbRepair.Tests
{
    public class ProgramTests
    {
        [Fact]
        public void MainRepairsADamagedDatabaseAndKeepsTheOriginal()
        {
            string path = TestDb.CreateDamaged();

            // The lowercase mode name is accepted.
            Assert.Equal(0, Program.Main(new[] { path, "quick" }));

            // The original was kept as ".bak", and the file now at the path passes the full
            // integrity check.
            Assert.True(File.Exists(path + ".bak"));
            using (var connection = DbTools.OpenConnection(path))
                Assert.False(DbTools.IsCorrupted(path, connection, CheckMode.None));
        }

        [Fact]
        public void MainRefusesBadArgumentsWithoutCreatingAFile()
        {
            string missing = TestDb.NewPath();
            Assert.Equal(1, Program.Main(new string[0]));
            // "Full" is not a CheckMode name, and the next call names a file that does not exist;
            // neither call may create it.
            Assert.Equal(1, Program.Main(new[] { missing, "Full" }));
            Assert.Equal(1, Program.Main(new[] { missing }));
            Assert.False(File.Exists(missing));
        }
    }
}
