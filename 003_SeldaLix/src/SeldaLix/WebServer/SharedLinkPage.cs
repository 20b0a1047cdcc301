/*
 * Handles a shared link. The nl query parameter carries an encrypted list ID, which is matched
 * against ListsEncr. A match renders a form for adding numbers, one per line, along with the item
 * count and a table of items. An ID with no match is reported to the firewall as a bad password
 * request, and nothing is written.
 */
using SeldaLix.SIP.MvvmLevel;
using System.IO;
using System.Linq;
using System.Security;
using System.Text;
using System.Web;
using WebServerLib;

namespace SeldaLix.WebServer
{
    class SharedLinkPage
    {
        public static void ProcessPage(IHttpRequest request, WebServer webServerCore, StreamWriter writer)
        {
            // The parameters come from WebThreadContext.CurrentRequest, not from the request
            // argument, which is used only for the firewall report.
            var sharedLinkParams = HttpUtility.ParseQueryString(WebThreadContext.CurrentRequest.Uri.Query);

            string numberListEncryptedId = sharedLinkParams["nl"];
            // With no nl parameter the method returns without writing anything.
            if (!string.IsNullOrEmpty(numberListEncryptedId))
            {
                // The list is found by its encrypted ID. The same escaped ID is then used in every
                // binding path of the form.
                if (MainViewModel.Instance.NumberListsManager.ListsEncr.Where(x => x.Id == numberListEncryptedId).Select(x => x.NumberList).FirstOrDefault() != null)
                {
                    StringBuilder s = new StringBuilder();

                    string pageTitle = $"Add numbers into list";

                    s.AppendFormat("<h1>{0}</h1>", pageTitle);
                    s.AppendFormat("<div style='background:#DDD; padding:3px'>" +
                        "<b>Numbers: (one per line): </b><br/>" +
                        "<s3EditText  value='MainViewModel/NumberListsManager/ListsEncr/{0}/NumberList/NewItems' applyWithCommand='true' singleLine='false' width='300px' height='300px'/>" +
                        "<br/> <s3Button command='MainViewModel/NumberListsManager/ListsEncr/{0}/NumberList/AddNewItems' text='Add' refreshPage='true' />" +
                        "</div>" +
                        "Number of items: <s3Text value='MainViewModel/NumberListsManager/ListsEncr/{0}/NumberList/ItemsCount' />" + 
                        "<s3Table data='MainViewModel/NumberListsManager/ListsEncr/{0}/NumberList/ItemsForUi' />"
                        , SecurityElement.Escape(numberListEncryptedId));

                    // Written with WriteContentPageFrameless instead of the WriteContentPage used
                    // by the other pages.
                    webServerCore.WriteContentPageFrameless(writer, ClientSideBindingProcedures.RenderHtmlPlaceholders(s.ToString(), null, false), pageTitle);
                    return; // ! ! ! 
                }


                

                // fake response - do not disclose any info
                webServerCore.Firewall.OnBadPasswordRequest(request);
                // An unknown ID ends here after the firewall has counted the request.
                return;
            }



            
        }

    }
}
