/*
 * Immutable holder for the data folder, startup path, version and database details; every value is
 * fixed by the constructor, and the concrete DatabaseInfo is exposed only through its interface.
 */
using System;
using Calbenex.Interfaces;
using Calbenex.Interfaces.Database;

namespace Lornevex.Server.Context;

internal class ApplicationSettings : IApplicationSettings
{
    public ApplicationSettings(string dataFolder, string startupPath, Version version, DatabaseInfo databaseInfo)
    {
        DataFolder = dataFolder;
        StartupPath = startupPath;
        Version = version;
        Database = databaseInfo;
    }

    public IDatabaseInfo Database { get; }
    public string DataFolder { get; }
    public string StartupPath { get; }
    public Version Version { get; }
}
