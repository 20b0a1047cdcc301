// Stands in for an EF6 migrations SQL generator for SQLite, which the served System.Data.SQLite.EF6 provider does
// not include: it turns the migration operations of MigrateDatabaseToLatestVersion into SQLite DDL/DML.
// Foreign keys go into CREATE TABLE (SQLite cannot add them later); store types come from the provider's manifest.
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.Entity.Core.Common;
using System.Data.Entity.Core.Common.CommandTrees;
using System.Data.Entity.Core.Metadata.Edm;
using System.Data.Entity.Migrations.Model;
using System.Data.Entity.Migrations.Sql;
using System.Globalization;
using System.Linq;
using System.Text;

namespace SeldaLix.Stubs.SQLiteMigrations
{
	public class SQLiteMigrationSqlGenerator : MigrationSqlGenerator
	{
		private DbProviderManifest _manifest;

		public override IEnumerable<MigrationStatement> Generate(IEnumerable<MigrationOperation> migrationOperations, string providerManifestToken)
		{
			_manifest = DbProviderServices.GetProviderServices(System.Data.SQLite.SQLiteFactory.Instance.CreateConnection()).GetProviderManifest(providerManifestToken);
			var operations = migrationOperations.ToList();
			var foreignKeys = operations.OfType<AddForeignKeyOperation>().ToList();
			var statements = new List<MigrationStatement>();
			foreach (var operation in operations)
			{
				foreach (var sql in Generate(operation, foreignKeys))
				{
					statements.Add(new MigrationStatement { Sql = sql, SuppressTransaction = false });
				}
			}
			return statements;
		}

		private IEnumerable<string> Generate(MigrationOperation operation, List<AddForeignKeyOperation> foreignKeys)
		{
			switch (operation)
			{
				case CreateTableOperation o:
					yield return CreateTable(o, foreignKeys.Where(fk => Name(fk.DependentTable) == Name(o.Name)));
					break;
				case AddForeignKeyOperation _:
					break; // written into CREATE TABLE
				case DropForeignKeyOperation _:
					break; // SQLite keeps foreign keys with their table
				case CreateIndexOperation o:
					yield return string.Format("CREATE {0}INDEX {1} ON {2} ({3})", o.IsUnique ? "UNIQUE " : "",
						Quote(IndexName(o.Table, o.Name)), Quote(o.Table), string.Join(", ", o.Columns.Select(Quote)));
					break;
				case DropIndexOperation o:
					yield return "DROP INDEX IF EXISTS " + Quote(IndexName(o.Table, o.Name));
					break;
				case AddColumnOperation o:
					yield return string.Format("ALTER TABLE {0} ADD COLUMN {1}", Quote(o.Table), Column(o.Column, false));
					break;
				case DropColumnOperation o:
					yield return string.Format("ALTER TABLE {0} DROP COLUMN {1}", Quote(o.Table), Quote(o.Name));
					break;
				case RenameColumnOperation o:
					yield return string.Format("ALTER TABLE {0} RENAME COLUMN {1} TO {2}", Quote(o.Table), Quote(o.Name), Quote(o.NewName));
					break;
				case RenameTableOperation o:
					yield return string.Format("ALTER TABLE {0} RENAME TO {1}", Quote(o.Name), Quote(o.NewName));
					break;
				case DropTableOperation o:
					yield return "DROP TABLE " + Quote(o.Name);
					break;
				case HistoryOperation o:
					foreach (var tree in o.CommandTrees)
					{
						yield return Dml(tree);
					}
					break;
				case SqlOperation o:
					yield return o.Sql;
					break;
				default:
					throw new NotSupportedException("SQLite migrations: " + operation.GetType().Name);
			}
		}

