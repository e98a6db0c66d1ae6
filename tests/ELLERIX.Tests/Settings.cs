using System;
using System.Configuration;
using System.Linq;
using System.Reflection;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ELLERIX.Tests
{
    /// <summary>
    /// Changes an appSettings key or a connection string of the loaded configuration for one test
    /// and puts the old value back when disposed. Mono's RefreshSection does not reread a changed
    /// file, so the loaded configuration is changed in memory.
    /// </summary>
    sealed class Settings : IDisposable
    {
        private readonly Action restore;

        private Settings(Action restore) { this.restore = restore; }

        private static void Writable(object target, Type declaring)
        {
            declaring.GetFields(BindingFlags.NonPublic | BindingFlags.Instance)
                .First(f => f.FieldType == typeof(bool) && f.Name.ToLower().Contains("readonly"))
                .SetValue(target, false);
        }

        public static Settings App(string key, string value)
        {
            string old = ConfigurationManager.AppSettings[key];
            // The client configuration system keeps the loaded file, and builds AppSettings from it.
            object system = typeof(ConfigurationManager).GetField("configSystem", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            Configuration loaded = (Configuration)system.GetType().GetField("cfg", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(system);
            KeyValueConfigurationElement setting = loaded.AppSettings.Settings[key];
            setting.Value = value;
            return new Settings(() => setting.Value = old);
        }

        /// <summary>Points the connection name at what the connection copyFrom names.</summary>
        public static Settings Connection(string name, string copyFrom)
        {
            ConnectionStringSettings target = ConfigurationManager.ConnectionStrings[name];
            ConnectionStringSettings from = ConfigurationManager.ConnectionStrings[copyFrom];
            string oldString = target.ConnectionString, oldProvider = target.ProviderName;
            Writable(target, typeof(ConfigurationElement));
            Action<string, string> set = (connectionString, provider) =>
            {
                target.ConnectionString = connectionString;
                target.ProviderName = provider;
            };
            set(from.ConnectionString, from.ProviderName);
            return new Settings(() => set(oldString, oldProvider));
        }

        public void Dispose() { restore(); }
    }
}
