/*
 * Reads, inserts and updates rows of the MaintenanceAction table. Parameters builds one parameter
 * list for both writes, so their columns stay in step. ExecutionDate is stored as round-trip text
 * and parsed back with RoundtripKind, so its DateTimeKind survives the trip. Unlike the Backup and
 * Setting providers, these writes do not call NotifyDataChanged.
 */
using System.Globalization;
using Calbenex.DAL.Entities;

namespace Calbenex.DAL.Providers;

/// <summary>
/// The record of the maintenance actions that the server ran at its start.
/// </summary>
public class MaintenanceActionProvider(UnitOfWork unitOfWork)
{
    public async Task<IEnumerable<MaintenanceAction>> GetAsync()
    {
        using var command = unitOfWork.Command(
            "SELECT \"ID\", \"Name\", \"Description\", \"Status\", \"ExecutionDate\", \"AppliedByVersion\", \"ErrorMessage\" FROM \"MaintenanceAction\" ORDER BY \"ID\"");
        using var reader = await command.ExecuteReaderAsync();
        var actions = new List<MaintenanceAction>();
        while (await reader.ReadAsync())
            actions.Add(new MaintenanceAction
            {
                ID = reader.GetInt64(0),
                Name = reader.GetString(1),
                Description = reader.IsDBNull(2) ? null : reader.GetString(2),
                Status = reader.GetString(3),
                ExecutionDate = DateTime.Parse(reader.GetString(4), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind),
                AppliedByVersion = reader.IsDBNull(5) ? null : reader.GetString(5),
                ErrorMessage = reader.IsDBNull(6) ? null : reader.GetString(6),
            });
        return actions;
    }

    public async Task<long> CreateAsync(MaintenanceAction action)
    {
        using var command = unitOfWork.Command(
            "INSERT INTO \"MaintenanceAction\" (\"Name\", \"Description\", \"Status\", \"ExecutionDate\", \"AppliedByVersion\", \"ErrorMessage\") " +
            "VALUES ($name, $description, $status, $date, $version, $error); SELECT last_insert_rowid()",
            Parameters(action));
        // The INSERT and last_insert_rowid run as one command; the new id is only returned and is
        // not written into the action.
        return (long)(await command.ExecuteScalarAsync())!;
    }

    public async Task UpdateAsync(MaintenanceAction action)
    {
        using var command = unitOfWork.Command(
            "UPDATE \"MaintenanceAction\" SET \"Name\" = $name, \"Description\" = $description, \"Status\" = $status, " +
            "\"ExecutionDate\" = $date, \"AppliedByVersion\" = $version, \"ErrorMessage\" = $error WHERE \"ID\" = $id",
            [.. Parameters(action), ("$id", action.ID)]);
        await command.ExecuteNonQueryAsync();
    }

    private static (string, object?)[] Parameters(MaintenanceAction action) =>
    [
        ("$name", action.Name), ("$description", action.Description), ("$status", action.Status),
        ("$date", action.ExecutionDate.ToString("O", CultureInfo.InvariantCulture)),
        ("$version", action.AppliedByVersion), ("$error", action.ErrorMessage)
    ];
}
