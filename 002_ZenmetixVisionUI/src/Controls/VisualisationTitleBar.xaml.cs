using System;

namespace Zenmetix.Vision.UI.Controls;

/// <summary>
/// Title bar control with Home, view selection and Fullscreen buttons on the leading side and the page title in the center.
/// Colors and styles come from the application resources.
/// </summary>
public partial class VisualisationTitleBar : TitleBar
{
    private Label? _titleLabel;

    /// <summary>
    /// Initializes a new instance of the <see cref="VisualisationTitleBar"/> class.
    /// </summary>
    public VisualisationTitleBar()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Raised only by the full screen button; the control leaves the window switching to its
    /// subscriber.
    /// </summary>
    public event EventHandler? FullScreenRequested;

    /// <summary>
    /// Gets or sets the title text shown in the center of the title bar (for bindings on pages).
    /// </summary>
    public string TitleText
    {
        get => (string)GetValue(TitleTextProperty);
        set => SetValue(TitleTextProperty, value);
    }

    /// <summary>
    /// Bindable backing for <see cref="TitleText"/>; applies to the center <see cref="Microsoft.Maui.Controls.Label"/> after template load.
    /// </summary>
    public static readonly BindableProperty TitleTextProperty =
        BindableProperty.Create(
            nameof(TitleText),
            typeof(string),
            typeof(VisualisationTitleBar),
            string.Empty,
            BindingMode.OneWay,
            propertyChanged: static (bindable, _, _) =>
                ((VisualisationTitleBar)bindable).ApplyTitleText());

    /// <inheritdoc />
    protected override void OnApplyTemplate()
    {
        base.OnApplyTemplate();
        // The name must match the x:Name of the centre Label in the ControlTemplate; if it
        // differs, the cast yields null and the title is silently never shown.
        _titleLabel = GetTemplateChild("TitleBarCenterTitle") as Label;
        ApplyTitleText();
    }

    private void ApplyTitleText()
    {
        // TitleText can change before the template is applied, so the value is kept in the
        // property and pushed to the label later in OnApplyTemplate.
        if (_titleLabel is null)
        {
            return;
        }

        _titleLabel.Text = TitleText;
    }

    /// <summary>
    /// Full screen goes through an event rather than a bound command, so it works without a view
    /// model command.
    /// </summary>
    private void OnFullScreenTapped(object sender, TappedEventArgs e) =>
        FullScreenRequested?.Invoke(this, EventArgs.Empty);
}
