namespace Zenmetix.Vision.UI.Views {
    using System;
    using System.Collections.Generic;
    using Microsoft.Maui;
    using Microsoft.Maui.Controls;
    using Microsoft.Maui.Controls.Shapes;
    using Microsoft.Maui.Controls.Xaml;
    using Microsoft.Maui.Devices;
    using Microsoft.Maui.Graphics;
    using Zenmetix.Vision.Model.Localization;
    
    
    public partial class ProfileManagementView : global::Microsoft.Maui.Controls.ContentView {

        private View CreateProfileCard() {
            var profileContent = new Grid {
                Padding = new Thickness(16),
                RowDefinitions = {
                    new RowDefinition(GridLength.Auto),
                    new RowDefinition(GridLength.Star),
                    new RowDefinition(GridLength.Auto),
                },
            };
            // While the actions overlay is up (DeleteActive), the content grid stops taking input
            // so a tap meant for an action button cannot also open the profile underneath.
            profileContent.SetBinding(VisualElement.InputTransparentProperty, new Binding("BindingContext.DeleteActive", source: this));

            var openGesture = new TapGestureRecognizer();
            openGesture.SetBinding(TapGestureRecognizer.CommandProperty, new Binding("BindingContext.OpenProfileCommand", source: this));
            // "." binds to the card's own item, so the open command receives the profile shown on
            // this card, not the view's context.
            openGesture.SetBinding(TapGestureRecognizer.CommandParameterProperty, new Binding("."));
            profileContent.GestureRecognizers.Add(openGesture);

            var profileIcon = new Label {
                HorizontalOptions = LayoutOptions.Start,
                VerticalOptions = LayoutOptions.Start,
                FontFamily = "MaterialSymbols",
                FontSize = new OnIdiom<double> { Phone = 41, Tablet = 48, Desktop = 44 },
            };
            // The glyph is looked up once when the card is built, so a later change to the
            // "Profile" resource does not reach existing cards.
            profileIcon.SetValue(Label.TextProperty, FindStaticResource("Profile"));
            profileIcon.SetDynamicResource(Label.TextColorProperty, "LightTextColor");
            Grid.SetRow(profileIcon, 0);
            profileContent.Children.Add(profileIcon);

            var autoStartIcon = new Label {
                FontFamily = "MaterialSymbols",
                FontAutoScalingEnabled = false,
                FontSize = new OnIdiom<double> { Phone = 14, Tablet = 14, Desktop = 14 },
                VerticalOptions = LayoutOptions.Center,
            };
            autoStartIcon.SetValue(Label.TextProperty, FindStaticResource("PlayCircle"));
            autoStartIcon.SetDynamicResource(Label.TextColorProperty, "LightTextColor");

            var autoStartLabel = new Label {
                FontSize = new OnIdiom<double> { Phone = 12, Tablet = 12, Desktop = 12 },
                VerticalOptions = LayoutOptions.Center,
            };
            SetTranslation(autoStartLabel, Label.TextProperty, "AutoStartProfile");
            autoStartLabel.SetDynamicResource(Label.TextColorProperty, "LightTextColor");

            var autoStartBadge = new Border {
                HorizontalOptions = LayoutOptions.End,
                VerticalOptions = LayoutOptions.Start,
                BackgroundColor = new Color(0f, 0f, 0f, 0.3019608f),
                StrokeThickness = 0,
                Padding = new OnIdiom<Thickness> { Phone = new Thickness(8, 3), Tablet = new Thickness(9, 4), Desktop = new Thickness(9, 4) },
                StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(9) },
                Content = new HorizontalStackLayout {
                    Spacing = 4,
                    Children = { autoStartIcon, autoStartLabel },
                },
            };
            autoStartBadge.SetBinding(VisualElement.IsVisibleProperty, new Binding("IsAutoStartEnabled"));
            Grid.SetRow(autoStartBadge, 0);
            profileContent.Children.Add(autoStartBadge);

            var nameLabel = new Label {
                FontFamily = "OpenSansSemibold",
                FontSize = new OnIdiom<double> { Phone = 18, Tablet = 17, Desktop = 17 },
                LineBreakMode = LineBreakMode.TailTruncation,
                MaxLines = 1,
            };
            nameLabel.SetBinding(Label.TextProperty, new Binding("Name"));
            nameLabel.SetDynamicResource(Label.TextColorProperty, "LightTextColor");

            var serverLabel = new Label {
                FontSize = new OnIdiom<double> { Phone = 13, Tablet = 13, Desktop = 13 },
                Opacity = 0.7,
                LineBreakMode = LineBreakMode.TailTruncation,
                MaxLines = 1,
            };
            serverLabel.SetDynamicResource(Label.TextColorProperty, "LightTextColor");
            serverLabel.SetBinding(Label.TextProperty, new MultiBinding {
                StringFormat = "{0} : {1}",
                Bindings = { new Binding("MainServerHost"), new Binding("MainServerPort") },
            });

