/*
 * Renders the employees page: a bar for adding an employee with a web user ID and password,
 * followed by a table bound to the existing employees. The s3 tags name view-model paths;
 * RenderHtmlPlaceholders expands them before the page is written inside the shared frame.
 */
using System.IO;
using System.Text;

namespace SeldaLix.WebServer
{
    class EmployeesPage
    {
        public static void ProcessPage(WebServer webServerCore, StreamWriter writer)
        {
            var content = new StringBuilder();
            string titleText = "Employees";

            content.AppendFormat("<h1>{0}</h1>", titleText);
            content.Append("<div style='background:#DDD; padding:3px'>");
            content.Append("<b>Add new item: </b>");
            content.Append("&emsp;&emsp;");
            content.Append("Web user ID: <s3EditText  value='MainViewModel/Employees/NewEmployee/WebUserId' applyWithCommand='true' width='200px'/>");
            content.Append(" Password: <s3EditText  value='MainViewModel/Employees/NewEmployee/WebPasswordForNewItem' applyWithCommand='true' width='100px' />");
            content.Append(" <s3Button command='MainViewModel/Employees/AddNewEmployee' text='Add' refreshPage='true' /></div>");
            content.AppendFormat("<s3Table data='MainViewModel/Employees/Employees' />");

            webServerCore.WriteContentPage(writer, content.ToString().RenderHtmlPlaceholders(), titleText, "");
        }
    }
}
