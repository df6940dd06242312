// Stand-in for Lumen.UI's small controls: only the properties BelvaDor's views set.
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Templates;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using Lumen.UI.Icons;
using Lumen.UI.Services;

namespace Lumen.UI.Controls;

public class SectionHeader : UserControl
{
    public static readonly StyledProperty<string?> TitleProperty = AvaloniaProperty.Register<SectionHeader, string?>(nameof(Title));
    public static readonly StyledProperty<string?> DescriptionProperty = AvaloniaProperty.Register<SectionHeader, string?>(nameof(Description));

    public SectionHeader()
    {
        var title = new TextBlock { FontSize = 26, FontWeight = FontWeight.Bold };
        title.Bind(TextBlock.TextProperty, this.GetObservable(TitleProperty));
        var description = new TextBlock { TextWrapping = TextWrapping.Wrap, Opacity = 0.75 };
        description.Bind(TextBlock.TextProperty, this.GetObservable(DescriptionProperty));
        Content = new StackPanel { Spacing = 4, Children = { title, description } };
    }

    public string? Title { get => GetValue(TitleProperty); set => SetValue(TitleProperty, value); }
    public string? Description { get => GetValue(DescriptionProperty); set => SetValue(DescriptionProperty, value); }
}

public class Card : ContentControl
{
    public static readonly StyledProperty<string?> HeaderProperty = AvaloniaProperty.Register<Card, string?>(nameof(Header));
    public static readonly StyledProperty<string?> DescriptionProperty = AvaloniaProperty.Register<Card, string?>(nameof(Description));
    public static readonly StyledProperty<object?> FooterProperty = AvaloniaProperty.Register<Card, object?>(nameof(Footer));

    public Card()
    {
        Template = new FuncControlTemplate<Card>((card, scope) =>
        {
            var header = new TextBlock { FontSize = 16, FontWeight = FontWeight.SemiBold };
            header.Bind(TextBlock.TextProperty, card.GetObservable(HeaderProperty));
            var description = new TextBlock { TextWrapping = TextWrapping.Wrap, Opacity = 0.75 };
            description.Bind(TextBlock.TextProperty, card.GetObservable(DescriptionProperty));
            description.Bind(IsVisibleProperty, card.GetObservable(DescriptionProperty, d => !string.IsNullOrEmpty(d)));
            var footer = new ContentPresenter { Margin = new Thickness(0, 16, 0, 0) };
            footer.Bind(ContentPresenter.ContentProperty, card.GetObservable(FooterProperty));
            footer.Bind(IsVisibleProperty, card.GetObservable(FooterProperty, f => f is not null));
            var body = new ContentPresenter { Name = "PART_ContentPresenter" }.RegisterInNameScope(scope);
            body.Bind(ContentPresenter.ContentProperty, card.GetObservable(ContentProperty));
            var border = new Border
            {
                Padding = new Thickness(20),
                CornerRadius = new CornerRadius(12),
                BorderThickness = new Thickness(1),
                Child = new StackPanel { Children = { header, description, body, footer } },
            };
            border.Bind(Border.BackgroundProperty, border.GetResourceObservable("Lumen.Brush.SurfaceElevated"));
            border.Bind(Border.BorderBrushProperty, border.GetResourceObservable("Lumen.Brush.Border"));
            return border;
        });
    }

    public string? Header { get => GetValue(HeaderProperty); set => SetValue(HeaderProperty, value); }
    public string? Description { get => GetValue(DescriptionProperty); set => SetValue(DescriptionProperty, value); }
    public object? Footer { get => GetValue(FooterProperty); set => SetValue(FooterProperty, value); }
}

public class FormField : ContentControl
{
    public static readonly StyledProperty<string?> LabelProperty = AvaloniaProperty.Register<FormField, string?>(nameof(Label));
    public static readonly StyledProperty<string?> HintProperty = AvaloniaProperty.Register<FormField, string?>(nameof(Hint));

    public FormField()
    {
        Template = new FuncControlTemplate<FormField>((field, scope) =>
        {
            var label = new TextBlock { FontWeight = FontWeight.SemiBold };
            label.Bind(TextBlock.TextProperty, field.GetObservable(LabelProperty));
            var hint = new TextBlock { FontSize = 12, Opacity = 0.7, TextWrapping = TextWrapping.Wrap };
            hint.Bind(TextBlock.TextProperty, field.GetObservable(HintProperty));
            hint.Bind(IsVisibleProperty, field.GetObservable(HintProperty, h => !string.IsNullOrEmpty(h)));
            var body = new ContentPresenter { Name = "PART_ContentPresenter" }.RegisterInNameScope(scope);
            body.Bind(ContentPresenter.ContentProperty, field.GetObservable(ContentProperty));
            return new StackPanel { Spacing = 6, Children = { label, body, hint } };
        });
    }

    public string? Label { get => GetValue(LabelProperty); set => SetValue(LabelProperty, value); }
    public string? Hint { get => GetValue(HintProperty); set => SetValue(HintProperty, value); }
}

