/*
 * Handles test POST requests. The only supported key, sendMail, reads a JSON list of recipients
 * from the body and sends them a rendered test email, using SMTP settings stored in the database.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Lornevex.Library.Utility;
using Calbenex.Library.TemplateRenderer.Models.Tests;
using Calbenex.Library.TemplateRenderer.Renderers.Tests;
using Newtonsoft.Json;

namespace Lornevex.Server.WebServer.RESTMethods
{
    public class Test: IRESTMethodPOST 
    {
        public void POST(string key, RequestInfo info)
        {
            string requestBody;
            // The body is read as UTF-8, and the true flag lets a byte order mark switch the
            // encoding.
            using (StreamReader reader = new StreamReader(info.Request.Body, Encoding.UTF8, true))
            {
                requestBody = reader.ReadToEnd();
            }

            if (key == "sendMail")
            {
                var anonymousObject = new {
                    Recipients = new string[0]
                };
                
                var deserializedObj = JsonConvert.DeserializeAnonymousType(requestBody, anonymousObject);
                SendMail(deserializedObj.Recipients);
                info.OutputOK();
                return;
            }
            
            // Any other key throws NotImplementedException instead of writing a response.
            throw new System.NotImplementedException();
        }

        private void SendMail(IEnumerable<string> recipients)
        {
            // All three settings must exist: FirstOrDefault gives null for a missing name, and
            // Value is then read from that result.
            var username = Program.DataConnection.Settings.FirstOrDefault(s => s.Name == "--send-mail-username");
            var password = Program.DataConnection.Settings.FirstOrDefault(s => s.Name == "--send-mail-password");
            var smtpServer = Program.DataConnection.Settings.FirstOrDefault(s => s.Name == "--send-mail-url");

            var renderer = new TestSendMailRenderer();
            string message = renderer.Render(new TestSendMailTemplateModel());
            
            var mailService = new MailService(smtpServer.Value, username.Value, password.Value);
            mailService.SendMessage(recipients, message, "Test email", "html");
        }
    }
}
