using Calbenex.Interfaces.BusinessLayer.Entities;
using Calbenex.Interfaces.BusinessLayer.Entities.Backups;
using Calbenex.Interfaces.Serialization;
using Lornevex.Library.Certificates;
using Lornevex.Library.Main.Operation.Backup;
using Lornevex.Library.Main.Operation.Backup.Configs;
using Newtonsoft.Json;

// Examples of the libraries:
//   certificates TRUST_FOLDER [HOSTNAMES]   ensures the server's certificates, trusting the CA in a Linux trust folder
//   backup-config SFTP_URL [NAME]           pushes a backup configuration to an SFTP target and lists those stored there
//   setting DATA_FOLDER NAME VALUE          stores a setting in the server's database
switch (args.FirstOrDefault())
{
    case "certificates" when args.Length >= 2:
        var result = CertificateConfigurationHelper.EnsureCertificates(false, null, null, args.ElementAtOrDefault(2), linuxCertDirectory: args[1]);
        Console.WriteLine($"Generated: {result.Success}, CA trust: {result.TrustInstallationStatus}");
        var collection = System.Security.Cryptography.X509Certificates.X509CertificateLoader.LoadPkcs12Collection(
            Convert.FromBase64String(result.ServerCertificate!.ServerCertificate), result.ServerCertificate.Password);
        var status = CertificateConfigurationHelper.GetCertificateStatus(result.CACertificate!.CACertificate, collection, true, linuxCertDirectory: args[1]);
        Console.WriteLine($"Server certificate expires in {status.ServerDaysUntilExpiry:F0} days; DNS names: {string.Join(", ", status.DnsNames)}; " +
            $"IP addresses: {string.Join(", ", status.IpAddresses)}; CA trusted: {status.IsCATrusted}");
        return 0;

    case "backup-config" when args.Length >= 2:
        var backup = new ExampleExport(new ExampleBackup($"/data/{args.ElementAtOrDefault(2) ?? "example"}.sqlite"), args.ElementAtOrDefault(2) ?? "example");
        await new PushBackupConfig(args[1], new JsonConfigSerializer()).UploadAsync(backup);
        foreach (var config in await new ImportBackupConfigurations(args[1]).RetrieveAsync())
            Console.WriteLine(config);
        return 0;

    case "setting" when args.Length == 4:
        var databaseInfo = new Lornevex.Server.Context.DatabaseInfo();
        using (var database = new Calbenex.DAL.UnitOfWork(Path.Combine(args[1], databaseInfo.Name), databaseInfo))
            await database.GetProvider<Calbenex.DAL.Providers.SettingProvider>().SetServerSettingAsync(
                new Calbenex.BusinessLayer.Entities.Backups.Setting { Name = args[2], Value = args[3] });
        return 0;

    default:
        Console.Error.WriteLine("usage: certificates TRUST_FOLDER [HOSTNAMES] | backup-config SFTP_URL [NAME] | setting DATA_FOLDER NAME VALUE");
        return 2;
}

/// <summary>A backup as the server hands it to the library.</summary>
internal sealed record ExampleBackup(string DBPath) : IBackup;

/// <summary>A backup's exported configuration.</summary>
internal sealed record ExampleExport(IBackup Backup, string Name) : IImportExportBackup;

internal sealed class JsonConfigSerializer : ISerializer<IImportExportBackup>
{
    public string Serialize(IImportExportBackup value) => JsonConvert.SerializeObject(value);
}
