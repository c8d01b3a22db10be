/*
 * Holds fixed English message texts; the invalid-key text has a {0} placeholder for string.Format.
 */
namespace ManagementConsole.Business
{
    public static class LicenseManagerResources
    {
        public const string loc_RegistryTableHasNullReference = "The Registry table could not be read.";
        public const string loc_InvalidSerialNumber = "The serial number is not valid.";
        public const string loc_InvalidProductKeyEntered = "The Product Key entered ({0}) is not valid.";
    }
}
