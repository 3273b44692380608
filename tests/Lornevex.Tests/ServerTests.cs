/*
 * Exercises server parts: the maintenance executor's ordering and bookkeeping, the SSH fingerprint
 * action against the sshd fixture, the notifiers that wake the status event, the service
 * container's lifetimes, and a fully started server sending a test mail. Each test instance owns a
 * temporary data folder, removed in Dispose. Ran is static and shared by the nested test actions,
 * so tests that read it clear it first.
 */
using System.Diagnostics;
using System.Text;
using Calbenex.BusinessLayer.Entities.Backups;
using Calbenex.DAL;
using Calbenex.DAL.Entities;
using Calbenex.DAL.Providers;
using Calbenex.Interfaces;
using Calbenex.Interfaces.Database;
using Lornevex.Server;
using Lornevex.Server.Context;
using Lornevex.Server.Notifiers;
using Lornevex.Server.Startup.MaintenanceActions;

namespace Lornevex.Tests;

/// <summary>
/// The server's parts share the program's static state, so these tests run one after another.
/// </summary>
[Collection("sshd")]
public sealed class ServerTests(SshdFixture sshd) : IDisposable
{
    private readonly string _dataFolder = Directory.CreateTempSubdirectory("lornevex-server-").FullName;

    public void Dispose() => Directory.Delete(_dataFolder, true);

    /// <summary>
    /// Each call opens a fresh SQLite file with a random name, so databases within one test never
    /// share rows.
    /// </summary>
    private UnitOfWork Database(Calbenex.Interfaces.Events.ChangeEventNotifier notifier = null)
        => new(Path.Combine(_dataFolder, $"{Guid.NewGuid()}.sqlite"), new DatabaseInfo(), notifier);

    /// <summary>
    /// Names of the test actions in the order their RunAsync was entered.
    /// </summary>
    private static readonly List<string> Ran = [];

    /// <summary>
    /// The numeric name prefixes fix the executor's order: _0_Failing sorts before _1_First
    /// wherever it sits in the list. StatusWhileRunning captures the record's status as seen from
    /// inside RunAsync.
    /// </summary>
    private sealed class _1_First(MaintenanceActionProvider provider) : IMaintenanceAction
    {
        public string Description => "first";
        public string StatusWhileRunning;
        public async Task RunAsync()
        {
            Ran.Add(GetType().Name);
            StatusWhileRunning = (await provider.GetAsync()).Single(a => a.Name == GetType().Name).Status;
        }
    }

    private sealed class _2_Second : IMaintenanceAction
    {
        public string Description => "second";
        public Task RunAsync() { Ran.Add(GetType().Name); return Task.CompletedTask; }
    }

    private sealed class _0_Failing : IMaintenanceAction
    {
        public string Description => "failing";
        public Task RunAsync() => throw new InvalidOperationException("broken");
    }

    [Fact]
    public async Task ExecutorRunsPendingActionsInNameOrderAndRecordsThem()
    {
        using var db = Database();
        var provider = db.GetProvider<MaintenanceActionProvider>();
        var settings = new ApplicationSettings(_dataFolder, _dataFolder, new Version(2, 1), new DatabaseInfo());
        var first = new _1_First(provider);
        Ran.Clear();

        // The actions are passed in reverse, and Ran shows name order. "Created" shows the record
        // exists before the action runs.
        await new MaintenanceActionExecutor(settings, [new _2_Second(), first], provider).ExecuteAsync();
        Assert.Equal(["_1_First", "_2_Second"], Ran);
        Assert.Equal("Created", first.StatusWhileRunning);

        // Here _0_Failing sorts first and throws, and its exception reaches the caller. Ran is
        // unchanged, so neither earlier action ran again in this call.
        var failure = await Assert.ThrowsAsync<InvalidOperationException>(
            () => new MaintenanceActionExecutor(settings, [new _2_Second(), new _0_Failing(), first], provider).ExecuteAsync());
        Assert.Equal("broken", failure.Message);
        Assert.Equal(["_1_First", "_2_Second"], Ran);

        var records = (await provider.GetAsync()).ToList();
        // The failure is stored with status "Failed" and the exception message. Records keep their
        // insertion order, not name order.
        Assert.Equal([("_1_First", "Complete", null), ("_2_Second", "Complete", null), ("_0_Failing", "Failed", "broken")],
            records.Select(r => (r.Name, r.Status, r.ErrorMessage)));
        // AppliedByVersion comes from the settings' version 2.1.
        Assert.All(records, r => Assert.Equal("2.1", r.AppliedByVersion));
    }

