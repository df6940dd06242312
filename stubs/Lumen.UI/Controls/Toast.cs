// Stand-in for Lumen.UI's toasts and confirm dialog, shown over the window that holds the AppShell.
using System.Runtime.CompilerServices;
using Avalonia.Controls;
using Avalonia.Controls.Notifications;
using Avalonia.Layout;

namespace Lumen.UI.Controls;

public static class Toast
{
    private static readonly ConditionalWeakTable<TopLevel, WindowNotificationManager> Managers = new();

    /// <summary>Made when the shell is shown: a manager made on first use drops that toast, as its template is not applied yet.</summary>
    internal static WindowNotificationManager ManagerFor(TopLevel host) =>
        Managers.GetValue(host, top => new WindowNotificationManager(top) { Position = NotificationPosition.BottomRight, MaxItems = 3 });

    public static void Success(string title, string? message = null) => Show(title, message, NotificationType.Success);

    public static void Info(string title, string? message = null) => Show(title, message, NotificationType.Information);

    private static void Show(string title, string? message, NotificationType type)
    {
        if (AppShell.Host is not { } host)
            return;
        ManagerFor(host).Show(new Notification(title, message, type));
    }
}

public static class Dialog
{
    /// <summary>A modal window over the main window; true when the primary button closed it.</summary>
    public static async Task<bool> ConfirmAsync(string title, string content, string primaryText, string secondaryText)
    {
        if (AppShell.Host is not Window owner)
            return false;
        var dialog = new Window
        {
            Title = title,
            SizeToContent = SizeToContent.WidthAndHeight,
            CanResize = false,
            ShowInTaskbar = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
        };
        var primary = new Button { Content = primaryText, Classes = { "primary" }, IsDefault = true };
        var secondary = new Button { Content = secondaryText, IsCancel = true };
        primary.Click += (_, _) => dialog.Close(true);
        secondary.Click += (_, _) => dialog.Close(false);
        dialog.Content = new StackPanel
        {
            Margin = new Avalonia.Thickness(24),
            Spacing = 16,
            MaxWidth = 420,
            Children =
            {
                new TextBlock { Text = title, FontSize = 18, FontWeight = Avalonia.Media.FontWeight.SemiBold },
                new TextBlock { Text = content, TextWrapping = Avalonia.Media.TextWrapping.Wrap },
                new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right, Children = { secondary, primary } },
            },
        };
        return await dialog.ShowDialog<bool>(owner);
    }
}
