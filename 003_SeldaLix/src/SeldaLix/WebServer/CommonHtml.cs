/*
 * Supplies a shared HTML label for ID fields, whose tooltip says IDs are unique and fixed.
 */
namespace SeldaLix.WebServer
{
    static class CommonHtml
    {
        public static string IdName
        {
            get
            {
                return "<span title='Identifies the item, must be unique. Can not be changed later.'>ID / short name</span>";
            }
        }
    }
}
