// Stand-in for the product's CATJSystem library: the drivers of the persistent object types,
// kept in the "CATPOManager" settings repository.
namespace com.quavanex.catjsystem.catjsypo
{
    public static class CATPO
    {
        private const string Repository = "CATPOManager";

        public static void setDriver(CATSetting settings, string poType, string driver)
        {
            settings.setString(Repository, poType, driver);
        }

        public static void removeDriver(CATSetting settings, string poType)
        {
            settings.setString(Repository, poType, null);
        }
    }
}
