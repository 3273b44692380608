/*
 * A one-time startup job whose description is stored with its run record.
 */
using System.Threading.Tasks;

namespace Lornevex.Server.Startup.MaintenanceActions;

internal interface IMaintenanceAction
{
    public string Description { get; }
    
    public Task RunAsync();
}
