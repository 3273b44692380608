namespace Calbenex.Library.TemplateRenderer.Models.Tests;

/// <summary>
/// The content of the test mail.
/// </summary>
public class TestSendMailTemplateModel
{
    public string AppName { get; set; } = Lornevex.Library.AutoUpdater.AutoUpdateSettings.AppName;
}
