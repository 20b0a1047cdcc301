/*
 * Renders the notification settings page: admins get a table of mail-sending settings plus a field
 * and button for sending a test email, and every user gets the bound notification settings table.
 * The s3 tags name view-model paths and are expanded by RenderHtmlPlaceholders before the page is
 * written in the shared frame.
 */
using System.IO;
using System.Text;

namespace SeldaLix.WebServer
{
    class NotificationSettingsPage
    {
        public static void ProcessPage(WebServer webServerCore, StreamWriter writer)
        {
            var content = new StringBuilder();
            string titleText = "Notification settings";

            content.AppendFormat("<h1>{0}</h1>", titleText);

            // For non-admins the whole mail server section, including the test email button, is
            // left out of the page.
            if(WebThreadContext.CurrentUserIsAdmin)
            {
                content.Append(@"<table><tr><td>SMTP server host</td><td><s3EditText value='MainViewModel/MailSenderServer' /></td><td>example: smtp.gmail.com</td></tr><tr><td>SMTP server port</td><td><s3EditText value='MainViewModel/MailSenderServerPort' /></td><td>587 for gmail with SSL</td></tr><tr><td>Use SSL</td><td><s3CheckBox value='MainViewModel/MailSenderUseSsl2' /></td></tr><tr><td>'From' email</td><td><s3EditText value='MainViewModel/MailSenderFrom' /></td><td>example: myemail@gmail.com, Softswitch &lt;myemail@gmail.com&gt;</td></tr><tr><td>Auth. user</td><td><s3EditText value='MainViewModel/MailSenderUserName' /></td><td>example: myemail</td></tr><tr><td>Auth. password</td><td><s3EditText value='MainViewModel/MailSenderPassword34' /></td></tr></table><span>Send test email to <s3EditText value='MainViewModel/SendTestEmailTo' applyWithCommand='true' /> <s3Button text='send' command='MainViewModel/SendTestEmail' refreshPage='true' /> <s3Text value='MainViewModel/SendTestEmailResult' /></span>");
            }

            content.Append("<s3Table data='MainViewModel/NotificationSettings/NotificationSettings' />");

            webServerCore.WriteContentPage(writer, content.ToString().RenderHtmlPlaceholders(), titleText, "");
        }
    }
}