public class StatCard : UserControl
{
    public static readonly StyledProperty<string?> LabelProperty = AvaloniaProperty.Register<StatCard, string?>(nameof(Label));
    public static readonly StyledProperty<string?> ValueProperty = AvaloniaProperty.Register<StatCard, string?>(nameof(Value));
    public static readonly StyledProperty<IconKind> IconProperty = AvaloniaProperty.Register<StatCard, IconKind>(nameof(Icon));
    public static readonly StyledProperty<string?> CaptionProperty = AvaloniaProperty.Register<StatCard, string?>(nameof(Caption));
    public static readonly StyledProperty<string?> DeltaProperty = AvaloniaProperty.Register<StatCard, string?>(nameof(Delta));
    public static readonly StyledProperty<string?> TrendProperty = AvaloniaProperty.Register<StatCard, string?>(nameof(Trend));

    public StatCard()
    {
        var icon = new Lumen.UI.Controls.Icon { Size = 18 };
        icon.Bind(Lumen.UI.Controls.Icon.KindProperty, this.GetObservable(IconProperty));
        var label = new TextBlock { Opacity = 0.75 };
        label.Bind(TextBlock.TextProperty, this.GetObservable(LabelProperty));
        var value = new TextBlock { FontSize = 24, FontWeight = FontWeight.Bold };
        value.Bind(TextBlock.TextProperty, this.GetObservable(ValueProperty));
        var caption = new TextBlock { FontSize = 12, Opacity = 0.65 };
        caption.Bind(TextBlock.TextProperty, this.GetObservable(CaptionProperty));
        var delta = new TextBlock { FontSize = 12 };
        delta.Bind(TextBlock.TextProperty, this.GetObservable(DeltaProperty, d => d is null ? null : (Trend == "Down" ? "▼ " : "▲ ") + d));
        delta.Bind(TextBlock.ForegroundProperty, delta.GetResourceObservable("Lumen.Brush.Success"));
        var border = new Border
        {
            Padding = new Thickness(16),
            CornerRadius = new CornerRadius(12),
            BorderThickness = new Thickness(1),
            Child = new StackPanel
            {
                Spacing = 4,
                Children =
                {
                    new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { icon, label } },
                    value,
                    new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { delta, caption } },
                },
            },
        };
        border.Bind(Border.BackgroundProperty, border.GetResourceObservable("Lumen.Brush.SurfaceElevated"));
        border.Bind(Border.BorderBrushProperty, border.GetResourceObservable("Lumen.Brush.Border"));
        Content = border;
    }

    public string? Label { get => GetValue(LabelProperty); set => SetValue(LabelProperty, value); }
    public string? Value { get => GetValue(ValueProperty); set => SetValue(ValueProperty, value); }
    public IconKind Icon { get => GetValue(IconProperty); set => SetValue(IconProperty, value); }
    public string? Caption { get => GetValue(CaptionProperty); set => SetValue(CaptionProperty, value); }
    public string? Delta { get => GetValue(DeltaProperty); set => SetValue(DeltaProperty, value); }
    public string? Trend { get => GetValue(TrendProperty); set => SetValue(TrendProperty, value); }
}

/// <summary>A blank placeholder of the icon's size: the stand-in ships no glyphs.</summary>
public class Icon : Control
{
    public static readonly StyledProperty<IconKind> KindProperty = AvaloniaProperty.Register<Icon, IconKind>(nameof(Kind));
    public static readonly StyledProperty<double> SizeProperty = AvaloniaProperty.Register<Icon, double>(nameof(Size), 16);
    public static readonly StyledProperty<IBrush?> ForegroundProperty = AvaloniaProperty.Register<Icon, IBrush?>(nameof(Foreground));

    static Icon() => AffectsMeasure<Icon>(SizeProperty);

    public IconKind Kind { get => GetValue(KindProperty); set => SetValue(KindProperty, value); }
    public double Size { get => GetValue(SizeProperty); set => SetValue(SizeProperty, value); }
    public IBrush? Foreground { get => GetValue(ForegroundProperty); set => SetValue(ForegroundProperty, value); }

    protected override Size MeasureOverride(Size availableSize) => new(Size, Size);
}

public class SegmentedControl : ListBox
{
    protected override Type StyleKeyOverride => typeof(ListBox);

    public SegmentedControl()
    {
        ItemsPanel = new FuncTemplate<Panel?>(() => new StackPanel { Orientation = Orientation.Horizontal });
        SelectionMode = SelectionMode.Single | SelectionMode.AlwaysSelected;
    }
}

public class SegmentedItem : ListBoxItem
{
    protected override Type StyleKeyOverride => typeof(ListBoxItem);
}

/// <summary>Flips the application between the light and the dark theme.</summary>
public class ThemeToggleButton : Button
{
    protected override Type StyleKeyOverride => typeof(Button);

    public ThemeToggleButton()
    {
        Content = "Light / Dark";
        Classes.Add("ghost");
    }

    protected override void OnClick()
    {
        base.OnClick();
        ThemeManager.SetMode(ActualThemeVariant == ThemeVariant.Dark ? ThemeMode.Light : ThemeMode.Dark);
    }
}
