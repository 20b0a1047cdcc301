/*
 * Lets Entity Framework migrate the VoipStatusDatabase schema automatically on model changes, even
 * when data would be dropped, and seeds no rows.
 */
using SeldaLix.VoipStatus.Models;
using System.Data.Entity.Migrations;

namespace SeldaLix.VoipStatus.Migrations
{
    internal sealed class Configuration : DbMigrationsConfiguration<VoipStatusDatabase>
    {
        public Configuration()
        {
            AutomaticMigrationsEnabled = true;
            AutomaticMigrationDataLossAllowed = true;
        }

        protected override void Seed(VoipStatusDatabase context)
        {
        }
    }
}
