/*
 * Base for the integration tests: each instance creates a fresh temp folder, copies the seed
 * scripts into it and points DataDirectory there, and Dispose removes the folder.
 */
using System;
using System.Configuration;
using System.Data.Common;
using System.Globalization;
using System.IO;
using Microsoft.Data.Sqlite;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace galnevex.Integrations.Tests
{
    /// <summary>Each test gets its own folder of stand-in databases, seeded with the example's data.</summary>
    public abstract class BaseDados : IDisposable
    {
        protected readonly string Pasta;

        /// <summary>
        /// Registers the invariant name System.Data.SqlClient with the test SQL Server factory, so
        /// DbProviderFactories lookups by that name return it.
        /// </summary>
        static BaseDados()
        {
            DbProviderFactories.RegisterFactory("System.Data.SqlClient", Servers.SqlServer.SqlServerFactory.Instance);
        }

        protected BaseDados()
        {
            Pasta = Path.Combine(Path.GetTempPath(), "galnevex-testes-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Pasta);
            foreach (var seed in Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "Dados"), "*.seed.sql"))
                File.Copy(seed, Path.Combine(Pasta, Path.GetFileName(seed)));
            // Connection strings using |DataDirectory| resolve to this test's folder. This setting
            // and the culture are process-wide, which is why parallel runs are disabled.
            AppDomain.CurrentDomain.SetData("DataDirectory", Pasta);
            // pt-PT formats dates as dd/MM/yyyy, the form the report messages in the tests expect.
            CultureInfo.CurrentCulture = new CultureInfo("pt-PT");
        }

        /// <summary>Sets an appSettings entry, as the host would in its web.config.</summary>
        protected static void Definir(string nome, string valor)
        {
            var config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            // Removing the key before adding it leaves only the new value. RefreshSection then
            // makes later appSettings reads see the saved file.
            config.AppSettings.Settings.Remove(nome);
            config.AppSettings.Settings.Add(nome, valor);
            config.Save(ConfigurationSaveMode.Modified);
            ConfigurationManager.RefreshSection("appSettings");
        }

        public virtual void Dispose()
        {
            // Pooled SQLite connections keep files open, so clearing them lets the folder be
            // deleted. If a file is still locked, the folder is simply left behind.
            SqliteConnection.ClearAllPools();
            try { Directory.Delete(Pasta, true); } catch (IOException) { }
        }
    }
}
