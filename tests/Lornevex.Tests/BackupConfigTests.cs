using Calbenex.Interfaces.BusinessLayer.Entities.Backups;
using Calbenex.Interfaces.Serialization;
using Lornevex.Library.Backend;
using Lornevex.Library.Interface;
using Lornevex.Library.Main;
using Lornevex.Library.Main.Operation.Backup;
using Lornevex.Library.Main.Operation.Backup.Configs;
using Newtonsoft.Json;

namespace Lornevex.Tests;

[Collection("sshd")]
public class BackupConfigTests(SshdFixture sshd)
{
    private sealed record Backup(string DBPath) : Calbenex.Interfaces.BusinessLayer.Entities.IBackup, Server.Serialization.Interface.IBackup;
    private sealed record ExportBackup(Calbenex.Interfaces.BusinessLayer.Entities.IBackup Backup, string Name) : IImportExportBackup;
    private sealed class Serializer : ISerializer<IImportExportBackup>
    {
        public string Serialize(IImportExportBackup value) => JsonConvert.SerializeObject(value);
    }

    private string Target(string name)
    {
        Directory.CreateDirectory(Path.Combine(sshd.Root, name));
        return sshd.Url($"{name}/backups");
    }

    [Fact]
    public async Task PushedConfigurationIsImportedIntoACreatedFolder()
    {
        var target = Target("push");
        var export = new ExportBackup(new Backup("/data/ABCDEF.sqlite"), "Documents");

        await new PushBackupConfig(target, new Serializer()).UploadAsync(export);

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
        await new DeleteBackupConfig(target).DeleteAsync(new Backup("/data/ABSENT.sqlite"));

        Assert.Equal(["calbenex-KEEP.json"], Directory.GetFiles(Path.Combine(sshd.Root, "delete", "backups.configs")).Select(Path.GetFileName));
    }

    [Fact]
    public async Task WrongFingerprintInTheUrlFails()
    {
        Directory.CreateDirectory(Path.Combine(sshd.Root, "wrong"));
        var target = sshd.Url("wrong/backups", "SHA256:AAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAA");

        // The learned host key is added beside the one that the URL already names.
        await Assert.ThrowsAsync<ArgumentException>(() => new ImportBackupConfigurations(target).RetrieveAsync());
        Assert.False(Directory.Exists(Path.Combine(sshd.Root, "wrong", "backups.configs")));
    }

    [Fact]
    public void BackendReportsHostKeyAndMissingFolder()
    {
        using var unknown = new SSHv2(sshd.Url("nowhere"), new Dictionary<string, string>());
        Assert.Equal(sshd.Fingerprint, Assert.Throws<HostKeyException>(unknown.Test).ReportedHostKey);

        using var missing = new SSHv2(sshd.Url("nowhere"), new Dictionary<string, string> { ["ssh-fingerprint"] = sshd.Fingerprint });
        Assert.Throws<FolderMissingException>(missing.Test);
    }

    [Fact]
    public void UriRoundTripsPortPathAndQuery()
    {
        var uri = new Library.Utility.Uri("ssh://user:p%40ss@example.org:2222//srv/backups?ssh-fingerprint=SHA256%3Aab%2Bc&auth-username=me");
        Assert.Equal(("ssh", "example.org", 2222, "/srv/backups", "user", "p@ss"), (uri.Scheme, uri.Host, uri.Port, uri.Path, uri.Username, uri.Password));
        Assert.Equal("SHA256:ab+c", uri.QueryParameters["ssh-fingerprint"]);
        Assert.Equal("ssh://user:p%40ss@example.org:2222//srv/backups?ssh-fingerprint=SHA256%3Aab%2Bc&auth-username=me", uri.ToString());

        var rebuilt = new Library.Utility.Uri(uri.Scheme, uri.Host, uri.Path, Library.Utility.Uri.BuildUriQuery(uri.QueryParameters, "&"), null, null, uri.Port);
        Assert.Equal("ssh://example.org:2222//srv/backups?ssh-fingerprint=SHA256%3Aab%2Bc&auth-username=me", rebuilt.ToString());
        Assert.Equal(-1, new Library.Utility.Uri("ssh://host/path").Port);
    }

    [Fact]
    public void VolumeHasherIsAFreshSha256()
    {
        using var first = VolumeHashFactory.CreateHasher();
        using var second = VolumeHashFactory.CreateHasher();
        Assert.NotSame(first, second);
        Assert.Equal("BA7816BF8F01CFEA414140DE5DAE2223B00361A396177A9CB410FF61F20015AD", Convert.ToHexString(first.ComputeHash("abc"u8.ToArray())));
    }
}
