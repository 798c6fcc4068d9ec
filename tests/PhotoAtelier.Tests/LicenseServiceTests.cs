using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using PhotoAtelier.LicenseServer;
using PhotoAtelier.Licensing;
using Xunit;

namespace PhotoAtelier.Tests;

public sealed class LicenseServiceTests : IDisposable
{
    private readonly string folder = Directory.CreateTempSubdirectory("framekit-tests-").FullName;

    private string LicensePath => Path.Combine(folder, "license.dat");

    public void Dispose() => Directory.Delete(folder, true);

    private static string FreeLoopbackUrl()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return $"http://127.0.0.1:{port}";
    }

    [Theory]
    [InlineData("activate")]
    public async Task StandInRefusesActivationAndTrial(string action)
    {
        string url = FreeLoopbackUrl();
        using IDisposable server = StandInServer.Start(url);
        using var service = new LicenseService(LicensePath, url);

        await (action == "activate" ? service.ActivateAsync("FK-0000-0000") : service.StartTrialAsync());

        Assert.False(service.Status.CanUse);
        Assert.Contains("HTTP 403", service.Status.Detail);
        Assert.Contains(StandInServer.Reason, service.Status.Detail);
        Assert.False(File.Exists(LicensePath));
    }

    [Fact]
    public async Task NoServerGivesConnectionMessage()
    {
        using var service = new LicenseService(LicensePath, FreeLoopbackUrl());

        await service.ActivateAsync("FK-0000-0000");

        Assert.False(service.Status.CanUse);
        Assert.Contains("Нет связи с сервером лицензий", service.Status.Detail);
    }

    [Fact]
    public async Task SavedLicenceWithForeignSignatureIsNotUsable()
    {
        byte[] payload = Encoding.UTF8.GetBytes("{\"version\":1,\"product\":\"framekit\",\"kind\":\"paid\",\"action\":\"activate\"}");
        var forged = new SignedLicense(Convert.ToBase64String(payload), Convert.ToBase64String(new byte[256]));
        File.WriteAllText(LicensePath, JsonSerializer.Serialize(forged, LicenseVerifier.Json));
        using var service = new LicenseService(LicensePath, FreeLoopbackUrl());

        await service.InitializeAsync();

        Assert.False(service.Status.CanUse);
        Assert.Contains("Не удалось проверить подпись", service.Status.Detail);
    }
}