            var details = new VerticalStackLayout {
                Spacing = 3,
                Children = { nameLabel, serverLabel },
            };
            Grid.SetRow(details, 2);
            profileContent.Children.Add(details);

            var connectingIndicator = new ActivityIndicator {
                IsRunning = true,
                WidthRequest = 20,
                HeightRequest = 20,
            };
            connectingIndicator.SetDynamicResource(ActivityIndicator.ColorProperty, "LightTextColor");

            var connectingLabel = new Label {
                FontSize = 14,
                VerticalOptions = LayoutOptions.Center,
            };
            SetTranslation(connectingLabel, Label.TextProperty, "Connecting");
            connectingLabel.SetDynamicResource(Label.TextColorProperty, "LightTextColor");

            var connectingOverlay = new Grid {
                Children = {
                    new Border {
                        BackgroundColor = new Color(0f, 0f, 0f, 0.6f),
                        StrokeThickness = 0,
                        StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(14) },
                    },
                    new HorizontalStackLayout {
                        HorizontalOptions = LayoutOptions.Center,
                        VerticalOptions = LayoutOptions.Center,
                        Spacing = 10,
                        Children = { connectingIndicator, connectingLabel },
                    },
                },
            };
            // The overlay shows only on the card whose Id matches LoadingProfileId, so one
            // connecting profile dims one card while the others stay usable.
            connectingOverlay.SetBinding(VisualElement.IsVisibleProperty, new MultiBinding {
                Converter = (IMultiValueConverter)FindStaticResource("IdEqualsConverter"),
                Bindings = { new Binding("Id"), new Binding("BindingContext.LoadingProfileId", source: this) },
            });

            // The first argument is the translation key for the label, the second the command path
            // on this view's context, the third the glyph key.
            var editButton = CreateActionButton("Edit", "BindingContext.EditProfileCommand", "Edit");
            var deleteButton = CreateActionButton("Delete", "BindingContext.DeleteProfileCommand", "Delete");
            var autoStartButton = CreateActionButton("SetAutoStartProfile", "BindingContext.ToggleAutoStartCommand", "PlayCircle");
            // Both auto-start texts may be longer than the narrow action frame (68 to 80 wide), so
            // this button wraps instead of truncating.
            autoStartButton.LineBreakMode = LineBreakMode.WordWrap;

            // The binding yields a bool while Value is the string "True"; the trigger fires only
            // when the bound value and "True" compare equal, which is then left to the trigger's
            // value conversion.
            var autoStartTrigger = new DataTrigger(typeof(Button)) {
                Binding = new Binding("IsAutoStartEnabled"),
                Value = "True",
            };
            // Translate may return a binding; here it is set as a plain setter value, unlike
            // SetTranslation which binds it.
            autoStartTrigger.Setters.Add(new Setter { Property = Button.TextProperty, Value = Translate("ClearAutoStartProfile") });
            autoStartTrigger.Setters.Add(new Setter { Property = Button.ImageSourceProperty, Value = CreateGlyphImage("StopCircle") });
            autoStartButton.Triggers.Add(autoStartTrigger);

