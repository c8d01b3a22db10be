/*
 * Works out licence usage from the device database and reads or replaces the product key stored in
 * the Registry table. Each enabled device counts as one licence, except devices whose type is
 * BCPM, which count as half. GetSystemInformation reads the stored key, decodes its node count
 * with the SNG generator and adds the current usage. UpdateSystem checks a new key against a
 * pattern and against SNG before SetProductKey writes it inside a transaction on the shared data
 * service.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Text;
using ManagementConsole.Business;
using ManagementConsole.Common;
using ManagementConsole.Data;
using IONSNG;
using System.Text.RegularExpressions;
using System.Data.OleDb;
using System.Runtime.InteropServices;

namespace ManagementConsole.Business
{
    public class LicenseManagerBusiness : ILicenseManagerBusiness
    {
        #region Constants

        /// <summary>
        /// Text that GetErrorMessage looks for in an exception message to tell that the message is
        /// about a rejected product key.
        /// </summary>
        private const string c_InvalidKeyExceptionMsg = "is an invalid Product Key";
        /// <summary>
        /// The key is taken as the text before the first occurrence of this separator in such a
        /// message.
        /// </summary>
        private const string c_ProductKeyErrorMsgSeparator = " ";
        /// <summary>
        /// Matched case-sensitively against device type names, and the same literal appears in the
        /// SQL, so both counting paths treat the same type as half a licence.
        /// </summary>
        private const string c_BCPMDeviceDatabaseLabel = "BCPM";

        #endregion Constants

        #region Fields

        /// <summary>
        /// Static, so every instance shares the service passed to the most recently constructed
        /// instance.
        /// </summary>
        private static IBaseDataService baseDataService;

        #endregion Fields

        #region Constructor

        public LicenseManagerBusiness(IBaseDataService dsBaseDataService)
        {
            baseDataService = dsBaseDataService;
        }

        #endregion Constructor

        /// <summary>
        /// Returns the stored key only when exactly one SerialNumber row exists, and returns an
        /// empty string when there is no such row, more than one, or an empty value.
        /// </summary>
        private static string GetProductKey()
        {
            try
            {
                string licenseKey = "";
                string sql = "Select * From Registry Where Name = 'SerialNumber'";
                DataTable JenSysTbl = baseDataService.GetDataTable(sql);
                if (JenSysTbl != null)
                {
                    if (JenSysTbl.Rows.Count == 1)
                    {
                        DataRow JenSysRow = JenSysTbl.Rows[0];
                        licenseKey = System.Convert.ToString(JenSysRow["Value"], CultureInfo.InvariantCulture);
                        if (licenseKey != null)
                        {
                            if (licenseKey.Length != 0)
                            {
                                return licenseKey;
                            }
                        }
                        else
                        {
                            licenseKey = "";
                        }
                    }
                }
                else
                {
                    // A null table from the data service is reported as an error, while a missing
                    // row is not.
                    throw new ManagementConsoleException(LicenseManagerResources.loc_RegistryTableHasNullReference);
                }
                return licenseKey;
            }
            catch (OleDbException ex)
            {
                throw new ManagementConsoleException(ex.Message);
            }
        }

        /// <summary>
        /// Enabled devices minus half the enabled BCPM devices; with 10 enabled devices of which 4
        /// are BCPM, this gives 10 - 4 / 2.0 = 8.
        /// </summary>
        private static float GetNumberOfLicensedDevices()
        {
            try
            {
                string licenseCountSql = "SELECT COUNT(*) - ((    SELECT COUNT(*)    FROM Device d JOIN DeviceType dt ON d.DeviceTypeID = dt.ID    WHERE Enabled = 1      AND dt.Type = 'BCPM') / 2.0) AS LicenseCount FROM Device  WHERE Enabled = 1";
                DataTable licenseCountTbl = baseDataService.GetDataTable(licenseCountSql);
                if (licenseCountTbl != null)
                {
                    // COUNT always yields one row, so Rows[0] exists; the value is passed through
                    // a string before conversion to float.
                    return (float)System.Convert.ToDouble(licenseCountTbl.Rows[0]["LicenseCount"].ToString());
                }
                else
                {
                    throw new ManagementConsoleException(LicenseManagerResources.loc_RegistryTableHasNullReference);
                }

            }
            catch (OleDbException ex)
            {
                throw new ManagementConsoleException(ex.Message);
            }
        }
        public void SetProductKey(string productKey)
        {
            // Doubling single quotes keeps the key inside the SQL string literal, and a null key
            // is stored as an empty string.
            string escapedProductKey = (productKey ?? string.Empty).Replace("'", "''");
            string sql = "Select * From Registry Where Name = 'SerialNumber'";
            DataTable dsLicense = baseDataService.GetDataTable(sql);
            if (dsLicense != null)
            {
                // Only an existing single row is updated; zero rows, or more than one, lead to an
                // insert.
                if (dsLicense.Rows.Count == 1)
                {
                    sql = "update registry set Value = '" + escapedProductKey + "' where Name='SerialNumber'";
                }
                else
                {
                    sql = "insert into registry values('NULL','SerialNumber','" + escapedProductKey + "',0,'')";
                }
            }
            try
            {
                baseDataService.BeginTransaction();
                baseDataService.UpdateLicense(sql);
                baseDataService.CommitTransaction();
            }
            catch (Exception ex)
            {
                // A failure during rollback is swallowed so that the exception raised by the
                // original failure is the one reported.
                try
                {
                    baseDataService.RollbackTransaction();
                }
                catch
                {
                }
                throw new ManagementConsoleException(ex.ToString());
            }
        }

        /// <summary>
        /// Same half-per-BCPM count as GetNumberOfLicensedDevices, with the listed device IDs left
        /// out of both the total and the BCPM subtraction.
        /// </summary>
        public double GetDeviceLicenseCountWithExclusionList(List<string> exclusionList)
        {
            try
            {
                int count = 0;
                StringBuilder exclusionString = new StringBuilder();
                foreach (string XID in exclusionList)
                {
                    long deviceId;
                    // Each entry must trim and parse as a whole number, and the SQL receives the
                    // parsed number rather than the raw text, so only digits and a sign reach the
                    // query; a null entry throws.
                    if (XID == null || !long.TryParse(XID.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out deviceId))
                    {
                        // This exception is not an OleDbException, so it passes through the catch
                        // below unchanged.
                        throw new ManagementConsoleException(string.Format(CultureInfo.InvariantCulture, "'{0}' is not a valid device ID", XID));
                    }
                    count++;
                    if (count > 1)
                    {
                        exclusionString.Append(",");
                    }
                    exclusionString.Append(deviceId.ToString(CultureInfo.InvariantCulture));
                }
                string countDevicessql = "SELECT COUNT(*) - ((" +
                                            "    SELECT COUNT(*)" +
                                            "    FROM Device d JOIN DeviceType dt ON d.DeviceTypeID = dt.ID" +
                                            "    WHERE d.ID NOT IN (" + exclusionString +
                                            ")      AND Enabled = 1" +
                                            "      AND dt.Type = 'BCPM') / 2.0) AS LicenseCount FROM Device " +
                                            " WHERE ID NOT IN (" + exclusionString +
                                            ") AND Enabled = 1";
                DataTable countDevicesTbl = baseDataService.GetDataTable(countDevicessql);
                if (countDevicesTbl != null)
                {
                    return System.Convert.ToDouble(countDevicesTbl.Rows[0]["LicenseCount"].ToString());
                }
                else
                {
                    throw new ManagementConsoleException(LicenseManagerResources.loc_RegistryTableHasNullReference);
                }
            }
            catch (OleDbException ex)
            {
                throw new ManagementConsoleException(ex.Message);
            }
        }
        /// <summary>
        /// Counts from a list of type names without querying: 5 names of which 3 are "BCPM" give 5
        /// - 3 / 2d = 3.5, and dividing by 2d keeps the half.
        /// </summary>
        public double GetDeviceLicenseCount(List<string> deviceTypeNameList)
        {
            int bcpmDeviceCount = 0;
            foreach (string deviceTypeName in deviceTypeNameList)
            {
                if (deviceTypeName == c_BCPMDeviceDatabaseLabel)
                {
                    bcpmDeviceCount++;
                }
            }
            return (deviceTypeNameList.Count - bcpmDeviceCount / 2d);
        }

        /// <summary>
        /// The outputs are filled in order: key, then nodes, then device count, so any failure
        /// leaves the later outputs unchanged.
        /// </summary>
        public void GetSystemInformation(ref string productKey, ref int nodes, ref float currentLicensedDevices)
        {
            try
            {
                productKey = GetProductKey();
                string tokenType = null;
                int serverinfo = 0;
                SNG serialNumberGenerator = new SNG();
                // Decodes the stored key; tokenType and serverinfo are filled but not used here.
                serialNumberGenerator.GetOptions(productKey, ref tokenType, ref nodes, ref serverinfo);
                currentLicensedDevices = GetNumberOfLicensedDevices();
            }
            catch (COMException)
            {
            }
            catch (OleDbException ex)
            {
                throw new ManagementConsoleException(ex.Message);
            }
            catch (Exception ex)
            {
                throw new ManagementConsoleException(ex.Message);
            }
        }

        /// <summary>
        /// Returns false for a null key and true once a valid key is stored; every rejection is
        /// reported by throwing.
        /// </summary>
        public bool UpdateSystem(string productKey)
        {
            if (productKey != null)
            {
                try
                {
                    if (ValidateProductCode(productKey))
                    {
                        string tokenType = null;
                        int nodes = 0;
                        int serverinfo = 0;
                        SNG serialNumberGenerator = new SNG();
                        serialNumberGenerator.GetOptions(productKey, ref tokenType, ref nodes, ref serverinfo);
                        // A key that passes the pattern but decodes to zero nodes is still
                        // rejected.
                        if (nodes == 0)
                        {
                            throw new ManagementConsoleException(LicenseManagerResources.loc_InvalidSerialNumber);
                        }
                        SetProductKey(productKey);
                    }
                    else
                    {
                        throw new ManagementConsoleException(LicenseManagerResources.loc_InvalidSerialNumber);
                    }
                }
                catch (SerialNumberInvalidException)
                {
                    throw new ManagementConsoleException(LicenseManagerResources.loc_InvalidSerialNumber);
                }
                catch (Exception ex)
                {
                    throw new ManagementConsoleException(GetErrorMessage(ex.Message));
                }
            }
            else
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Because of regex precedence, IsMatch succeeds when the key contains digits-digits-270
        /// anywhere, or ends in 271- followed by three and then four uppercase hex characters.
        /// </summary>
        private static bool ValidateProductCode(string productKey)
        {
            Regex pattern = new Regex(@"\d{1,4}-\d{1,4}-270|271-[A-F0-9]{3}-[A-F0-9]{4}$");
            if (!pattern.IsMatch(productKey))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// For "ABC-1 is an invalid Product Key", the key "ABC-1" is placed into the localized
        /// invalid-key message; any other message is returned as it is.
        /// </summary>
        private string GetErrorMessage(String exceptionMsg)
        {
            string errorMessage;
            if (exceptionMsg.Contains(c_InvalidKeyExceptionMsg))
            {
                String invalidKey = exceptionMsg.Substring(0, exceptionMsg.IndexOf(c_ProductKeyErrorMsgSeparator));
                errorMessage = String.Format(LicenseManagerResources.loc_InvalidProductKeyEntered, invalidKey);
            }
            else
            {
                errorMessage = exceptionMsg;
            }
            return errorMessage;
        }
    }
}
