// Stand-in for the product's CATJSystem library: settings repositories kept as name/value pairs
// in the table CATSETTINGS of the environment's database, through ADO.NET.
using System.Collections;
using System.Data.Common;
using com.quavanex.catjsystem.catjsyenv;

namespace com.quavanex.catjsystem
{
    public class CATSetting
    {
        private readonly CATEnvironment _environment;
        // repository -> (name -> value); a null value removes the name on saveRepo
        private readonly Hashtable _repositories = new Hashtable();

        public CATSetting(CATEnvironment environment, bool create)
        {
            _environment = environment;
        }

        public void setString(string repo, string name, string value)
        {
            if (_repositories[repo] == null)
                _repositories[repo] = new Hashtable();
            ((Hashtable)_repositories[repo])[name] = value;
        }

        public void setInt(string repo, string name, int value)
        {
            setString(repo, name, value.ToString());
        }

        public void saveRepo(string repo)
        {
            DbProviderFactory factory = DbProviderFactories.GetFactory(_environment.Driver);
            DbConnectionStringBuilder builder = factory.CreateConnectionStringBuilder();
            builder.ConnectionString = _environment.DbURL;
            if (!string.IsNullOrEmpty(_environment.User))
            {
                builder["User ID"] = _environment.User;
                builder["Password"] = _environment.Password;
            }
            using (DbConnection connection = factory.CreateConnection())
            {
                connection.ConnectionString = builder.ConnectionString;
                connection.Open();
                try
                {
                    execute(connection, null, "SELECT COUNT(*) FROM CATSETTINGS");
                }
                catch (DbException)
                {
                    execute(connection, null, "CREATE TABLE CATSETTINGS (REPO VARCHAR(255) NOT NULL, NAME VARCHAR(255) NOT NULL, VALUE VARCHAR(4000))");
                }
                Hashtable values = (Hashtable)_repositories[repo];
                using (DbTransaction transaction = connection.BeginTransaction())
                {
                    foreach (DictionaryEntry entry in values)
                    {
                        execute(connection, transaction, "DELETE FROM CATSETTINGS WHERE REPO = @repo AND NAME = @name", repo, entry.Key);
                        if (entry.Value != null)
                            execute(connection, transaction, "INSERT INTO CATSETTINGS (REPO, NAME, VALUE) VALUES (@repo, @name, @value)", repo, entry.Key, entry.Value);
                    }
                    transaction.Commit();
                }
            }
        }

        private static void execute(DbConnection connection, DbTransaction transaction, string sql, params object[] values)
        {
            string[] names = { "@repo", "@name", "@value" };
            using (DbCommand command = connection.CreateCommand())
            {
                command.CommandText = sql;
                command.Transaction = transaction;
                for (int i = 0; i < values.Length; i++)
                {
                    DbParameter parameter = command.CreateParameter();
                    parameter.ParameterName = names[i];
                    parameter.Value = values[i];
                    command.Parameters.Add(parameter);
                }
                command.ExecuteNonQuery();
            }
        }
    }
}
