/*
 * Connects an account on Yandex Disk through OAuth and sends each saved file to it. Settings live
 * in cloud.json and the access token in a separate file, both written for the user only.
 * ConnectCloud stores both, and DisconnectCloud drops the token and the account. UploadSavedAsync
 * runs after every saved file and puts a failed send into an outbox kept per account. SendQueue
 * retries that outbox, and UpdateCloudControls reflects the settings, the token's validity and the
 * queue length in the panel.
 */
using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;
using Dordabex.Core;
using Dordabex.Engine;

namespace Dordabex.Desktop;

public sealed partial class MainWindow : Window
{
    /// <summary>One client for the cloud; it takes the system's proxy settings, and each call carries its token.</summary>
    private static readonly HttpClient cloudHttp = new();
    private CloudOutbox? cloudOutbox;
    /// <summary>
    /// Created on first use, under home/outbox.
    /// </summary>
    private CloudOutbox Outbox => cloudOutbox ??= new CloudOutbox(Path.Combine(home, "outbox"));
    private string CloudPath => Path.Combine(home, "cloud.json");
    private string CloudTokenPath => Path.Combine(home, "cloud-token.txt");
    private readonly TextBox cloudClientId = new() { PlaceholderText = "32 символа из настроек приложения Яндекса", MaxLength = 32 };
    private readonly CheckBox cloudEnabled = new() { Content = "Сохранять на Диск" };
    private readonly TextBlock cloudAccount = new() { TextWrapping = TextWrapping.Wrap }, cloudQueue = new();
    /// <summary>
    /// Assigned in BuildCloudControls, which must run before UpdateCloudControls touches them.
    /// </summary>
    private Button cloudDisconnect = null!, cloudSend = null!;
    /// <summary>
    /// Set while UpdateCloudControls sets the checkbox, so that change is not saved back as a user
    /// choice.
    /// </summary>
    private bool loadingCloud;

    private Control BuildCloudControls()
    {
        var panel = new StackPanel { Spacing = 10 };
        panel.Children.Add(Caption("Каждый сохранённый файл отправляется в папку «Сканцеляр» на Яндекс Диске. Файл, который не удалось отправить, ждёт в очереди; локальная копия остаётся."));
        AddField(panel, "Client ID", cloudClientId);
        panel.Children.Add(ActionButton("Подключить", ConnectCloud));
        panel.Children.Add(cloudDisconnect = ActionButton("Отключить", DisconnectCloud));
        // A user toggle re-reads the stored settings and saves them with only Enabled changed.
        cloudEnabled.IsCheckedChanged += (_, _) => Guard(() =>
        {
            if (!loadingCloud) SaveCloud(LoadCloud() with { Enabled = cloudEnabled.IsChecked == true });
        });
        panel.Children.Add(cloudEnabled);
        panel.Children.Add(cloudAccount);
        panel.Children.Add(cloudQueue);
        panel.Children.Add(cloudSend = ActionButton("Отправить очередь", SendQueue));
        return panel;
    }

    private void UpdateCloudControls()
    {
        var cloud = LoadCloud();
        // Connected means an account is recorded, its token has not expired and the token file
        // holds text.
        var connected = CloudToken(cloud) is not null;
        // Only an empty box is filled, so text the user has typed is not overwritten.
        if (string.IsNullOrEmpty(cloudClientId.Text)) cloudClientId.Text = cloud.ClientId;
        loadingCloud = true;
        cloudEnabled.IsChecked = cloud.Enabled;
        loadingCloud = false;
        cloudEnabled.IsEnabled = connected;
        // Disconnecting stays possible while an account is recorded, even after its token has
        // expired.
        cloudDisconnect.IsEnabled = cloud.AccountId.Length > 0;
        // Three states: a live token shows the account and expiry date; an account without a live
        // token asks to reconnect; no account says the Disk is not connected.
        cloudAccount.Text = connected ? $"Аккаунт {cloud.AccountId}" + (cloud.ExpiresAt is { } until ? $" · доступ до {until.ToLocalTime():dd.MM.yyyy}" : "")
            : cloud.AccountId.Length > 0 ? "Доступ к Диску истёк. Подключите Диск заново."
            : "Диск не подключён." + (IsPro ? "" : " Доступно в Pro.");
        try
        {
            // Without an account there is no queue to count, so the count is 0.
            var pending = cloud.AccountId.Length > 0 ? Outbox.GetPending(cloud.AccountId).Count : 0;
            cloudQueue.Text = $"В очереди: {pending}";
            cloudSend.IsEnabled = connected && pending > 0;
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or ArgumentException or UnauthorizedAccessException)
        {
            // A queue that cannot be read shows its error in place of the count and blocks
            // sending.
            cloudQueue.Text = ex.Message;
            cloudSend.IsEnabled = false;
        }
    }

    private CloudSettings LoadCloud()
    {
        // A missing file, a JSON null or malformed JSON all give default settings; other read
        // errors propagate.
        try { return File.Exists(CloudPath) ? JsonSerializer.Deserialize<CloudSettings>(File.ReadAllText(CloudPath)) ?? new() : new(); }
        catch (JsonException) { return new(); }
    }

    private void SaveCloud(CloudSettings cloud) => StoreFile.Write(CloudPath, JsonSerializer.Serialize(cloud), userOnly: true);

