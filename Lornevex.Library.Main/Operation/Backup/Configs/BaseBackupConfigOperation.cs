/*
 * Turns a backup target URL into an SSHv2 location for per-backup config files, and gives its
 * subclasses a connection and a file name for each backup. The target's path gets ".configs/"
 * appended, and its query string is copied into an options dictionary passed with every
 * connection. Delete and push subclasses call Connect, then GetConfigFilename, so both work on the
 * same file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Lornevex.Library.Backend;
using Lornevex.Library.Interface;
using Lornevex.Library.Utility;
using Lornevex.Server.Serialization.Interface;

namespace Lornevex.Library.Main.Operation.Backup.Configs
{
    public abstract class BaseBackupConfigOperation
    {
        protected readonly string configPath;
        protected readonly Dictionary<string, string> options;

        /// <summary>
        /// The port is kept only when above zero; for example, path "p" with query "a=1" becomes
        /// ".../p.configs/?a=1".
        /// </summary>
        public BaseBackupConfigOperation(string defaultBackupTargetURL)
        {
            var uri = new Utility.Uri(defaultBackupTargetURL);
            if (uri.Port > 0)
                configPath = $"{uri.Scheme}://{uri.Host}:{uri.Port}/{uri.Path}.configs/?{uri.Query}";
            else configPath = uri.Scheme + "://" + uri.Host + "/" + uri.Path + ".configs/?" + uri.Query;
            options = new Dictionary<string, string>();

            foreach (var k in uri.QueryParameters.AllKeys)
                options[k] = uri.QueryParameters[k];
        }

        /// <summary>
        /// The caller owns and must dispose the returned connection. A missing folder is created
        /// once and tested again; any other failure disposes the connection and rethrows.
        /// </summary>
        protected SSHv2 Connect()
        {
            var conn = new SSHv2(configPath, options);
            try
            {
                conn.Test(); 
                return conn;
            }
            catch (FolderMissingException)
            {
                conn.CreateFolder();
                conn.Test();
                return conn;
            }
            catch
            {
                // A host key that "ssh-fingerprint" does not name is not trusted: the HostKeyException,
                // with the server's key, goes to the caller.
                conn.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Only the database file name without extension is used, so "C:\d\x.sqlite" gives
        /// "calbenex-x.json"; databases with the same base name share one config file.
        /// </summary>
        protected string GetConfigFilename(IBackup backup)
        {
            var dbName = Path.GetFileNameWithoutExtension(backup.DBPath);
            return $"calbenex-{dbName}.json";
        }

        protected string GetConfigFilename(Calbenex.Interfaces.BusinessLayer.Entities.IBackup backup)
        {
            var dbName = Path.GetFileNameWithoutExtension(backup.DBPath);
            return $"calbenex-{dbName}.json";
        }
    }
}
