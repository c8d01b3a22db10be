/*
 * Declares the license-manager operations: storing a product key, counting devices as fractional
 * licences, returning system information through ref parameters, and applying a new key.
 */
using System.Collections.Generic;

namespace ManagementConsole.Business
{
    public interface ILicenseManagerBusiness
    {
        void SetProductKey(string productKey);

        double GetDeviceLicenseCountWithExclusionList(List<string> exclusionList);

        double GetDeviceLicenseCount(List<string> deviceTypeNameList);

        void GetSystemInformation(ref string productKey, ref int nodes, ref float currentLicensedDevices);

        bool UpdateSystem(string productKey);
    }
}
