namespace Lornevex.Server.Serialization.Interface;

/// <summary>
/// An alert as the server hands it on.
/// </summary>
public interface IAlert
{
    string Recipient { get; set; }
    IEnumerable<string> TriggerLevels { get; set; }
}
