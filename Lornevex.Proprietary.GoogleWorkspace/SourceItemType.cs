namespace Lornevex.Proprietary.GoogleWorkspace;

/// <summary>
/// The kinds of per-user source items whose service may not be available for an account.
/// </summary>
public enum SourceItemType
{
    UserCalendar,
    UserGmail,
    UserTasks,
}
