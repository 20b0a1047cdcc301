namespace SeldaLix
{
    /// <summary>
    /// A CDR column that a CallXML script adds to its call's record.
    /// </summary>
    public class CustomCdrField
    {
        public string FieldName { get; set; }
        public string FieldValue { get; set; }
        public bool IsNumeric { get; set; }
        /// <summary>
        /// For a numeric field: a higher value means better quality.
        /// </summary>
        public bool QualityIsAscending { get; set; }
    }
}
