/*
 * Runs a demo greeting counter: each greet bumps the click count and shows a success toast, and
 * reset asks for confirmation before setting the count back to zero.
 */
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Lumen.UI.Controls;

namespace BelvaDor.ViewModels;

public partial class HomePageViewModel : ViewModelBase
{
    [ObservableProperty] private string _name = string.Empty;
    [ObservableProperty] private int _clicks;

    [RelayCommand]
    private void Greet()
    {
        // The count is raised before the toast, so the third click reports "You clicked 3
        // time(s)."
        Clicks++;
        Toast.Success(
            string.IsNullOrWhiteSpace(Name) ? "Hello!" : $"Hello, {Name}!",
            $"You clicked {Clicks} time(s).");
    }

    [RelayCommand]
    private async Task ResetAsync()
    {
        var confirmed = await Dialog.ConfirmAsync(
            title: "Reset counter?",
            content: "The click counter will go back to zero.",
            primaryText: "Reset",
            secondaryText: "Cancel");
        // Choosing Cancel or dismissing the dialog leaves the count unchanged.
        if (confirmed)
        {
            Clicks = 0;
            Toast.Info("Counter reset");
        }
    }
}
