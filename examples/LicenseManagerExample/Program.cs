/*
 * Opens or creates the SQLite database named by the first argument and runs the schema script on
 * it. It then prints the stored product key, node count and licensed-device count, and tries the
 * optional second argument as a new product key. The schema step and the data service behind the
 * business object share one open connection.
 */
using System;
using System.Globalization;
using System.IO;
using ManagementConsole.Business;
using ManagementConsole.Common;
using ManagementConsole.Data;
using Microsoft.Data.Sqlite;

namespace ManagementConsole.Example
{
    public static class Program
    {
        // Usage: LicenseManagerExample DATABASE_FILE [PRODUCT_KEY]
        public static void Main(string[] args)
        {
            using (SqliteConnection connection = new SqliteConnection("Data Source=" + args[0]))
            {
                connection.Open();
                using (SqliteCommand command = connection.CreateCommand())
                {
                    // The script is read from a Data folder beside the program, not from the
                    // working directory, and its whole text goes into one command.
                    command.CommandText = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Data", "Schema.sql"));
                    command.ExecuteNonQuery();
                }

                LicenseManagerBusiness licenseManager = new LicenseManagerBusiness(new BaseDataService(connection));
                string productKey = null;
                int nodes = 0;
                // GetSystemInformation overwrites these starting values; InvariantCulture prints a
                // count like 3.5 with a dot.
                float licensedDevices = 0;
                licenseManager.GetSystemInformation(ref productKey, ref nodes, ref licensedDevices);
                Console.WriteLine(string.Format(CultureInfo.InvariantCulture, "Product key: {0}", productKey));
                Console.WriteLine(string.Format(CultureInfo.InvariantCulture, "Nodes: {0}", nodes));
                Console.WriteLine(string.Format(CultureInfo.InvariantCulture, "Licensed devices: {0}", licensedDevices));

                if (args.Length > 1)
                {
                    try
                    {
                        // A refused key raises ManagementConsoleException, and its message is
                        // printed in place of the bool result; other exceptions still end the
                        // program.
                        Console.WriteLine(string.Format(CultureInfo.InvariantCulture, "UpdateSystem: {0}", licenseManager.UpdateSystem(args[1])));
                    }
                    catch (ManagementConsoleException ex)
                    {
                        Console.WriteLine("UpdateSystem: " + ex.Message);
                    }
                }
            }
        }
    }
}