    /// <summary>The access token of the connected account, while it lasts.</summary>
    private string? CloudToken(CloudSettings cloud) =>
        cloud.AccountId.Length > 0 && (cloud.ExpiresAt is null || cloud.ExpiresAt > DateTimeOffset.UtcNow) && File.Exists(CloudTokenPath)
            ? File.ReadAllText(CloudTokenPath).Trim() is { Length: > 0 } token ? token : null
            : null;

    private async Task ConnectCloud()
    {
        if (!await RequirePro(PremiumFeature.YandexDisk)) return;
        // The client ID is trimmed; the attempt also carries the callback address the sign-in
        // returns to.
        var attempt = YandexOAuth.CreateAttempt((cloudClientId.Text ?? "").Trim(), CallbackUri);
        YandexToken? signedIn = null;
        var account = "";
        if (!await Run("Войдите в Яндекс в открывшемся браузере…", async token =>
            {
                // Sign-in opens the system browser and waits for the OAuth callback; the account
                // ID is then fetched with the new token.
                signedIn = await YandexOAuth.SignInAsync(cloudHttp, attempt, uri => OpenWithSystem(uri.AbsoluteUri), token);
                account = await YandexOAuth.GetAccountIdAsync(cloudHttp, signedIn.AccessToken, token);
            }, DiagnosticOperation.Cloud) || signedIn is null)
            return;
        // The token is written before the settings that point to it, and the new settings turn
        // saving to the Disk on.
        StoreFile.Write(CloudTokenPath, signedIn.AccessToken, userOnly: true);
        SaveCloud(new CloudSettings(attempt.ClientId, account, signedIn.ExpiresAt, Enabled: true));
        UpdateCloudControls();
        status.Text = "Яндекс Диск подключён. Сохранённые файлы будут отправляться в папку «Сканцеляр».";
    }

    private void DisconnectCloud()
    {
        // Only the token file and the account are dropped; the client ID and the outbox are kept.
        File.Delete(CloudTokenPath);
        SaveCloud(LoadCloud() with { AccountId = "", ExpiresAt = null, Enabled = false });
        UpdateCloudControls();
        status.Text = "Яндекс Диск отключён. Очередь отправки сохранена.";
    }

    /// <summary>
    /// Sends a file the program has just saved, when saving to the Disk is on. A file that cannot be
    /// sent goes into the outbox with the reason; the local file is never touched.
    /// </summary>
    private async Task UploadSavedAsync(string path)
    {
        var cloud = LoadCloud();
        // With saving off, no Pro licence, or no live token, the file is neither sent nor queued.
        if (!cloud.Enabled || !IsPro || CloudToken(cloud) is not { } token) return;
        var name = Path.GetFileName(path);
        // Status changes are posted to the UI thread because this method can continue off it.
        void Say(string text) => Dispatcher.UIThread.Post(() => status.Text = text);
        try
        {
            // The upload ignores the capture's cancellation. Progress arrives in bytes and is
            // shown in whole kilobytes, so 1,536,000 bytes shows as 1500 KB.
            await new YandexDiskClient(cloudHttp).UploadAsync(token, path, name, CancellationToken.None,
                new Progress<long>(sent => Say($"Отправляем {name} на Диск: {sent / 1024} КБ.")));
            Say($"{name} сохранён на Яндекс Диске.");
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException or HttpRequestException or TaskCanceledException)
        {
            try
            {
                // The file is queued under the current account, so SendQueue for that account
                // finds it.
                Outbox.Enqueue(path, cloud.AccountId);
                Say($"{name} не отправлен на Диск: {ex.Message} Файл ждёт в очереди.");
            }
            catch (Exception queueError) when (queueError is IOException or ArgumentException or InvalidDataException or UnauthorizedAccessException)
            {
                // When queuing also fails, both reasons are shown and the file exists only
                // locally.
                Say($"{name} не отправлен на Диск: {ex.Message} В очередь он тоже не попал: {queueError.Message}");
            }
            // The journal records the upload error, not the queuing error.
            journal.Record(DiagnosticOperation.Cloud, DiagnosticOutcome.Warning, error: ex);
        }
        // Refreshes the queue count and the send button, on the UI thread.
        await Dispatcher.UIThread.InvokeAsync(UpdateCloudControls);
    }

    /// <summary>Sends the waiting files oldest first; each leaves the queue once the Disk has it.</summary>
    private async Task SendQueue()
    {
        var cloud = LoadCloud();
        if (CloudToken(cloud) is not { } token) throw new InvalidOperationException("Подключите Яндекс Диск.");
        int sent = 0, left = 0;
        var reason = "";
        if (!await Run("Отправляем очередь на Диск…", async ct =>
            {
                // Items are taken in the order GetPending returns them, for the connected account
                // only.
                foreach (var item in Outbox.GetPending(cloud.AccountId))
                {
                    try
                    {
                        // Uses Run's token, so stopping the operation stops the current upload.
                        await new YandexDiskClient(cloudHttp).UploadAsync(token, item.Path, item.Name, ct);
                        // An item leaves the queue only after its upload has finished without an
                        // exception.
                        Outbox.Complete(item.Id);
                        sent++;
                    }
                    catch (Exception ex) when (ex is IOException or InvalidDataException)
                    {
                        left++;
                        // Only the last failure's message is kept for the status line.
                        reason = ex.Message;
                    }
                }
            }, DiagnosticOperation.Cloud))
            return;
        UpdateCloudControls();
        // The counts cover only items tried before the loop ended.
        status.Text = $"Отправлено из очереди: {sent}." + (left > 0 ? $" Осталось: {left}. {reason}" : "");
    }
}
