/*
 * Removes a backup's config file from the configs folder if it exists, working synchronously and
 * returning a completed task.
 */
using System.Linq;
using System.Threading.Tasks;
using Lornevex.Library.Interface;
using Lornevex.Server.Serialization.Interface;

namespace Lornevex.Library.Main.Operation.Backup.Configs
{
    public sealed class DeleteBackupConfig : BaseBackupConfigOperation
    {
        public DeleteBackupConfig(string defaultBackupTargetURL) : base(defaultBackupTargetURL)
        {
        }

        public Task DeleteAsync(IBackup backup)
        {
            using var connection = Connect();
            var filename = GetConfigFilename(backup);

            // Only non-folder entries are matched, so a folder with the same name is never deleted
            // and a missing file is a no-op.
            if (connection.List().Where(e => !e.IsFolder)
                .ToList().Any(e => e.Name == filename))
                connection.Delete(filename);

            return Task.CompletedTask;
        }
    }
}
