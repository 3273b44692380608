/*
 * Declares an alert as a recipient together with the levels that trigger it.
 */
namespace Calbenex.Interfaces.BusinessLayer.Entities;

public interface IAlert
{
    string Recipient { get; }
    IEnumerable<string> TriggerLevels { get; }
}
