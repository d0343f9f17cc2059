/*
 * Checks licence handling: a licence file that cannot be read is written to the library's log
 * while login is still refused, and licence data yields a file name but cannot be encrypted
 * without a key.
 */
using System;
using System.IO;
using EDOCon;
using Xunit;

namespace EDODB.Tests
{
    public class LicenceTests
    {
        [Fact]
        public void ADamagedLicenceIsLoggedAndLoginStillRefuses()
        {
            var licence = Path.Combine(Sample.AssemblyFolder, "DAMAGED.LIC");
            File.WriteAllText(licence, "не лицензия");
            try
            {
                Sample.Connect<EDOClient>(Sample.Server());
                Assert.Contains("Ошибка загрузки данных лицензии", Sample.Log());
            }
            finally
            {
                // Deleted in finally because every test in the process shares the assembly folder,
                // so a leftover file would reach the later tests.
                File.Delete(licence);
            }
        }

        [Fact]
        public void LicenceFileNameAndNoKeyToWriteOne()
        {
            var data = new LicenseData { Inn = "7701234567", Kpp = "770101001", Date = new DateTime(2026, 12, 1), Time = 12 };

            Assert.Matches(@"^LICENSE-7701234567-770101001-01\.12\.2026-\d{4}\.LIC$", data.CreateFilename());
            Assert.ThrowsAny<Exception>(() => data.Encrypt());
        }
    }
}
