/*
 * Reads and upserts rows of the Setting table, keyed by Name. Global backup settings share the
 * table with server settings and differ only by the -- prefix on their name, so the global lookup
 * is a server lookup under the prefixed name. Writes call NotifyDataChanged after the upsert.
 */
using Calbenex.BusinessLayer.Entities.Backups;

namespace Calbenex.DAL.Providers;

/// <summary>
/// The server's settings; a global backup setting is stored under its option name, <c>--name</c>.
/// </summary>
public class SettingProvider(UnitOfWork unitOfWork)
{
    public async Task<IEnumerable<Setting>> GetAsync()
    {
        using var command = unitOfWork.Command("SELECT \"Name\", \"Value\", \"Filter\" FROM \"Setting\"");
        using var reader = await command.ExecuteReaderAsync();
        var settings = new List<Setting>();
        while (await reader.ReadAsync())
            settings.Add(new Setting { Name = reader.GetString(0), Value = reader.IsDBNull(1) ? null : reader.GetString(1), Filter = reader.GetString(2) });
        return settings;
    }

    public async Task<string?> GetServerSettingAsync(string name)
    {
        using var command = unitOfWork.Command("SELECT \"Value\" FROM \"Setting\" WHERE \"Name\" = $name", ("$name", name));
        // A missing row gives null from ExecuteScalarAsync, and a NULL Value gives DBNull; the as
        // cast turns both into null.
        return await command.ExecuteScalarAsync() as string;
    }

    public Task<string?> GetGlobalBackupSettingAsync(string name)
        => GetServerSettingAsync("--" + name);

    public async Task SetServerSettingAsync(Setting setting)
    {
        using var command = unitOfWork.Command(
            "INSERT INTO \"Setting\" (\"Name\", \"Value\", \"Filter\") VALUES ($name, $value, $filter) " +
            "ON CONFLICT(\"Name\") DO UPDATE SET \"Value\" = excluded.\"Value\", \"Filter\" = excluded.\"Filter\"",
            ("$name", setting.Name), ("$value", setting.Value), ("$filter", setting.Filter ?? string.Empty));
        await command.ExecuteNonQueryAsync();
        unitOfWork.NotifyDataChanged();
    }
}
