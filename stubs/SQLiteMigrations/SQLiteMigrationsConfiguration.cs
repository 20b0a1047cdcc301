// Stands in for the parts of the EF6 SQLite provider that are missing here: registers SQLiteMigrationSqlGenerator for
// the SQLite provider names, and names the provider factory of a SQLiteConnection (the netstandard build of
// System.Data.SQLite, the one with Linux interop, does not expose it). Web.config names this class as the
// entityFramework codeConfigurationType.
using System.Data.Common;
using System.Data.Entity;
using System.Data.Entity.Infrastructure;
using System.Data.SQLite;

namespace SeldaLix.Stubs.SQLiteMigrations
{
	public class SQLiteMigrationsConfiguration : DbConfiguration
	{
		public SQLiteMigrationsConfiguration()
		{
			SetMigrationSqlGenerator("System.Data.SQLite", () => new SQLiteMigrationSqlGenerator());
			SetMigrationSqlGenerator("System.Data.SQLite.EF6", () => new SQLiteMigrationSqlGenerator());
			SetProviderFactoryResolver(new SQLiteProviderFactoryResolver());
		}

		private class SQLiteProviderFactoryResolver : IDbProviderFactoryResolver
		{
			public DbProviderFactory ResolveProviderFactory(DbConnection connection)
			{
				return connection is SQLiteConnection ? SQLiteFactory.Instance : DbProviderFactories.GetFactory(connection);
			}
		}
	}
}
