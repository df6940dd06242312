using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Core;
using Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings;
using Avalonia.Media;
using Lumen.UI.Icons;

namespace BelvaDor.Views;

/// <summary>
/// Starter page. It shows a welcome header, a row of stat cards and a small
/// greeting form with compiled bindings to the view model.
/// </summary>
public partial class HomePage : UserControl
{
    public HomePage()
    {
        // Loads the markup; its compiled bindings expect the DataContext to be a
        // HomePageViewModel.
        InitializeComponent();
    }
}
