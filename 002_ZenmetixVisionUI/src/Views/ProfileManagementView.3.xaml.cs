#pragma warning disable
#nullable enable

namespace Zenmetix.Vision.UI.Views {
    
    /// <summary>
    /// ProfileManagementView
    /// </summary>
    public partial class ProfileManagementView : global::Microsoft.Maui.Controls.ContentView {
        
        /// <summary>
        /// Builds the dashed, rounded "add new profile" card; sizes vary by device idiom.
        /// </summary>
        private object LoadAddProfileTileTemplate() {
            var tapGesture = new global::Microsoft.Maui.Controls.TapGestureRecognizer();
            // The command is bound to the named page root rather than the tile's own context, so
            // the tap reaches AddProfileCommand even when this template is given an item as its
            // binding context.
            tapGesture.SetBinding(global::Microsoft.Maui.Controls.TapGestureRecognizer.CommandProperty, new global::Microsoft.Maui.Controls.Binding(
                "AddProfileCommand",
                source: global::Microsoft.Maui.Controls.NameScopeExtensions.FindByName<global::Microsoft.Maui.Controls.ContentView>(((global::Microsoft.Maui.Controls.Element)(this)), "ProfileManagementPageRoot")));

            var iconLabel = new global::Microsoft.Maui.Controls.Label() {
                FontFamily = "MaterialSymbols",
                FontSize = ((double)(new global::Microsoft.Maui.Controls.OnIdiom<double>() { Phone = 33, Tablet = 37, Desktop = 39 })),
                Opacity = 0.75,
                HorizontalOptions = global::Microsoft.Maui.Controls.LayoutOptions.Center,
            };
            // The icon glyph is a static lookup read once, while the text colour below is dynamic
            // and follows theme changes.
            iconLabel.SetValue(global::Microsoft.Maui.Controls.Label.TextProperty, FindStaticResource("AddCircle"));
            iconLabel.SetDynamicResource(global::Microsoft.Maui.Controls.Label.TextColorProperty, "LightTextColor");

            var captionLabel = new global::Microsoft.Maui.Controls.Label() {
                FontSize = ((double)(new global::Microsoft.Maui.Controls.OnIdiom<double>() { Phone = 15, Tablet = 13, Desktop = 13 })),
                Opacity = 0.7,
                HorizontalTextAlignment = global::Microsoft.Maui.TextAlignment.Center,
            };
            // The caption is resolved once here with a null service provider; it does not follow a
            // later language change unless the template is built again.
            captionLabel.SetValue(global::Microsoft.Maui.Controls.Label.TextProperty, ((global::Microsoft.Maui.Controls.Xaml.IMarkupExtension)new global::Zenmetix.Vision.Model.Localization.TranslationExtension() {
                Key = "NewProfileTile",
            }).ProvideValue(null));
            captionLabel.SetDynamicResource(global::Microsoft.Maui.Controls.Label.TextColorProperty, "LightTextColor");

            var content = new global::Microsoft.Maui.Controls.Grid() {
                GestureRecognizers = {
                    tapGesture,
                },
                Children = {
                    new global::Microsoft.Maui.Controls.VerticalStackLayout() {
                        HorizontalOptions = global::Microsoft.Maui.Controls.LayoutOptions.Center,
                        VerticalOptions = global::Microsoft.Maui.Controls.LayoutOptions.Center,
                        Spacing = 6,
                        Children = {
                            iconLabel,
                            captionLabel,
                        },
                    },
                },
            };
            // While the page's DeleteActive is true the whole card ignores touches, so the tap
            // cannot add a profile during deletion; the path reads through BindingContext because
            // the source is the root view itself.
            content.SetBinding(global::Microsoft.Maui.Controls.VisualElement.InputTransparentProperty, new global::Microsoft.Maui.Controls.Binding(
                "BindingContext.DeleteActive",
                source: global::Microsoft.Maui.Controls.NameScopeExtensions.FindByName<global::Microsoft.Maui.Controls.ContentView>(((global::Microsoft.Maui.Controls.Element)(this)), "ProfileManagementPageRoot")));

            return new global::Microsoft.Maui.Controls.Border() {
                Margin = new global::Microsoft.Maui.Thickness(6),
                WidthRequest = ((double)(new global::Microsoft.Maui.Controls.OnIdiom<double>() { Phone = 320, Tablet = 370, Desktop = 390 })),
                HeightRequest = ((double)(new global::Microsoft.Maui.Controls.OnIdiom<double>() { Phone = 120, Tablet = 170, Desktop = 160 })),
                BackgroundColor = global::Microsoft.Maui.Graphics.Colors.Transparent,
                Stroke = new global::Microsoft.Maui.Controls.SolidColorBrush(new global::Microsoft.Maui.Graphics.Color(1, 1, 1, 0.33333334f)),
                StrokeDashArray = ((global::Microsoft.Maui.Controls.DoubleCollection)(new global::Microsoft.Maui.Controls.DoubleCollectionConverter().ConvertFromInvariantString("6,4"))),
                StrokeDashOffset = 0,
                StrokeThickness = 1.5,
                Padding = new global::Microsoft.Maui.Thickness(0),
                StrokeShape = new global::Microsoft.Maui.Controls.Shapes.RoundRectangle() {
                    CornerRadius = new global::Microsoft.Maui.CornerRadius(14D),
                },
                Content = content,
            };
        }

        /// <summary>
        /// Walks from this view up through its parents and returns the first VisualElement resource
        /// matching the key, then falls back to application resources; throws KeyNotFoundException
        /// when neither has it, so a missing key fails while the template is built rather than
        /// leaving the label blank.
        /// </summary>
        private object? FindStaticResource(string key) {
            for (global::Microsoft.Maui.Controls.Element? element = this; element != null; element = element.Parent) {
                if (element is global::Microsoft.Maui.Controls.VisualElement visual && visual.Resources.TryGetValue(key, out var value)) {
                    return value;
                }
            }
            var application = global::Microsoft.Maui.Controls.Application.Current;
            if (application != null && application.Resources.TryGetValue(key, out var applicationValue)) {
                return applicationValue;
            }
            throw new global::System.Collections.Generic.KeyNotFoundException(key);
        }
    }
}
