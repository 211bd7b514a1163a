/*
 * Extends connection-string settings so their provider name and connection string build a
 * ScopedDbConnection through DbConnectionConfig, passing the open flag along.
 */
namespace PrilaNex.Database
{
    using PrilaNex.AppModel;
    using PrilaNex.AppModel.Sql;
    using System.Configuration;
    
    public static class DbConnectionStringExtensions
    {
        public static ScopedDbConnection Create(this ConnectionStringSettings config, bool open = false)
        {
            var factory = new PrilaNex.AppModel.DbConnectionConfig(config.ProviderName, config.ConnectionString);
            return factory.Create(open);
        }        
    }
}
