/*
 * Stored file row with up to 1,000,000 bytes of data and a name, tagged with its tenant id; tenant
 * logos reference it by id.
 */
using System.ComponentModel.DataAnnotations;

namespace SeldaLix.VoipStatus.Models
{
    public class UploadedFile
    {
        public int UploadedFileId { get; set; }
        public int SystemTenantId { get; set; }
        [MaxLength(1000000)]
        public byte[] FileData { get; set; }
        [MaxLength(250)]
        public string FileName { get; set; }
    }
}
