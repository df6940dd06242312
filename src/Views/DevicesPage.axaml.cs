/*
 * Avalonia user control whose constructor only loads its layout from markup.
 */
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using BelvaDor.Models;
using BelvaDor.Services;
using BelvaDor.ViewModels;

namespace BelvaDor.Views;

public partial class DevicesPage : UserControl
{
    public DevicesPage()
    {
        // Named child controls stay unset until this call runs.
        InitializeComponent();
    }
}