		private string CreateTable(CreateTableOperation o, IEnumerable<AddForeignKeyOperation> foreignKeys)
		{
			var identityKey = o.PrimaryKey != null && o.PrimaryKey.Columns.Count == 1
				&& o.Columns.Any(c => c.Name == o.PrimaryKey.Columns[0] && c.IsIdentity);
			var parts = o.Columns.Select(c => Column(c, identityKey && c.Name == o.PrimaryKey.Columns[0])).ToList();
			if (o.PrimaryKey != null && !identityKey)
			{
				parts.Add("PRIMARY KEY (" + string.Join(", ", o.PrimaryKey.Columns.Select(Quote)) + ")");
			}
			foreach (var fk in foreignKeys)
			{
				parts.Add(string.Format("FOREIGN KEY ({0}) REFERENCES {1} ({2}){3}", string.Join(", ", fk.DependentColumns.Select(Quote)),
					Quote(fk.PrincipalTable), string.Join(", ", fk.PrincipalColumns.Select(Quote)), fk.CascadeDelete ? " ON DELETE CASCADE" : ""));
			}
			return string.Format("CREATE TABLE {0} ({1})", Quote(o.Name), string.Join(", ", parts));
		}

		private string Column(ColumnModel c, bool identityKey)
		{
			if (identityKey)
			{
				return Quote(c.Name) + " INTEGER PRIMARY KEY AUTOINCREMENT";
			}
			var storeType = c.StoreType ?? _manifest.GetStoreType(c.TypeUsage).EdmType.Name;
			var sb = new StringBuilder(Quote(c.Name) + " " + storeType);
			if (c.IsNullable == false)
			{
				sb.Append(" NOT NULL");
			}
			if (c.DefaultValue != null)
			{
				sb.Append(" DEFAULT " + Literal(c.DefaultValue));
			}
			else if (!string.IsNullOrEmpty(c.DefaultValueSql))
			{
				sb.Append(" DEFAULT (" + c.DefaultValueSql + ")");
			}
			else if (c.IsNullable == false && c.Type != PrimitiveTypeKind.Binary)
			{
				// a column added to a table that has rows needs a value for them
				sb.Append(" DEFAULT " + Literal(c.ClrDefaultValue));
			}
			return sb.ToString();
		}

		/// <summary>
		/// DML of the migration history: the provider writes the statement, its parameters become literals.
		/// </summary>
		private string Dml(DbModificationCommandTree tree)
		{
			var definition = DbProviderServices.GetProviderServices(System.Data.SQLite.SQLiteFactory.Instance.CreateConnection()).CreateCommandDefinition(_manifest, tree);
			var command = definition.CreateCommand();
			var sql = command.CommandText;
			foreach (var parameter in command.Parameters.Cast<DbParameter>().OrderByDescending(p => p.ParameterName.Length))
			{
				sql = sql.Replace(parameter.ParameterName.StartsWith("@") ? parameter.ParameterName : "@" + parameter.ParameterName, Literal(parameter.Value));
			}
			return sql;
		}

		private static string Literal(object value)
		{
			switch (value)
			{
				case null:
				case DBNull _:
					return "NULL";
				case byte[] bytes:
					return "X'" + BitConverter.ToString(bytes).Replace("-", "") + "'";
				case string s:
					return "'" + s.Replace("'", "''") + "'";
				case bool b:
					return b ? "1" : "0";
				case DateTime d:
					return "'" + d.ToString("yyyy-MM-dd HH:mm:ss.FFFFFFF", CultureInfo.InvariantCulture) + "'";
				default:
					return Convert.ToString(value, CultureInfo.InvariantCulture);
			}
		}

		private static string IndexName(string table, string name)
		{
			// index names are per database in SQLite, per table in EF's model
			return Name(table) + "_" + name;
		}

		private static string Name(string name)
		{
			// "dbo.TestNodes" -> "TestNodes": SQLite has no schemas
			var dot = name.IndexOf('.');
			return dot >= 0 ? name.Substring(dot + 1) : name;
		}

		private static string Quote(string name)
		{
			return "\"" + Name(name) + "\"";
		}
	}
}
