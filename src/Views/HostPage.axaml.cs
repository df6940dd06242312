/*
 * Starts the view model's network polling when the page loads and cancels it when the page
 * unloads. The sign-in click moves the enclosing shell to the devices page and starts sign-in
 * there.
 */
using System.Linq;
using System.Threading;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using Lumen.UI.Controls;
using BelvaDor.ViewModels;

namespace BelvaDor.Views;

public partial class HostPage : UserControl
{
    public HostPage()
    {
        InitializeComponent();

        CancellationTokenSource? polling = null;
        Loaded += (_, _) =>
        {
            // The non-null check keeps a repeated Loaded from starting a second poll.
            if (DataContext is not HostPageViewModel vm || polling is not null)
                return;
            polling = new CancellationTokenSource();
            _ = vm.PollNetworkAsync(polling.Token);
        };
        Unloaded += (_, _) =>
        {
            polling?.Cancel();
            polling?.Dispose();
            // Clearing the source lets the next Loaded start polling again.
            polling = null;
        };
    }

    private async void OnSignInClick(object? sender, RoutedEventArgs e)
    {
        var shell = this.GetVisualAncestors().OfType<AppShell>().FirstOrDefault();
        // This stops if no shell ancestor exists or navigation fails.
        if (shell?.Navigate("devices") != true)
            return;

        // Sign-in runs only when the devices page is signed out and its command can execute.
        if (shell.CurrentPage is DevicesPage page
            && page.DataContext is DevicesPageViewModel vm
            && !vm.IsSignedIn
            && vm.SignInCommand.CanExecute(null))
        {
            await vm.SignInCommand.ExecuteAsync(null);
        }
    }
}
