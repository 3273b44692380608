/*
 * Supplies the database file name and a key built from the updater's application name;
 * UseEncryption is derived from whether that key string is non-empty.
 */
using Lornevex.Library.AutoUpdater;
using Calbenex.Interfaces.Database;

namespace Lornevex.Server.Context;

public class DatabaseInfo : IDatabaseInfo
{
    public string Name => "E-Kup.sqlite";
    public string Password => $"{AutoUpdateSettings.AppName}_DATABASE_KEY_PLACEHOLDER";
    public bool UseEncryption => !string.IsNullOrEmpty(Password);
}
