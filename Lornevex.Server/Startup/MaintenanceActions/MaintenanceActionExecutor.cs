/*
 * Runs each registered maintenance action that has no completed record in the database, recording
 * every attempt. ExecuteAsync works out which actions are pending and runs them one at a time.
 * ExecuteActionAsync writes a Created row, runs the action, then updates that row to Complete or
 * Failed. The class name identifies an action in its stored record.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Calbenex.DAL;
using Calbenex.DAL.Entities;
using Calbenex.DAL.Providers;
using Calbenex.Interfaces;

namespace Lornevex.Server.Startup.MaintenanceActions;

internal class MaintenanceActionExecutor
{
    private readonly IList<IMaintenanceAction> _actions;
    private readonly MaintenanceActionProvider _maintenanceActionProvider;
    private readonly string _version;

    public MaintenanceActionExecutor(
        IApplicationSettings applicationSettings,
        IList<IMaintenanceAction> actions,
        MaintenanceActionProvider maintenanceActionProvider)
    {
        _actions = actions;
        _maintenanceActionProvider = maintenanceActionProvider;
        _version = applicationSettings.Version.ToString();
    }

    public async Task ExecuteAsync()
    {
        var maintenanceActions = await _maintenanceActionProvider.GetAsync();
        var executedActions = maintenanceActions
            .Where(e => e.Status == "Complete")
            .ToArray();

        // Class names are the keys, so two actions of one class make ToDictionary throw; sorting
        // by name fixes the run order, and a Failed record does not count as done, so that action
        // is retried at the next start.
        var pendingActions = _actions.ToDictionary(a => a.GetType().Name, a => a)
            .Where(a => !executedActions.Any(e => e.Name == a.Key))
            .OrderBy(a => a.Key)
            .ToList();

        foreach (var item in pendingActions)
        {
            // Actions run one after another, so a rethrown failure stops the loop and leaves the
            // later actions for the next run.
            await ExecuteActionAsync(item.Key, item.Value);
        }
    }

    private async Task ExecuteActionAsync(string name, IMaintenanceAction action)
    {
        var actionEntity = CreateNewMaintenanceAction(name, action);
        // The row is written before the action runs, so an attempt that never finishes stays
        // visible as Created.
        var actionId = await _maintenanceActionProvider.CreateAsync(actionEntity);

        actionEntity.ID = actionId;
        try
        {
            await action.RunAsync();
            actionEntity.Status = "Complete";
            await _maintenanceActionProvider.UpdateAsync(actionEntity);
        }
        catch (Exception ex)
        {
            actionEntity.Status = "Failed";
            actionEntity.ErrorMessage = ex.Message;
            await _maintenanceActionProvider.UpdateAsync(actionEntity);
            throw;
        }
    }

    private MaintenanceAction CreateNewMaintenanceAction(string name, IMaintenanceAction action)
    {
        return new MaintenanceAction
        {
            Name = name,
            Description = action.Description,
            Status = "Created",
            ExecutionDate = DateTime.UtcNow,
            AppliedByVersion = _version
        };
    }
}
