namespace SeldaLix
{
    /// <summary>
    /// A CDR column that a CallXML script adds to its call's record.
    /// </summary>
    public class CustomCdrField
    {
        public string FieldName { get; set; }
        public string FieldValue { get; set; }
    }
}
