/*
 * Serializes an export backup and uploads it as the backup's config file over an SSHv2 connection.
 */
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Calbenex.Interfaces.BusinessLayer.Entities.Backups;
using Calbenex.Interfaces.Serialization;

namespace Lornevex.Library.Main.Operation.Backup.Configs
{
    public sealed class PushBackupConfig : BaseBackupConfigOperation
    {
        private readonly ISerializer<IImportExportBackup> _serializer;

        public PushBackupConfig(string defaultBackupTargetURL, ISerializer<IImportExportBackup> serializer) : base(
            defaultBackupTargetURL)
        {
            _serializer = serializer;
        }

        public async Task UploadAsync(IImportExportBackup exportBackup)
        {
            using var connection = Connect();
            var filename = GetConfigFilename(exportBackup.Backup);
            var jsonData = _serializer.Serialize(exportBackup);
            using (var stream = new MemoryStream())
            {
                // Disposing the writer closes the stream, so the upload has to run inside this
                // block.
                using (var sw = new StreamWriter(stream))
                {
                    sw.Write(jsonData);
                    // Flush pushes the buffered text into the stream, and rewinding to zero lets
                    // PutAsync read it from the start rather than from the end.
                    sw.Flush();
                    stream.Position = 0;
                    await connection.PutAsync(filename, stream, CancellationToken.None);
                }
            }
        }
    }
}
