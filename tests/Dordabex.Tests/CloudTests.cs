using System.Diagnostics;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using Dordabex.Engine;

namespace Dordabex.Tests;

/// <summary>The cloud client against the stand-in cloud service (stubs/YandexStandIn), reached as a proxy.</summary>
public sealed class CloudTests : IDisposable
{
    private readonly string root = Pages.Temporary();
    private Process? standIn;
    private int port;
    private X509Certificate2? ca;
    private HttpClient? http;

    private string Data => Path.Combine(root, "standin");

    public void Dispose()
    {
        Stop();
        http?.Dispose();
        Directory.Delete(root, true);
    }

    private void Start()
    {
        standIn = Process.Start(new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "YandexStandIn"), [Data, port.ToString()]) { RedirectStandardOutput = true })!;
        using var started = JsonDocument.Parse(standIn.StandardOutput.ReadLine()!);
        port = started.RootElement.GetProperty("port").GetInt32();
        ca ??= X509CertificateLoader.LoadCertificateFromFile(started.RootElement.GetProperty("ca").GetString()!);
        // The program's client as the system would set it up: the proxy, and the test CA trusted.
        http ??= new HttpClient(new SocketsHttpHandler
        {
            Proxy = new WebProxy($"http://127.0.0.1:{port}"),
            UseProxy = true,
            AllowAutoRedirect = false,
            SslOptions = new SslClientAuthenticationOptions
            {
                RemoteCertificateValidationCallback = (_, certificate, _, errors) =>
                {
                    using var chain = new X509Chain();
                    chain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
                    chain.ChainPolicy.CustomTrustStore.Add(ca);
                    chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
                    return (errors & ~SslPolicyErrors.RemoteCertificateChainErrors) == SslPolicyErrors.None
                        && certificate is not null && chain.Build(new X509Certificate2(certificate));
                }
            }
        });
    }

    private void Stop()
    {
        if (standIn is null) return;
        standIn.Kill();
        standIn.WaitForExit();
        standIn.Dispose();
        standIn = null;
    }

    private static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var free = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return free;
    }

    /// <summary>Signs in as the user would: the "browser" opens the address and follows the redirect to the callback.</summary>
    private async Task<YandexToken> SignInAsync()
    {
        var attempt = YandexOAuth.CreateAttempt("0123456789abcdef0123456789abcdef", new Uri($"http://127.0.0.1:{FreePort()}/oauth/callback"));
        return await YandexOAuth.SignInAsync(http!, attempt, address => _ = Task.Run(async () =>
        {
            using var page = await http!.GetAsync(address);
            using var local = new HttpClient();
            await local.GetAsync(page.Headers.Location);
        }));
    }

    [Fact]
    public async Task SignInGivesATokenAndTheAccount()
    {
        Start();
        var token = await SignInAsync();
        Assert.StartsWith("y0_", token.AccessToken);
        Assert.True(token.ExpiresAt > DateTimeOffset.UtcNow.AddDays(300));
        Assert.Equal("1000000001", await YandexOAuth.GetAccountIdAsync(http!, token.AccessToken));
        await Assert.ThrowsAsync<IOException>(() => YandexOAuth.GetAccountIdAsync(http!, "y0_madeup"));
    }

    [Fact]
    public async Task UploadsLandByteForByteAndAnotherFileUnderTheSameNameIsRefused()
    {
        Start();
        var token = (await SignInAsync()).AccessToken;
        var disk = new YandexDiskClient(http!);
        var file = Path.Combine(root, "Скан_001.pdf");
        File.WriteAllBytes(file, [.. Enumerable.Range(0, 200_000).Select(i => (byte)(i * 7))]);
        await disk.UploadAsync(token, file, "Скан_001.pdf");
        Assert.Equal(File.ReadAllBytes(file), File.ReadAllBytes(Path.Combine(Data, "disk", "Сканцеляр", "Скан_001.pdf")));

        await disk.UploadAsync(token, file, "Скан_001.pdf");
        var other = Path.Combine(root, "other.pdf");
        File.WriteAllBytes(other, [1, 2, 3]);
        var conflict = await Assert.ThrowsAsync<IOException>(() => disk.UploadAsync(token, other, "Скан_001.pdf"));
        Assert.Equal("На Диске уже есть другой файл с таким именем. Выберите новое имя.", conflict.Message);
    }

    [Fact]
    public async Task AFileThatCannotBeSentWaitsInTheOutboxUntilTheServiceRunsAgain()
    {
        Start();
        var token = (await SignInAsync()).AccessToken;
        Stop();
        var file = Path.Combine(root, "Скан_002.png");
        File.WriteAllBytes(file, [9, 8, 7, 6]);
        var outbox = new CloudOutbox(Path.Combine(root, "outbox"));
        var failure = await Assert.ThrowsAsync<IOException>(() => new YandexDiskClient(http!).UploadAsync(token, file, "Скан_002.png"));
        Assert.Contains("Нет соединения", failure.Message);
        outbox.Enqueue(file, "1000000001");
        Assert.Empty(outbox.GetPending("1000000002"));

        Start();
        foreach (var item in outbox.GetPending("1000000001"))
        {
            await new YandexDiskClient(http!).UploadAsync(token, item.Path, item.Name);
            outbox.Complete(item.Id);
        }
        Assert.Empty(outbox.GetPending("1000000001"));
        Assert.Equal(File.ReadAllBytes(file), File.ReadAllBytes(Path.Combine(Data, "disk", "Сканцеляр", "Скан_002.png")));
    }
}