            // Child order in the card grid sets stacking: the actions overlay is added last and so
            // lies on top of both the content and the connecting overlay.
            var actionsOverlay = new Grid {
                Children = {
                    new Border {
                        BackgroundColor = new Color(0f, 0f, 0f, 0.6f),
                        StrokeThickness = 0,
                        InputTransparent = true,
                        StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(14) },
                    },
                    new HorizontalStackLayout {
                        HorizontalOptions = LayoutOptions.Center,
                        VerticalOptions = LayoutOptions.Center,
                        Spacing = 6,
                        Children = {
                            CreateActionFrame(new Color(0.15686275f, 0.3529412f, 0.39215687f, 0.9490196f), editButton),
                            CreateActionFrame(new Color(0.81960785f, 0.47058824f, 0.4509804f, 0.92156863f), deleteButton),
                            CreateActionFrame(new Color(0.05882353f, 0.43137255f, 0.3372549f, 0.9490196f), autoStartButton),
                        },
                    },
                },
            };
            // Shares DeleteActive with line 28: the overlay shows exactly when the content grid
            // ignores input.
            actionsOverlay.SetBinding(VisualElement.IsVisibleProperty, new Binding("BindingContext.DeleteActive", source: this));

            // Fixed size per idiom, e.g. 320 by 120 on a phone; the three layers share the single
            // cell of the inner grid and fill it.
            var card = new Border {
                Margin = new Thickness(6),
                WidthRequest = new OnIdiom<double> { Phone = 320, Tablet = 370, Desktop = 390 },
                HeightRequest = new OnIdiom<double> { Phone = 120, Tablet = 170, Desktop = 160 },
                Stroke = new SolidColorBrush(new Color(1f, 1f, 1f, 0.2f)),
                StrokeThickness = 1,
                Padding = new Thickness(0),
                StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(14) },
                Content = new Grid {
                    Children = { profileContent, connectingOverlay, actionsOverlay },
                },
            };
            // A dynamic resource, so the card recolours when "LightCreateColor" changes at run
            // time.
            card.SetDynamicResource(VisualElement.BackgroundProperty, "LightCreateColor");
            return card;
        }

        /// <summary>
        /// Each button binds its command to this view's context and its parameter to the card's own
        /// item, so the command learns which profile was acted on.
        /// </summary>
        private Button CreateActionButton(string textKey, string commandPath, string glyphKey) {
            var button = new Button {
                Background = Brush.Transparent,
                BackgroundColor = Colors.Transparent,
                BorderWidth = 0,
                FontSize = new OnIdiom<double> { Phone = 12, Tablet = 11, Desktop = 11 },
                Padding = ActionButtonPadding,
                ContentLayout = ActionButtonContentLayout,
                ImageSource = CreateGlyphImage(glyphKey),
            };
            SetTranslation(button, Button.TextProperty, textKey);
            // source: this keeps the command path on the view, since the button's own context is
            // the profile item.
            button.SetBinding(Button.CommandProperty, new Binding(commandPath, source: this));
            button.SetBinding(Button.CommandParameterProperty, new Binding("."));
            button.SetDynamicResource(Button.TextColorProperty, "LightTextColor");
            return button;
        }

        private static Border CreateActionFrame(Color background, View content) {
            return new Border {
                BackgroundColor = background,
                StrokeThickness = 0,
                WidthRequest = new OnIdiom<double> { Phone = 68, Tablet = 76, Desktop = 80 },
                HeightRequest = new OnIdiom<double> { Phone = 48, Tablet = 52, Desktop = 52 },
                StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(10) },
                Content = content,
            };
        }

        private FontImageSource CreateGlyphImage(string glyphKey) {
            var image = new FontImageSource {
                FontFamily = "MaterialSymbols",
                FontAutoScalingEnabled = false,
                Size = new OnIdiom<double> { Phone = 17, Tablet = 16, Desktop = 16 },
            };
            image.SetValue(FontImageSource.GlyphProperty, FindStaticResource(glyphKey));
            image.SetDynamicResource(FontImageSource.ColorProperty, "LightTextColor");
            return image;
        }

        /// <summary>
        /// Read on each access; iOS gets no padding, other platforms a top inset chosen by idiom.
        /// </summary>
        private static Thickness ActionButtonPadding =>
            DeviceInfo.Platform == DevicePlatform.iOS
                ? new Thickness(0)
                : (Thickness)new OnIdiom<Thickness> {
                    Phone = new Thickness(0, 6, 0, 0),
                    Tablet = new Thickness(0, 8, 0, 0),
                    Desktop = new Thickness(0, 6, 0, 0),
                };

        /// <summary>
        /// Image above the text; the tablet spacing is negative, pulling text and image closer than
        /// they would otherwise sit.
        /// </summary>
        private static Button.ButtonContentLayout ActionButtonContentLayout =>
            DeviceInfo.Platform == DevicePlatform.iOS
                ? new Button.ButtonContentLayout(Button.ButtonContentLayout.ImagePosition.Top, 6)
                : (Button.ButtonContentLayout)new OnIdiom<Button.ButtonContentLayout> {
                    Phone = new Button.ButtonContentLayout(Button.ButtonContentLayout.ImagePosition.Top, 3),
                    Tablet = new Button.ButtonContentLayout(Button.ButtonContentLayout.ImagePosition.Top, -6),
                    Desktop = new Button.ButtonContentLayout(Button.ButtonContentLayout.ImagePosition.Top, 3),
                };

        /// <summary>
        /// Looks in this view's resources first, then the application's; throws
        /// KeyNotFoundException when neither holds the key, so a missing key fails the card build.
        /// </summary>
        private object FindStaticResource(string key) {
            if (Resources.TryGetValue(key, out var value))
                return value;
            // Application.Current can be null, for example outside a running app, in which case
            // only local resources are searched.
            if (Application.Current != null && Application.Current.Resources.TryGetValue(key, out value))
                return value;
            throw new KeyNotFoundException($"StaticResource not found for key {key}");
        }

        private static object Translate(string key) {
            // ProvideValue gets a null service provider, so the extension must not depend on one
            // here.
            return ((IMarkupExtension)new TranslationExtension { Key = key }).ProvideValue(null);
        }

        /// <summary>
        /// A translation may come back as a binding, so text can follow a language change;
        /// otherwise the value is fixed once.
        /// </summary>
        private static void SetTranslation(BindableObject target, BindableProperty property, string key) {
            var value = Translate(key);
            if (value is BindingBase binding)
                target.SetBinding(property, binding);
            else
                target.SetValue(property, value);
        }
    }
}
