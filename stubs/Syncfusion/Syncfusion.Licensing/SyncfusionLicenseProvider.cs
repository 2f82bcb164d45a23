// Stand-in for Syncfusion.Licensing (SyncfusionLicenseProvider): the components here need no key, so registering one has no effect.
namespace Syncfusion.Licensing
{
    public static class SyncfusionLicenseProvider
    {
        public static void RegisterLicense(string licenseKey)
        {
        }
    }
}
