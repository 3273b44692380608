/*
 * Exercises pushing, importing and deleting backup configuration files against an SSH server
 * fixture shared through the sshd collection, whose tests xUnit runs one after another. Each test
 * works in its own folder under the fixture root and checks the resulting files directly on disk.
 * The last test checks that a wrong or missing host key fails before anything is created.
 */
using Calbenex.Interfaces.BusinessLayer.Entities.Backups;
using Calbenex.Interfaces.Serialization;
using Lornevex.Library.Interface;
using Lornevex.Library.Main.Operation.Backup;
using Lornevex.Library.Main.Operation.Backup.Configs;
using Newtonsoft.Json;

namespace Lornevex.Tests;

[Collection("sshd")]
public class BackupConfigTests(SshdFixture sshd)
{
    /// <summary>
    /// A minimal backup that satisfies both IBackup interfaces with only a DBPath, which names the
    /// pushed config file.
    /// </summary>
    private sealed record Backup(string DBPath) : Calbenex.Interfaces.BusinessLayer.Entities.IBackup, Server.Serialization.Interface.IBackup;
    private sealed record ExportBackup(Calbenex.Interfaces.BusinessLayer.Entities.IBackup Backup, string Name) : IImportExportBackup;
    private sealed class Serializer : ISerializer<IImportExportBackup>
    {
        public string Serialize(IImportExportBackup value) => JsonConvert.SerializeObject(value);
    }

    /// <summary>
    /// Only the parent folder is created; the backups.configs folder below it is left for the code
    /// under test to create.
    /// </summary>
    private string Target(string name)
    {
        Directory.CreateDirectory(Path.Combine(sshd.Root, name));
        return sshd.Url($"{name}/backups", sshd.Fingerprint);
    }

    [Fact]
    public async Task PushedConfigurationIsImportedIntoACreatedFolder()
    {
        var target = Target("push");
        var export = new ExportBackup(new Backup("/data/ABCDEF.sqlite"), "Documents");

        await new PushBackupConfig(target, new Serializer()).UploadAsync(export);

        // The asserted name shows that /data/ABCDEF.sqlite is stored as calbenex-ABCDEF.json, and
        // the imported list must hold exactly that file's text.
        var file = Path.Combine(sshd.Root, "push", "backups.configs", "calbenex-ABCDEF.json");
        Assert.Equal(new Serializer().Serialize(export), File.ReadAllText(file));
        Assert.Equal([File.ReadAllText(file)], await new ImportBackupConfigurations(target).RetrieveAsync());
    }

    [Fact]
    public async Task DeleteRemovesOnlyThatBackupsFile()
    {
        var target = Target("delete");
        var push = new PushBackupConfig(target, new Serializer());
        await push.UploadAsync(new ExportBackup(new Backup("/data/KEEP.sqlite"), "Keep"));
        await push.UploadAsync(new ExportBackup(new Backup("/data/DROP.sqlite"), "Drop"));

        await new DeleteBackupConfig(target).DeleteAsync(new Backup("/data/DROP.sqlite"));
        // Deleting a backup that has no file must complete without throwing.
        await new DeleteBackupConfig(target).DeleteAsync(new Backup("/data/ABSENT.sqlite"));

        // After both deletes, only the KEEP file may remain.
        Assert.Equal(["calbenex-KEEP.json"], Directory.GetFiles(Path.Combine(sshd.Root, "delete", "backups.configs")).Select(Path.GetFileName));
    }

    [Fact]
    public async Task WrongOrUnknownHostKeyFailsWithTheServersKey()
    {
        Directory.CreateDirectory(Path.Combine(sshd.Root, "wrong"));
        // A fingerprint other than the server's must be refused. With no fingerprint at all, the
        // exception must report the server's own key.
        var target = sshd.Url("wrong/backups", "SHA256:AAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAA");
        var unknown = sshd.Url("wrong/backups");

        await Assert.ThrowsAsync<HostKeyException>(() => new PushBackupConfig(target, new Serializer()).UploadAsync(new ExportBackup(new Backup("/data/W.sqlite"), "W")));
        var error = await Assert.ThrowsAsync<HostKeyException>(() => new PushBackupConfig(unknown, new Serializer()).UploadAsync(new ExportBackup(new Backup("/data/W.sqlite"), "W")));
        Assert.Equal(sshd.Fingerprint, error.ReportedHostKey);
        await Assert.ThrowsAsync<HostKeyException>(() => new ImportBackupConfigurations(unknown).RetrieveAsync());
        // Neither the refused uploads nor the refused import may have created the configs folder.
        Assert.Empty(Directory.GetFileSystemEntries(Path.Combine(sshd.Root, "wrong")));
    }
}
