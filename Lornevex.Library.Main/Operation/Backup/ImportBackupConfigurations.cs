/*
 * Downloads every backup configuration file kept over SSH in a .configs folder next to a backup
 * target. The constructor derives that folder's URL from the target URL and merges the target's
 * query parameters into the options. RetrieveAsync connects, creating the folder if it is missing,
 * and returns each file's text. The connection is disposed when retrieval ends or when connecting
 * fails.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Lornevex.Library.Backend;
using Lornevex.Library.Interface;
using Lornevex.Library.Utility;
using Newtonsoft.Json;
using IFileEntry = Lornevex.Library.Interface.IFileEntry;

namespace Lornevex.Library.Main.Operation.Backup
{
    public sealed class ImportBackupConfigurations
    {
        private readonly string _configPath;
        private readonly IDictionary<string, string> _options;

        public ImportBackupConfigurations(string defaultBackupTargetURL, IDictionary<string, string> options = null)
        {
            var uri = new Utility.Uri(defaultBackupTargetURL);

            if (uri.Port > 0)
                _configPath = $"{uri.Scheme}://{uri.Host}:{uri.Port}/{uri.Path}.configs/?{uri.Query}";
            else _configPath = uri.Scheme + "://" + uri.Host + "/" + uri.Path + ".configs/?" + uri.Query;
            _options = options ?? new Dictionary<string, string>();

            // Query parameters override same-named entries of the options. When a dictionary is
            // passed in, that same dictionary is changed in place.
            foreach (var k in uri.QueryParameters.AllKeys)
                _options[k] = uri.QueryParameters[k];
        }

        private SSHv2 Connect()
        {
            var conn = new SSHv2(_configPath, _options);
            try
            {
                conn.Test();
                return conn;
            }
            catch (FolderMissingException)
            {
                // A missing folder is created and the test repeated, so retrieving from a new
                // target returns an empty list instead of failing.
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

        public async Task<IEnumerable<string>> RetrieveAsync()
        {
            var configs = new List<string>();

            using var connection = Connect();
            var remoteFolderEntries = connection.List().ToList();

            // Only files are read, in listing order. Each is downloaded whole into memory and
            // rewound before being read as text.
            foreach (var config in remoteFolderEntries.Where(e => !e.IsFolder))
                using (var stream = new MemoryStream())
                {
                    connection.Get(config.Name, stream);
                    stream.Position = 0;
                    using (var reader = new StreamReader(stream))
                    {
                        var jsonData = await reader.ReadToEndAsync();
                        configs.Add(jsonData);
                    }
                }

            return configs;
        }
    }
}
