using System;
using System.Configuration;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ELLERIX.Tests
{
    /// <summary>
    /// Changes an appSettings key or a connection string in the test assembly's config file, as
    /// an operator would, and puts the old value back when disposed.
    /// </summary>
    sealed class Settings : IDisposable
    {
        private readonly Action restore;

        private Settings(Action restore) { this.restore = restore; }

        private static void Change(Action<Configuration> change)
        {
            Configuration config = ConfigurationManager.OpenMappedExeConfiguration(
                new ExeConfigurationFileMap { ExeConfigFilename = AppDomain.CurrentDomain.SetupInformation.ConfigurationFile },
                ConfigurationUserLevel.None);
            change(config);
            config.Save();
            ConfigurationManager.RefreshSection("appSettings");
            ConfigurationManager.RefreshSection("connectionStrings");
        }

        public static Settings App(string key, string value)
        {
            string old = ConfigurationManager.AppSettings[key];
            Change(c => c.AppSettings.Settings[key].Value = value);
            return new Settings(() => Change(c => c.AppSettings.Settings[key].Value = old));
        }

        private static void SetConnection(string name, string connectionString, string providerName)
        {
            Change(c =>
            {
                c.ConnectionStrings.ConnectionStrings[name].ConnectionString = connectionString;
                c.ConnectionStrings.ConnectionStrings[name].ProviderName = providerName;
            });
        }

        /// <summary>Points the connection name at what the connection copyFrom names.</summary>
        public static Settings Connection(string name, string copyFrom)
        {
            ConnectionStringSettings old = ConfigurationManager.ConnectionStrings[name];
            string oldString = old.ConnectionString, oldProvider = old.ProviderName;
            ConnectionStringSettings from = ConfigurationManager.ConnectionStrings[copyFrom];
            SetConnection(name, from.ConnectionString, from.ProviderName);
            return new Settings(() => SetConnection(name, oldString, oldProvider));
        }

        public void Dispose() { restore(); }
    }
}