    [Fact]
    public async Task FingerprintActionReplacesOnlyWrongFingerprints()
    {
        using var db = Database();
        var settings = db.GetProvider<SettingProvider>();
        var backups = db.GetProvider<BackupProvider>();
        // The fingerprint is escaped because it travels in the query string.
        string Url(string folder, string fingerprint)
            => $"ssh://127.0.0.1:{sshd.Port}/{sshd.Root}/fingerprint/{folder}?auth-username={sshd.User}&ssh-fingerprint={Uri.EscapeDataString(fingerprint)}";
        // A well-formed fingerprint that the fixture's host key does not match.
        const string wrong = "SHA256:ohD8VZEXGWo6Ez8GSEJQ9WpafgLFsOfLOtGGQCQo6Og";
        Directory.CreateDirectory(Path.Combine(sshd.Root, "fingerprint"));

        // Gives the action the key it needs to log in to the fixture.
        await settings.SetServerSettingAsync(new Setting { Name = "--ssh-keyfile", Value = sshd.KeyFile });
        await settings.SetServerSettingAsync(new Setting { Name = "default-backup-targeturl", Value = Url("default", wrong) });
        // The freshly found free port has no listener, so this target cannot be reached.
        var offline = $"ssh://127.0.0.1:{SshdFixture.FreePort()}/offline?auth-username={sshd.User}&ssh-fingerprint={Uri.EscapeDataString(wrong)}";
        var stale = new Backup { TargetURL = Url("stale", wrong), DBPath = "/data/stale.sqlite" };
        var current = new Backup { TargetURL = Url("current", sshd.Fingerprint), DBPath = "/data/current.sqlite" };
        await backups.CreateAsync(new Backup { TargetURL = offline, DBPath = "/data/offline.sqlite" });
        await backups.CreateAsync(stale);
        await backups.CreateAsync(current);

        var services = new ServiceCollection();
        // The action resolves IUnitOfWork from the container, so it works on this same database.
        services.Register<IUnitOfWork, UnitOfWork>(db);
        // An unreachable target fails the action, after the others are checked.
        await Assert.ThrowsAnyAsync<Exception>(() => new _20240506_UpdateSshFingerprint(services.Build()).RunAsync());

        // The default target URL is rewritten with the fixture's real fingerprint.
        var right = Uri.EscapeDataString(sshd.Fingerprint);
        Assert.Equal($"ssh://127.0.0.1:{sshd.Port}/{sshd.Root}/fingerprint/default?auth-username={sshd.User}&ssh-fingerprint={right}",
            await settings.GetServerSettingAsync("default-backup-targeturl"));
        var stored = (await backups.GetAsync()).ToList();
        // The unreachable backup keeps its URL, while the stale one gets the right fingerprint.
        Assert.Equal(offline, stored[0].TargetURL);
        Assert.EndsWith($"/fingerprint/stale?auth-username={sshd.User}&ssh-fingerprint={right}", stored[1].TargetURL);
        // An already correct URL is left unchanged.
        Assert.Equal(current.TargetURL, stored[2].TargetURL);
        // A missing target folder is created on the way.
        Assert.True(Directory.Exists(Path.Combine(sshd.Root, "fingerprint", "current")));

        // An unreachable default target does not keep the backups from being checked.
        await settings.SetServerSettingAsync(new Setting { Name = "default-backup-targeturl", Value = offline });
        await backups.CreateAsync(new Backup { TargetURL = Url("later", wrong), DBPath = "/data/later.sqlite" });
        await Assert.ThrowsAnyAsync<Exception>(() => new _20240506_UpdateSshFingerprint(services.Build()).RunAsync());
        // With the default target unreachable, the newly added backup is still corrected.
        Assert.EndsWith($"/fingerprint/later?auth-username={sshd.User}&ssh-fingerprint={right}", (await backups.GetAsync()).Last().TargetURL);
    }

    [Fact]
    public async Task DataWritesAndNotificationsRaiseTheStatusEvent()
    {
        var dataNotifier = new LastDataUpdateNotifier();
        dataNotifier.Subscribe();
        using var db = Database(dataNotifier);

        // LastDataUpdateID is static program state, so the test compares deltas rather than
        // absolute values.
        var before = Program.LastDataUpdateID;
        // The wait task is taken before the writes, so its completion shows that a write woke it.
        var woken = Program.StatusEventNotifyer.WaitForNewEventAsync();
        await db.GetProvider<SettingProvider>().SetServerSettingAsync(new Setting { Name = "a", Value = "1" });
        await db.GetProvider<BackupProvider>().CreateAsync(new Backup { TargetURL = "ssh://h/p", DBPath = "/d.sqlite" });
        // Two writes, a setting and a backup, each raise the counter by one.
        Assert.Equal(before + 2, Program.LastDataUpdateID);
        Assert.True(woken.IsCompleted);

        var notifications = new NotificationEventNotifier();
        notifications.Subscribe();
        var notifiedBefore = Program.LastNotificationUpdateID;
        woken = Program.StatusEventNotifyer.WaitForNewEventAsync();
        notifications.Notify();
        Assert.Equal(notifiedBefore + 1, Program.LastNotificationUpdateID);
        Assert.True(woken.IsCompleted);
    }

    /// <summary>
    /// Records whether Dispose was called, so scope disposal can be checked.
    /// </summary>
    private sealed class Tracked : IDisposable, IComparable
    {
        public bool Disposed;
        public void Dispose() => Disposed = true;
        public int CompareTo(object obj) => 0;
    }

