/*
 * Tests LicenseManagerBusiness against an in-memory SQLite database built from the same schema
 * script and seeded with six devices of two types. xUnit creates a new instance for each test, so
 * each test gets its own database, which is discarded when Dispose closes the connection. In the
 * expected counts a BCPM device weighs one half.
 */
using System;
using System.Collections.Generic;
using System.IO;
using ManagementConsole.Business;
using ManagementConsole.Common;
using ManagementConsole.Data;
using Microsoft.Data.Sqlite;
using Xunit;

namespace ManagementConsole.Tests
{
    public class LicenseManagerBusinessTests : IDisposable
    {
        private readonly SqliteConnection connection;
        private readonly LicenseManagerBusiness licenseManager;

        public LicenseManagerBusinessTests()
        {
            // An in-memory database exists only while this connection is open, so the connection
            // stays open for the whole test.
            connection = new SqliteConnection("Data Source=:memory:");
            connection.Open();
            Execute(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Data", "Schema.sql")));
            // Devices 1 and 2 are normal, 3, 4 and 6 are BCPM, and 5 is disabled.
            Execute("INSERT INTO DeviceType VALUES (1, 'Meter'), (2, 'BCPM');" +
                    "INSERT INTO Device VALUES (1, 1, 1), (2, 1, 1), (3, 2, 1), (4, 2, 1), (5, 1, 0), (6, 2, 1);");
            licenseManager = new LicenseManagerBusiness(new BaseDataService(connection));
        }

        public void Dispose()
        {
            connection.Dispose();
        }

        /// <summary>
        /// Returns the first column of the first row, or null when there is no row; SQLite counts
        /// come back as long, hence 1L.
        /// </summary>
        private object Execute(string sql)
        {
            using (SqliteCommand command = connection.CreateCommand())
            {
                command.CommandText = sql;
                return command.ExecuteScalar();
            }
        }

        [Fact]
        public void SetProductKey_InsertsThenUpdatesTheSerialNumberRow()
        {
            licenseManager.SetProductKey("first");
            // The second call must update the existing row, not add one, and must store the
            // apostrophe literally.
            licenseManager.SetProductKey("O'Brien-1");

            Assert.Equal(1L, Execute("SELECT COUNT(*) FROM Registry WHERE Name = 'SerialNumber'"));
            Assert.Equal("O'Brien-1", Execute("SELECT Value FROM Registry WHERE Name = 'SerialNumber'"));
        }

        [Fact]
        public void GetDeviceLicenseCountWithExclusionList_LeavesOutExcludedAndDisabledAndHalvesBcpm()
        {
            // Excluding 2 and 4 leaves device 1 (1), disabled device 5 (0), and BCPM devices 3 and
            // 6 (0.5 each), giving 2.0.
            Assert.Equal(2.0, licenseManager.GetDeviceLicenseCountWithExclusionList(new List<string> { "2", "4" }));
        }

        [Fact]
        public void GetDeviceLicenseCountWithExclusionList_RefusesAnIdThatIsNotANumber()
        {
            // An id that is not an integer must raise ManagementConsoleException.
            Assert.Throws<ManagementConsoleException>(() => licenseManager.GetDeviceLicenseCountWithExclusionList(new List<string> { "1", "1) OR (1=1" }));
        }

        [Fact]
        public void GetDeviceLicenseCount_CountsBcpmAsHalf()
        {
            // One Meter at 1 plus three BCPM entries at 0.5 gives 2.5, with duplicate names
            // counted each time.
            Assert.Equal(2.5, licenseManager.GetDeviceLicenseCount(new List<string> { "Meter", "BCPM", "BCPM", "BCPM" }));
        }

        [Fact]
        public void GetSystemInformation_GivesStoredKeyNoNodesAndLicensedDevices()
        {
            string productKey = null;
            int nodes = 5;
            float licensedDevices = 0;
            licenseManager.GetSystemInformation(ref productKey, ref nodes, ref licensedDevices);
            Assert.Equal("", productKey);

            licenseManager.SetProductKey("12-34-270-ABC-1234");
            licenseManager.GetSystemInformation(ref productKey, ref nodes, ref licensedDevices);

            Assert.Equal("12-34-270-ABC-1234", productKey);
            Assert.Equal(0, nodes);
            // nodes started at 5 and must come back as 0; the enabled devices give 1 + 1 + 3 × 0.5
            // = 3.5.
            Assert.Equal(3.5f, licensedDevices);
        }

        [Fact]
        public void UpdateSystem_RefusesAKeyThatLicensesNoNode()
        {
            licenseManager.SetProductKey("stored");

            ManagementConsoleException ex = Assert.Throws<ManagementConsoleException>(() => licenseManager.UpdateSystem("12-34-270-ABC-1234"));

            Assert.Equal(LicenseManagerResources.loc_InvalidSerialNumber, ex.Message);
            Assert.Equal("stored", Execute("SELECT Value FROM Registry WHERE Name = 'SerialNumber'"));
        }

        [Fact]
        public void UpdateSystem_RefusesNullAndAKeyOfTheWrongForm()
        {
            Assert.False(licenseManager.UpdateSystem(null));
            ManagementConsoleException ex = Assert.Throws<ManagementConsoleException>(() => licenseManager.UpdateSystem("not-a-key"));
            Assert.Equal(LicenseManagerResources.loc_InvalidSerialNumber, ex.Message);
            // Null gives false without throwing, and neither refusal writes a SerialNumber row.
            Assert.Null(Execute("SELECT Value FROM Registry WHERE Name = 'SerialNumber'"));
        }
    }
}
