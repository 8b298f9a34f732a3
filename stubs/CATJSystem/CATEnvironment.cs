// Stand-in for the product's CATJSystem library: the environment, which names the settings database.
namespace com.quavanex.catjsystem.catjsyenv
{
    public class CATEnvironment
    {
        public string DbURL { get; }
        public string Driver { get; }
        public string User { get; }
        public string Password { get; }

        public CATEnvironment(string dbURL, string driver, string user, string password)
        {
            DbURL = dbURL;
            Driver = driver;
            User = user;
            Password = password;
        }
    }
}
