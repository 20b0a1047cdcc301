/*
 * Database row storing one named result value for a test node, grouped by category, with an
 * optional CSS color for display.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Web;


namespace SeldaLix.VoipStatus.Models
{
    public class TestResultGenericField
    {
        public int Id { get; set; }


        /// <summary>
        /// The unique three-column index allows one row per node, category and name; the separate
        /// index speeds up lookups by node alone.
        /// </summary>
        [Index("IX_TestResultGenericField_TestNodeId", IsUnique = false)]
        [Index("IX_TestResultGenericField_TestNodeId_FieldCategory_FieldName", IsUnique = true, Order = 1)]
        public int TestNodeId { get; set; }
        public virtual TestNode TestNode { get; set; }


        [MaxLength(50)]
        [Index("IX_TestResultGenericField_TestNodeId_FieldCategory_FieldName", IsUnique = true, Order = 2)]
        public string FieldCategory { get; set; }


        [MaxLength(50)]
        [Index("IX_TestResultGenericField_TestNodeId_FieldCategory_FieldName", IsUnique = true, Order = 3)]
        public string FieldName { get; set; }


        [MaxLength(250)]
        public string FieldValue { get; set; }


        /// <summary>
        /// Fifty characters is enough for color strings such as "#RRGGBB" or "none".
        /// </summary>
        [MaxLength(50)]
        public string FieldColorCss { get; set; }
    }
}
