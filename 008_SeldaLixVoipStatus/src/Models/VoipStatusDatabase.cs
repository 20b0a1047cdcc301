/*
 * Entity Framework context exposing tenants, uploaded files, test nodes, their result fields and
 * named system settings. The static constructor makes the first use of the context migrate the
 * database to the latest schema. Settings are kept as name-keyed rows with a get/upsert pair plus
 * string shortcuts.
 */
using System.ComponentModel.DataAnnotations.Schema;
using System.Data.Entity;
using System.Linq;
using SeldaLix.VoipStatus.Migrations;

namespace SeldaLix.VoipStatus.Models
{
    public class VoipStatusDatabase : DbContext
    {
        /// <summary>
        /// Runs once per AppDomain before the first context is created, so every instance shares
        /// the migrate-to-latest initializer using the automatic-migration Configuration.
        /// </summary>
        static VoipStatusDatabase()
        {
            Database.SetInitializer(new MigrateDatabaseToLatestVersion<VoipStatusDatabase, Configuration>());
        }

        public DbSet<SystemTenant> SystemTenants { get; set; }
        public DbSet<UploadedFile> UploadedFiles { get; set; }

        public DbSet<TestNode> TestNodes { get; set; }
        public DbSet<TestResultGenericField> TestResultGenericFields { get; set; }

        public DbSet<SystemSetting> SystemSettings { get; set; }

        protected override void OnModelCreating(DbModelBuilder modelBuilder)
        {
            modelBuilder.Configurations.Add(new TestNodeConfiguration());
        }

        public SystemSetting GetSystemSetting(string name)
        {
            return SystemSettings.FirstOrDefault(x => x.Name == name);
        }
        /// <summary>
        /// Upserts by name. On an existing row it copies only Int32Value and StringValue onto it;
        /// otherwise it stamps the name onto s and adds it. SaveChanges runs at once, which also
        /// commits any other pending changes on this context.
        /// </summary>
        public void SetSystemSetting(string name, SystemSetting s)
        {
            var existing = SystemSettings.FirstOrDefault(x => x.Name == name);
            if (existing != null)
            {
                existing.Int32Value = s.Int32Value;
                existing.StringValue = s.StringValue;
            }
            else
            {
                s.Name = name;
                SystemSettings.Add(s);
            }
            SaveChanges();
        }
        /// <summary>
        /// Returns null both when the setting row is missing and when its StringValue is null.
        /// </summary>
        public string GetSystemSettingStr(string name)
        {
            var s = GetSystemSetting(name);
            if (s == null)
            {
                return null;
            }
            return s.StringValue;
        }
        public void SetSystemSettingStr(string name, string value)
        {
            SetSystemSetting(name, new SystemSetting{ StringValue = value });
        }
    }
}
