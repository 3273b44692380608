using System.Net;
using Calbenex.Library.TemplateRenderer.Models.Tests;

namespace Calbenex.Library.TemplateRenderer.Renderers.Tests;

/// <summary>
/// Renders the mail that tests the server's mail settings.
/// </summary>
public class TestSendMailRenderer
{
    public string Render(TestSendMailTemplateModel model)
    {
        var appName = WebUtility.HtmlEncode(model.AppName);
        return $"<html><body><h1>{appName} test email</h1><p>The mail settings of {appName} work: this message reached you.</p></body></html>";
    }
}
