using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.LogicalTree;
using Dordabex.Core;
using Dordabex.Desktop;

namespace Dordabex.Tests;

public sealed class TestApp
{
    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());

    /// <summary>One Avalonia session for the whole test run.</summary>
    public static readonly HeadlessUnitTestSession Session = HeadlessUnitTestSession.StartNew(typeof(TestApp));
}

/// <summary>
/// The program's window, started as App starts it, with its data folder in a temporary folder
/// (XDG_DATA_HOME), so these tests share the process environment with the scanner tests.
/// </summary>
[Collection("Scanner worker")]
public sealed class DesktopTests : IDisposable
{
    private readonly string root = Pages.Temporary();
    private string Home => Path.Combine(root, "data", "Dordabex");

    public DesktopTests() => Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(root, "data"));

    public void Dispose() => Directory.Delete(root, true);

    private static Task<T> OnWindow<T>(Func<MainWindow, Task<T>> work, string? open = null) => TestApp.Session.Dispatch(async () =>
    {
        var window = new MainWindow(open);
        window.Show();
        try { return await work(window); }
        finally { window.Close(); }
    }, CancellationToken.None);

    private static T Find<T>(Window window, Func<T, bool> match) where T : Control =>
        window.GetLogicalDescendants().OfType<T>().First(match);

    private static Button Button(Window window, string name) => Find<Button>(window, b => AutomationProperties.GetName(b) == name || b.Content as string == name);

    private static string Status(Window window) => Find<TextBlock>(window, t => t.Classes.Contains("caption") && t.Parent is Grid { ColumnDefinitions.Count: 4 }).Text ?? "";

    [Fact]
    public async Task WindowStartsWithItsWorkspaceAndThePageList()
    {
        var (pageList, badge, status) = await OnWindow(window => Task.FromResult((
            Find<ListBox>(window, _ => true),
            Button(window, "Pro · 300 ₽").Content as string,
            Status(window))));
        Assert.Equal(0, pageList.ItemCount);
        Assert.Equal("Pro · 300 ₽", badge);
        Assert.DoesNotContain("Ошибка", status);
        Assert.True(File.Exists(File.ReadAllText(Path.Combine(Home, "current.txt")) + "/manifest.json"));
    }
}
