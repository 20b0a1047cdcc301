/*
 * Renders the GSM gateway locations page: a bar with an ID field and an Add button, then a table
 * bound to the existing locations. The s3 tags name view-model paths and are expanded by
 * RenderHtmlPlaceholders before the page is written inside the shared frame.
 */
using System.IO;
using System.Text;
using System.Web;

namespace SeldaLix.WebServer
{
    class GatewayLocationsPage
    {
		public static void ProcessPage(WebServer webServerCore, StreamWriter writer)
        {
            var content = new StringBuilder();
            string titleText = "GSM Gateway Locations";

            content.AppendFormat("<h1>{0}</h1>", titleText);
            content.Append("<div style='background:#DDD; padding:3px'>");
            content.Append("<b>Add new item: </b>");
            content.AppendFormat("&emsp;&emsp;{0}: ", CommonHtml.IdName);
            content.Append("<s3EditText  value='MainViewModel/GatewayLocations/NewGatewayLocation/Id' applyWithCommand='true' width='70px'/>");
            content.Append("<s3Button command='MainViewModel/GatewayLocations/AddNewGatewayLocation' text='Add' refreshPage='true' />");
            content.Append("</div>");
            content.Append("<s3table data='MainViewModel/GatewayLocations/GatewayLocations' />");
            webServerCore.WriteContentPage(writer, content.ToString().RenderHtmlPlaceholders(), titleText, "");
        }
	}
}
