// Stand-in for Syncfusion.Licensing (SyncfusionLicenseProvider): records the key handed to it, validates nothing.
namespace Syncfusion.Licensing
{
    public static class SyncfusionLicenseProvider
    {
        public static string RegisteredKey { get; private set; }

        public static void RegisterLicense(string licenseKey)
        {
            RegisteredKey = licenseKey;
        }
    }
}