    [Fact]
    public void ContainerGivesOneInstancePerProviderAndScope()
    {
        var services = new ServiceCollection();
        // Registering under an interface also makes the concrete type resolvable to the same
        // instance.
        services.Register<IDisposable, Tracked>(() => new Tracked());
        // One factory registered under two interfaces yields one shared instance for both.
        services.Register<IComparable, ICloneable, Version>(_ => new Version(1, 0));
        var provider = services.Build();

        var tracked = provider.Get<Tracked>();
        Assert.Same(tracked, provider.Get<IDisposable>());
        Assert.Same(provider.Get<IComparable>(), provider.Get<ICloneable>());
        // TryGet returns null for an unregistered type, while Get throws
        // ServiceNotRegisteredException.
        Assert.Null(provider.TryGet<string>());
        Assert.Throws<ServiceNotRegisteredException<string>>(() => provider.Get<string>());

        // A scope builds its own instance and disposes it with the scope. The root instance stays
        // alive.
        var scope = provider.CreateScope();
        var scoped = scope.ServiceProvider.Get<IDisposable>();
        Assert.NotSame(tracked, scoped);
        scope.Dispose();
        Assert.True(((Tracked)scoped).Disposed);
        Assert.False(tracked.Disposed);
    }

    [Fact]
    public async Task StartedServerSendsTheTestMailAfterAFailedMaintenanceAction()
    {
        // Seeds the default-named database with an smb backup before startup, so the startup
        // maintenance action fails on it.
        using (var before = new UnitOfWork(Path.Combine(_dataFolder, new DatabaseInfo().Name), new DatabaseInfo()))
        {
            await before.GetProvider<BackupProvider>().CreateAsync(new Backup { TargetURL = "smb://nas/share", DBPath = "/d.sqlite" });
        }
        var port = SshdFixture.FreePort();
        var app = await Program.StartAsync([$"--server-datafolder={_dataFolder}", $"--webservice-port={port}"]);
        try
        {
            var maintenance = await Program.ApplicationContext.ServiceProvider.Get<IUnitOfWork>().GetProvider<MaintenanceActionProvider>().GetAsync();
            // The server starts anyway, and exactly one maintenance record holds the failure.
            Assert.Equal(("Failed", "No backend serves the scheme \"smb\""), maintenance.Select(m => (m.Status, m.ErrorMessage)).Single());

            using var http = new HttpClient { BaseAddress = new System.Uri($"http://127.0.0.1:{port}") };
            var request = new StringContent("""{"Recipients":["ann@example.org","bob@example.org"]}""", Encoding.UTF8, "application/json");
            // Before any mail settings exist, the test mail request fails with status 500.
            Assert.Equal(System.Net.HttpStatusCode.InternalServerError, (await http.PostAsync("/api/v1/test/sendMail", request)).StatusCode);

            var smtpPort = SshdFixture.FreePort();
            // Python's smtpd DebuggingServer prints each received message to stdout, and -u keeps
            // the output unbuffered so lines arrive promptly.
            using var smtp = Process.Start(new ProcessStartInfo("/usr/bin/python3", ["-u", "-m", "smtpd", "-n", "-c", "DebuggingServer", $"127.0.0.1:{smtpPort}"])
            { RedirectStandardOutput = true, RedirectStandardError = true });
            var received = new StringBuilder();
            var ended = new TaskCompletionSource();
            smtp.OutputDataReceived += (_, e) =>
            {
                // Output events arrive on another thread, hence the lock. The end marker completes
                // the wait below.
                lock (received) received.AppendLine(e.Data);
                if (e.Data?.Contains("END MESSAGE") == true) ended.TrySetResult();
            };
            smtp.BeginOutputReadLine();
            smtp.BeginErrorReadLine();
            // Gives the SMTP process time to start listening.
            await Task.Delay(1000);

            var settings = Program.ApplicationContext.ServiceProvider.Get<IUnitOfWork>().GetProvider<SettingProvider>();
            await settings.SetServerSettingAsync(new Setting { Name = "--send-mail-url", Value = $"smtp://127.0.0.1:{smtpPort}" });
            await settings.SetServerSettingAsync(new Setting { Name = "--send-mail-username", Value = "" });
            await settings.SetServerSettingAsync(new Setting { Name = "--send-mail-password", Value = "" });

            var response = await http.PostAsync("/api/v1/test/sendMail", request);
            Assert.Equal("""{"Status":"OK"}""", await response.Content.ReadAsStringAsync());
            // Waits up to 20 seconds for the whole message before killing the process.
            await ended.Task.WaitAsync(TimeSpan.FromSeconds(20));
            smtp.Kill();

            var mail = received.ToString();
            Assert.Contains("To: ann@example.org, bob@example.org", mail);
            Assert.Contains("Subject: Test email", mail);
            Assert.Contains("<h1>Lornevex test email</h1>", mail);
        }
        finally
        {
            // Stopping in finally shuts the server down even when an assertion fails.
            await app.StopAsync();
            await app.DisposeAsync();
        }
    }
}
