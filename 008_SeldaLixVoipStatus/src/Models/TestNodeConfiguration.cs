/*
 * Fluent mapping that stores TestNode.Type as a required int column; VoipStatusDatabase registers
 * it when the model is built.
 */
using System.Data.Entity.ModelConfiguration;

namespace SeldaLix.VoipStatus.Models
{
    public class TestNodeConfiguration : EntityTypeConfiguration<TestNode>
    {
        public TestNodeConfiguration()
        {
            Property(x => x.Type)
                .HasColumnType("int")
                .IsRequired();
        }

    }
}
