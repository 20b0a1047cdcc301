/*
 * Database row for a named application setting that holds a string value, an integer value, or
 * both; names are indexed but not unique.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Web;


namespace SeldaLix.VoipStatus.Models
{
    public class SystemSetting
    {
        public int Id { get; set; }

        [Index("IX_SystemSetting_Name", IsUnique = false)]
        [MaxLength(50)]
        public string Name { get; set; }

        /// <summary>
        /// Name under which the license key row is stored.
        /// </summary>
        public const string Name_LicenseKey = "LicenseKey";

        [MaxLength(2500)]
        public string StringValue { get; set; }

        public Int32? Int32Value { get; set; }
    }
}
