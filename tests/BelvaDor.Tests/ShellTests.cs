/*
 * Builds the real MainWindow with a MainWindowViewModel inside Ui.Run, or makes a settings view
 * model, and checks what the user would see. Controls are found with Ui.Find, and buttons are
 * pressed by raising ClickEvent, which runs the same handlers as a click. The tests check sidebar
 * navigation, the greet count with its notification and reset dialog, and theme and accent changes
 * reaching ThemeManager and the application's resources.
 */
using Avalonia.Controls;
using Avalonia.Controls.Notifications;
using Avalonia.Interactivity;
using BelvaDor.ViewModels;
using BelvaDor.Views;
using Lumen.UI.Controls;
using Lumen.UI.Services;
using Avalonia.Media;
using Avalonia.Styling;
using Xunit;

namespace BelvaDor.Tests;

public class ShellTests
{
    private static void Click(Button button) => button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    /// <summary>
    /// Sidebar buttons carry the "nav" class; Single fails if no button or more than one has the
    /// title.
    /// </summary>
    private static Button NavButton(Window window, string title) =>
        Ui.Find<Button>(window).Single(b => b.Classes.Contains("nav") && (string?)b.Content == title);

    [Fact]
    public Task MainWindow_ShowsTheSidebar_AndEachItemOpensItsPage() => Ui.Run(() =>
    {
        var window = new MainWindow { DataContext = new MainWindowViewModel() };
        window.Show();
        var shell = Ui.Find<AppShell>(window).Single();
        var captions = Ui.Find<TextBlock>(shell).Select(t => t.Text).ToList();
        Assert.Contains("REMOTE", captions);
        Assert.Contains("SYSTEM", captions);
        Assert.Contains("v0.1.1", captions);
        Assert.IsType<HomePage>(shell.CurrentPage);

        // Home comes last, so the loop ends on the page the window opened with.
        var pages = new (string Title, Type Page)[]
        {
            ("Devices", typeof(DevicesPage)), ("This PC", typeof(HostPage)), ("Support", typeof(SupportPage)),
            ("Settings", typeof(SettingsPage)), ("Home", typeof(HomePage)),
        };
        foreach (var (title, page) in pages)
        {
            Click(NavButton(window, title));
            Assert.IsType(page, shell.CurrentPage);
        }
        // Navigate accepts a page key and returns false for one it does not know, leaving the page
        // as it was.
        Assert.True(shell.Navigate("devices"));
        Assert.IsType<DevicesPage>(shell.CurrentPage);
        Assert.False(shell.Navigate("nowhere"));
        window.Close();
    });

    [Fact]
    public Task Greet_CountsAndToasts_ResetAsksFirst() => Ui.Run(async () =>
    {
        var window = new MainWindow { DataContext = new MainWindowViewModel() };
        window.Show();
        var home = (HomePageViewModel)Ui.Find<AppShell>(window).Single().CurrentPage!.DataContext!;
        home.Name = "Ada";
        home.GreetCommand.Execute(null);
        home.GreetCommand.Execute(null);
        Assert.Equal(2, home.Clicks);
        // The notification appears later, so WaitFor polls for a card whose message counts both
        // greets.
        Assert.True(await Ui.WaitFor(() => Ui.Find<NotificationCard>(window)
            .Any(c => c.Content is Notification { Title: "Hello, Ada!", Message: "You clicked 2 time(s)." })));

        // Cancelling the confirm keeps the count; confirming sets it back to zero.
        foreach (var (answer, expected) in new[] { ("Cancel", 2), ("Reset", 0) })
        {
            // Reset is started but not awaited, because it waits on a confirm dialog owned by the
            // window. The test clicks the answer in that dialog and only then awaits the task.
            var reset = home.ResetCommand.ExecuteAsync(null);
            Assert.True(await Ui.WaitFor(() => window.OwnedWindows.Count == 1));
            Click(Ui.Find<Button>(window.OwnedWindows[0]).Single(b => (string?)b.Content == answer));
            await reset;
            Assert.Equal(expected, home.Clicks);
        }
        window.Close();
    });

    [Fact]
    public Task Settings_ThemeIndexAndAccent_ReachTheThemeManager() => Ui.Run(() =>
    {
        var settings = new SettingsPageViewModel();
        // ThemeIndex 2 sets both ThemeManager and the application to Dark, and 1 sets Light.
        // Setting it back to 0 at the end keeps this theme from carrying over into later tests
        // that share the application.
        settings.ThemeIndex = 2;
        Assert.Equal(ThemeMode.Dark, ThemeManager.Mode);
        Assert.Equal(ThemeVariant.Dark, Avalonia.Application.Current!.RequestedThemeVariant);
        settings.ThemeIndex = 1;
        Assert.Equal(ThemeVariant.Light, Avalonia.Application.Current!.RequestedThemeVariant);

        // Applying the last accent replaces the "Lumen.Brush.Accent" resource with a solid brush
        // of that accent's colour.
        var accent = settings.Accents[^1];
        settings.SetAccentCommand.Execute(accent);
        var brush = Assert.IsAssignableFrom<ISolidColorBrush>(Avalonia.Application.Current.Resources["Lumen.Brush.Accent"]);
        Assert.Equal(accent.Color, brush.Color);
        settings.ThemeIndex = 0;
    });
}
