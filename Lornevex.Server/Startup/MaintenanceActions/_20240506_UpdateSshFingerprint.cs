/*
 * Startup action that re-tests SSH backup targets and stores the host key each server now reports.
 * It connects to the default target URL setting and then to every backup's target. On a host key
 * error, the reported key goes into the URL's ssh-fingerprint parameter, and the new URL is tested
 * before it is saved.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Threading.Tasks;
using Lornevex.Library.DynamicLoader;
using Lornevex.Library.Interface;
using Lornevex.Library.Utility;
using Calbenex.DAL;
using Calbenex.DAL.Providers;
using Calbenex.Interfaces.DependencyInjections;
using Calbenex.BusinessLayer.Entities.Backups;
using Uri = Lornevex.Library.Utility.Uri;
using IServiceProvider = Calbenex.Interfaces.DependencyInjections.IServiceProvider;

namespace Lornevex.Server.Startup.MaintenanceActions;

internal class _20240506_UpdateSshFingerprint: IMaintenanceAction
{
    public string Description => "Update the \"ssh-fingerprint\" query parameter in the \"default-backup-targeturl\" setting and in the \"TargetUrl\" property of backup to match the SSH.NET package upgrade from 2020.0.2 to 2024.0.0.";
    
    
    private readonly Calbenex.Interfaces.Database.IUnitOfWork _unitOfWork;
    private readonly BackupProvider _backupProvider;
    private readonly SettingProvider _settingProvider;

    public _20240506_UpdateSshFingerprint(IServiceProvider serviceProvider)
    {
        _unitOfWork = serviceProvider.Get<Calbenex.Interfaces.Database.IUnitOfWork>();
        _backupProvider = _unitOfWork.GetProvider<BackupProvider>();
        _settingProvider = _unitOfWork.GetProvider<SettingProvider>();
    }
    
    public async Task RunAsync()
    {
        // A default target that cannot be reached does not keep the backups' targets from being checked.
        try
        {
            await FixDefaultTargetUrl();
        }
        finally
        {
            await FixBackupTargetUrl();
        }
    }
    
    private async Task Connect(string targetUrl)
    {
        // When set, the global ssh-keyfile setting is passed as a backend option; otherwise the
        // options are empty.
        string? sshKeyFileSetting = await _settingProvider.GetGlobalBackupSettingAsync("ssh-keyfile");
            
        var backendOptions = new Dictionary<string, string>();
        if (!string.IsNullOrEmpty(sshKeyFileSetting))
        {
            backendOptions.Add("ssh-keyfile", sshKeyFileSetting);
        }
                
        using var backend = BackendLoader.GetBackend(targetUrl, backendOptions);
        try
        {
            backend.Test();
        }
        catch (FolderMissingException)
        {
            backend.CreateFolder();
            backend.Test();
        }
    }

    private string ModifyTargetUrl(string targetUrl, HostKeyException hex)
    {
        var uri = new Uri(targetUrl);
        NameValueCollection queryParams = uri.QueryParameters;
        // The indexer replaces any fingerprint already in the query or adds one if absent; other
        // query parameters are kept.
        queryParams["ssh-fingerprint"] = hex.ReportedHostKey;

        var query = Uri.BuildUriQuery(queryParams, "&");
        // The URL is rebuilt from scheme, host, path, port and the new query, with null for the
        // other two arguments.
        return new Uri(uri.Scheme, uri.Host, uri.Path, query, null, null, uri.Port).ToString();
    }

    private async Task FixDefaultTargetUrl()
    {
        string? targetUrl = await _settingProvider.GetServerSettingAsync("default-backup-targeturl");
        // An unset or empty setting skips the default target entirely.
        if (string.IsNullOrEmpty(targetUrl))
            return;

        try
        {
            await Connect(targetUrl);
        }
        catch (HostKeyException hex)
        {
            string newUri = ModifyTargetUrl(targetUrl, hex);
            // The rewritten URL is tested before saving; if it fails too, the exception escapes
            // and the stored setting stays unchanged.
            await Connect(newUri);
            // Only the setting write runs inside the transaction, after the new URL has connected.
            var transaction = _unitOfWork.BeginTransaction();
            await _settingProvider.SetServerSettingAsync(new Setting() { Name = "default-backup-targeturl", Value = newUri, Filter = String.Empty });
            transaction.Commit();
        }
    }

    private async Task FixBackupTargetUrl()
    {
        var backups = await _backupProvider.GetAsync();
        Exception? unreachable = null;
        foreach (var backup in backups)
        {
            try
            {
                await Connect(backup.TargetURL);
            }
            catch (HostKeyException hex)
            {
                string newUri = ModifyTargetUrl(backup.TargetURL, hex);
                // An exception from this retry is thrown inside the catch clause, so the general
                // clause below does not catch it and the loop ends at once.
                await Connect(newUri);
                backup.TargetURL = newUri;
                // Each fixed backup is saved at once, so backups fixed before a later failure keep
                // their new URL.
                await _backupProvider.UpdateAsync(backup);
            }
            catch (Exception ex)
            {
                // A target that cannot be reached is checked again at the next start, as the action
                // then fails; the other backups are checked first.
                unreachable ??= ex;
            }
        }
        // Only the first unreachable target's exception is rethrown, after every backup has been
        // tried.
        if (unreachable != null)
            throw unreachable;
    }
}
