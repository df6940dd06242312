using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;

namespace BelvaDor.Views;

public class SupportPage : Avalonia.Controls.UserControl
{
    public SupportPage()
    {
        InitializeComponent();
    }

    [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.1.6.0")]
    [ExcludeFromCodeCoverage]
    public void InitializeComponent(bool loadXaml = true)
    {
        if (loadXaml)
        {
            global::Avalonia.Markup.Xaml.AvaloniaXamlLoader.Load(this);
        }
    }
}
