namespace Calbenex.Interfaces.Events;

/// <summary>
/// An event that is raised when something changes, and to which the notifier subscribes its handler.
/// </summary>
public abstract class ChangeEventNotifier
{
    public event EventHandler? NewEvent;

    /// <summary>
    /// Subscribes the notifier's own handler to <see cref="NewEvent"/>.
    /// </summary>
    public abstract void Subscribe();

    /// <summary>
    /// Raises <see cref="NewEvent"/>.
    /// </summary>
    public void Notify() => NewEvent?.Invoke(this, EventArgs.Empty);
}
