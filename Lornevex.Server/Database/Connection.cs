using Calbenex.BusinessLayer.Entities.Backups;
using Calbenex.DAL.Providers;
using Calbenex.Interfaces.Database;

namespace Lornevex.Server.Database;

/// <summary>
/// The server's database, as the REST methods read it.
/// </summary>
public class Connection(IUnitOfWork unitOfWork)
{
    /// <summary>
    /// The server's settings, read anew on each use.
    /// </summary>
    public IEnumerable<Setting> Settings => unitOfWork.GetProvider<SettingProvider>().GetAsync().GetAwaiter().GetResult();
}
