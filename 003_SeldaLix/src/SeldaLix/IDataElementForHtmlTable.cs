namespace SeldaLix
{
    /// <summary>
    /// A row of a web UI table (s3table): the header and row markup with placeholders, and the id
    /// that the row's bindings use.
    /// </summary>
    public interface IDataElementForHtmlTable
    {
        string HtmlTableHeader { get; }
        string HtmlTableRow { get; }
        string Id { get; }
    }
}
