/*
 * Reads, inserts and updates rows of the Backup table through commands built by the unit of work.
 * Reads return every row in ID order, and both writes call NotifyDataChanged on the unit of work
 * after their statement has run.
 */
using Calbenex.BusinessLayer.Entities.Backups;

namespace Calbenex.DAL.Providers;

/// <summary>
/// The backups that the server runs.
/// </summary>
public class BackupProvider(UnitOfWork unitOfWork)
{
    public async Task<IEnumerable<Backup>> GetAsync()
    {
        using var command = unitOfWork.Command("SELECT \"ID\", \"TargetURL\", \"DBPath\" FROM \"Backup\" ORDER BY \"ID\"");
        using var reader = await command.ExecuteReaderAsync();
        var backups = new List<Backup>();
        while (await reader.ReadAsync())
            backups.Add(new Backup { ID = reader.GetInt64(0), TargetURL = reader.GetString(1), DBPath = reader.GetString(2) });
        return backups;
    }

    public async Task<long> CreateAsync(Backup backup)
    {
        using var command = unitOfWork.Command(
            "INSERT INTO \"Backup\" (\"TargetURL\", \"DBPath\") VALUES ($url, $db); SELECT last_insert_rowid()",
            ("$url", backup.TargetURL), ("$db", backup.DBPath));
        // One command runs the INSERT and then returns the new row's id from last_insert_rowid.
        // That id is written back into the passed backup and also returned.
        backup.ID = (long)(await command.ExecuteScalarAsync())!;
        unitOfWork.NotifyDataChanged();
        return backup.ID;
    }

    public async Task UpdateAsync(Backup backup)
    {
        using var command = unitOfWork.Command(
            "UPDATE \"Backup\" SET \"TargetURL\" = $url, \"DBPath\" = $db WHERE \"ID\" = $id",
            ("$url", backup.TargetURL), ("$db", backup.DBPath), ("$id", backup.ID));
        await command.ExecuteNonQueryAsync();
        unitOfWork.NotifyDataChanged();
    }
}
