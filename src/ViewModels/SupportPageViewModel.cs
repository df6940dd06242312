/*
 * Lets a user create a one-time support code to share their screen, or redeem someone else's code,
 * both through AppServices.Api. IsBusy is raised around each call and cleared in finally. Any
 * exception becomes a status message instead of propagating.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BelvaDor.Services;

namespace BelvaDor.ViewModels;

public sealed partial class SupportPageViewModel : ViewModelBase
{
    [ObservableProperty]
    private string _generatedCode = string.Empty;

    [ObservableProperty]
    private string _expiresAt = string.Empty;

    [ObservableProperty]
    private string _enterCode = string.Empty;

    [ObservableProperty]
    private string _statusMessage = "Share your screen with a one-time 12-digit code, or enter a code to assist someone.";

    [ObservableProperty]
    private bool _isBusy;

    [RelayCommand]
    private async Task GenerateCodeAsync()
    {
        IsBusy = true;
        try
        {
            var response = await AppServices.Api.CreateSupportCodeAsync();
            GeneratedCode = response.Code;
            ExpiresAt = response.ExpiresAt;
            StatusMessage = "One-time support code active for 5 minutes. You will be asked to confirm before anyone connects.";
        }
        catch (Exception ex)
        {
            StatusMessage = "Could not create support code: " + ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task RedeemCodeAsync()
    {
        // Non-digits are stripped first, so "1234-5678 9012" is accepted as 123456789012. Any
        // count other than 12 stops before the API call.
        var digits = new string(EnterCode.Where(char.IsAsciiDigit).ToArray());
        if (digits.Length != 12)
        {
            StatusMessage = "Support code must be 12 digits.";
            return;
        }

        IsBusy = true;
        try
        {
            var response = await AppServices.Api.RedeemSupportCodeAsync(digits);
            StatusMessage = $"Connected to support session {response.Session} ({response.HostName}). Waiting for host confirmation...";
        }
        catch (Exception ex)
        {
            StatusMessage = "Redeem failed: " + ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }
}
