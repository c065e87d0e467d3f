/*
 * Builds, in code, a panel that shows the view model's DisplayItems either as wrapping cards or as
 * a vertical list, and uses a dashed "add" entry for any item that is an AddProfileTile. The
 * constructor fills the resource dictionary and creates four lazily loaded item templates and two
 * selectors, then takes its BindingContext from the service container. Each template builder binds
 * page-level state (DeleteActive, LoadingProfileId and the profile commands) through the view's
 * BindingContext, and binds per-item values such as Name and Id through the realized item. Both
 * layouts always exist; IsGridView and IsListView decide which one is visible.
 */
using CommunityToolkit.Maui.Views;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Internals;
using Microsoft.Maui.Layouts;
using Zenmetix.Vision.Model.Converters;
using Zenmetix.Vision.Model.Services;
using Zenmetix.Vision.UI.ViewModels;
using System.Windows.Input;
using System;
using System.Collections.Generic;
using Microsoft.Maui;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Controls.Xaml;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Graphics;
using Zenmetix.Vision.Model.Localization;
using Microsoft.Maui.Controls.PlatformConfiguration;
using Microsoft.Maui.Storage;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Devices.Sensors;

namespace Zenmetix.Vision.UI.Views;

public partial class ProfileManagementView : ContentView
{
    /// <summary>
    /// Bindable so a host can set or bind it. The add entries bind to this property on the view
    /// itself, found through the registered root name, not to a command on the view model.
    /// </summary>
    public static readonly BindableProperty AddProfileCommandProperty =
        BindableProperty.Create(nameof(AddProfileCommand), typeof(ICommand), typeof(ProfileManagementView));

    /// <summary>
    /// Refers to this same instance once InitializeComponent has run. The list-row builders use it
    /// as the binding source for page-level paths, so it must be assigned before any template
    /// loads.
    /// </summary>
    private ContentView ProfileManagementPageRoot;

    public ICommand AddProfileCommand
    {
        get => (ICommand)GetValue(AddProfileCommandProperty);
        set => SetValue(AddProfileCommandProperty, value);
    }

    public ProfileManagementView()
    {
        // InitializeComponent runs before the view model is assigned, so every binding it creates
        // starts with no context and resolves only once BindingContext is set on the next line.
        InitializeComponent();
        // Every page-level binding goes through "BindingContext.*" paths on this view, so
        // replacing BindingContext later re-targets all cards and rows at once.
        BindingContext = ServiceHelper.GetService<ProfileManagementViewModel>();
    }

    /// <summary>
    /// Registers this view as "ProfileManagementPageRoot" in its name scope, reusing an existing
    /// NameScope if there is one. It sets StyleId only when none is set. The resources must exist
    /// before any item is realized, because the selectors and IdEqualsConverter are looked up while
    /// cards are being built. No item views are built here: each DataTemplate's LoadTemplate
    /// delegate calls back into a builder once per realized item. One selector type serves both
    /// layouts, with card templates for the column-wrapping FlexLayout and row templates for the
    /// vertical stack.
    /// </summary>
    private void InitializeComponent()
    {
        INameScope existingScope = NameScope.GetNameScope(this);
        var nameScope = existingScope as NameScope ?? new NameScope();
        NameScope.SetNameScope(this, nameScope);
        ((INameScope)nameScope).RegisterName("ProfileManagementPageRoot", this);
        if (StyleId == null)
        {
            StyleId = "ProfileManagementPageRoot";
        }
        ProfileManagementPageRoot = this;

        var resources = new ResourceDictionary();
        Resources = resources;
        resources.Add("IdEqualsConverter", new IdEqualsConverter());

        var profileTileTemplate = new DataTemplate();
        var profileTileLoader = new ProfileTileTemplateLoader
        {
            parentValues = new object[] { profileTileTemplate, resources, this },
            root = this,
            scope = nameScope
        };
        profileTileTemplate.LoadTemplate = profileTileLoader.LoadDataTemplate;
        resources.Add("ProfileTileTemplate", profileTileTemplate);

        var addProfileTileTemplate = new DataTemplate();
        var addProfileTileLoader = new AddProfileTileTemplateLoader
        {
            parentValues = new object[] { addProfileTileTemplate, resources, this },
            root = this,
            scope = nameScope
        };
        addProfileTileTemplate.LoadTemplate = addProfileTileLoader.LoadDataTemplate;
        resources.Add("AddProfileTileTemplate", addProfileTileTemplate);

        var profileListRowTemplate = new DataTemplate();
        var profileListRowLoader = new ProfileListRowTemplateLoader
        {
            parentValues = new object[] { profileListRowTemplate, resources, this },
            root = this,
            scope = nameScope
        };
        profileListRowTemplate.LoadTemplate = profileListRowLoader.LoadDataTemplate;
        resources.Add("ProfileListRowTemplate", profileListRowTemplate);

        var addProfileListRowTemplate = new DataTemplate();
        var addProfileListRowLoader = new AddProfileListRowTemplateLoader
        {
            parentValues = new object[] { addProfileListRowTemplate, resources, this },
            root = this,
            scope = nameScope
        };
        addProfileListRowTemplate.LoadTemplate = addProfileListRowLoader.LoadDataTemplate;
        resources.Add("AddProfileListRowTemplate", addProfileListRowTemplate);

        var profileTileSelector = new ProfileTileTemplateSelector
        {
            ProfileTemplate = profileTileTemplate,
            AddTemplate = addProfileTileTemplate
        };
        resources.Add("ProfileTileSelector", profileTileSelector);

        var profileListRowSelector = new ProfileTileTemplateSelector
        {
            ProfileTemplate = profileListRowTemplate,
            AddTemplate = addProfileListRowTemplate
        };
        resources.Add("ProfileListRowSelector", profileListRowSelector);

        var grid = new Grid();

        var tileLayout = new FlexLayout
        {
            Direction = FlexDirection.Column,
            Wrap = FlexWrap.Wrap,
            JustifyContent = FlexJustify.Start,
            AlignItems = FlexAlignItems.Start
        };
        tileLayout.SetBinding(VisualElement.IsVisibleProperty, new Binding("IsGridView"));
        tileLayout.SetBinding(BindableLayout.ItemsSourceProperty, new Binding("DisplayItems"));
        BindableLayout.SetItemTemplateSelector(tileLayout, profileTileSelector);
        grid.Children.Add(tileLayout);

        var listLayout = new VerticalStackLayout
        {
            Spacing = 0d
        };
        listLayout.SetBinding(VisualElement.IsVisibleProperty, new Binding("IsListView"));
        listLayout.SetBinding(BindableLayout.ItemsSourceProperty, new Binding("DisplayItems"));
        BindableLayout.SetItemTemplateSelector(listLayout, profileListRowSelector);
        grid.Children.Add(listLayout);

        Content = grid;
    }

    private sealed partial class ProfileTileTemplateLoader
    {
        internal object[] parentValues;
        internal ProfileManagementView root;
        internal NameScope scope;
        /// <summary>
        /// Builds a fresh card on each call, so realized items never share view instances.
        /// </summary>
        internal object LoadDataTemplate() => root.CreateProfileCard();
    }

    private sealed class AddProfileTileTemplateLoader
    {
        internal object[] parentValues;
        internal ProfileManagementView root;
        internal NameScope scope;
        /// <summary>
        /// Produces the dashed add card that pairs with the profile cards in the grid layout.
        /// </summary>
        internal object LoadDataTemplate() => root.LoadAddProfileTileTemplate();
    }

    private sealed class ProfileListRowTemplateLoader
    {
        internal object[] parentValues;
        internal ProfileManagementView root;
        internal NameScope scope;
        /// <summary>
        /// Row template for real profiles when the list layout is visible.
        /// </summary>
        internal object LoadDataTemplate() => root.CreateProfileItemView();
    }

    private sealed class AddProfileListRowTemplateLoader
    {
        internal object[] parentValues;
        internal ProfileManagementView root;
        internal NameScope scope;
        /// <summary>
        /// Add entry for the list layout; CreateAddProfileTile returns the horizontal dashed row,
        /// not a card.
        /// </summary>
        internal object LoadDataTemplate() => root.CreateAddProfileTile();
    }
}

    public partial class ProfileManagementView : global::Microsoft.Maui.Controls.ContentView {

        /// <summary>
        /// Layers three children in one Grid cell: profile content, the connecting overlay and the
        /// actions overlay. Later children draw on top. Page-level paths use this view as their
        /// source, while "Name", "Id" and "IsAutoStartEnabled" resolve against the item the
        /// template was realized for.
        /// </summary>
        private View CreateProfileCard() {
            var profileContent = new Grid {
                Padding = new Thickness(16),
                RowDefinitions = {
                    new RowDefinition(GridLength.Auto),
                    new RowDefinition(GridLength.Star),
                    new RowDefinition(GridLength.Auto),
                },
            };
            // While DeleteActive is true the whole content ignores touches, so tapping the card
            // cannot open the profile while the action buttons are showing.
            profileContent.SetBinding(VisualElement.InputTransparentProperty, new Binding("BindingContext.DeleteActive", source: this));

            var openGesture = new TapGestureRecognizer();
            openGesture.SetBinding(TapGestureRecognizer.CommandProperty, new Binding("BindingContext.OpenProfileCommand", source: this));
            // "." passes the item itself, so OpenProfileCommand receives the profile rather than
            // the view model.
            openGesture.SetBinding(TapGestureRecognizer.CommandParameterProperty, new Binding("."));
            profileContent.GestureRecognizers.Add(openGesture);

            var profileIcon = new Label {
                HorizontalOptions = LayoutOptions.Start,
                VerticalOptions = LayoutOptions.Start,
                FontFamily = "MaterialSymbols",
                FontSize = new OnIdiom<double> { Phone = 41, Tablet = 48, Desktop = 44 },
            };
            // The glyph is looked up once, when the card is built. A missing "Profile" key makes
            // FindStaticResource throw KeyNotFoundException, so no card could load.
            profileIcon.SetValue(Label.TextProperty, FindStaticResource("Profile"));
            // A dynamic resource, so a change to LightTextColor recolors existing cards without
            // rebuilding them.
            profileIcon.SetDynamicResource(Label.TextColorProperty, "LightTextColor");
            Grid.SetRow(profileIcon, 0);
            profileContent.Children.Add(profileIcon);

            // Auto-scaling is off and the size is 14 on every idiom, so the badge glyph keeps its
            // size whatever the system text scale is.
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
            // SetTranslation binds the text when the translation is a binding, so the label can
            // follow that source instead of being fixed at build time.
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
            // The badge appears only for items with IsAutoStartEnabled. It shares row 0 with the
            // profile icon, and End alignment keeps the two on opposite sides.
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
            // Joins two item values with " : ", so a host of "cam-host" and port 8080 reads
            // "cam-host : 8080". TailTruncation with one line cuts long hosts at the card edge.
            serverLabel.SetBinding(Label.TextProperty, new MultiBinding {
                StringFormat = "{0} : {1}",
                Bindings = { new Binding("MainServerHost"), new Binding("MainServerPort") },
            });

            var details = new VerticalStackLayout {
                Spacing = 3,
                Children = { nameLabel, serverLabel },
            };
            // Row 1 is the Star row and stays empty, so it takes the remaining height and pushes
            // the name and server lines to the bottom of the card.
            Grid.SetRow(details, 2);
            profileContent.Children.Add(details);

            // Always running; whether it can be seen depends only on the overlay's visibility.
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
            // Visibility is whatever IdEqualsConverter returns for the item's Id and the view
            // model's LoadingProfileId. That is how one card can show "Connecting" while the
            // others stay plain.
            connectingOverlay.SetBinding(VisualElement.IsVisibleProperty, new MultiBinding {
                Converter = (IMultiValueConverter)FindStaticResource("IdEqualsConverter"),
                Bindings = { new Binding("Id"), new Binding("BindingContext.LoadingProfileId", source: this) },
            });

            // The three-argument overload returns a text-and-glyph Button. List rows call the
            // two-argument overload, which returns an ImageButton instead.
            var editButton = CreateActionButton("Edit", "BindingContext.EditProfileCommand", "Edit");
            var deleteButton = CreateActionButton("Delete", "BindingContext.DeleteProfileCommand", "Delete");
            var autoStartButton = CreateActionButton("SetAutoStartProfile", "BindingContext.ToggleAutoStartCommand", "PlayCircle");
            // WordWrap lets the longer autostart caption break across lines inside its fixed-size
            // frame.
            autoStartButton.LineBreakMode = LineBreakMode.WordWrap;

            // While the item's IsAutoStartEnabled matches the trigger value, the text and glyph
            // switch to the clear/stop form. When it stops matching, the button returns to its own
            // Edit-style values set above.
            var autoStartTrigger = new DataTrigger(typeof(Button)) {
                Binding = new Binding("IsAutoStartEnabled"),
                Value = "True",
            };
            // Translate runs once here, so the setter holds whatever the extension returned when
            // the card was built.
            autoStartTrigger.Setters.Add(new Setter { Property = Button.TextProperty, Value = Translate("ClearAutoStartProfile") });
            autoStartTrigger.Setters.Add(new Setter { Property = Button.ImageSourceProperty, Value = CreateGlyphImage("StopCircle") });
            autoStartButton.Triggers.Add(autoStartTrigger);

            var actionsOverlay = new Grid {
                Children = {
                    new Border {
                        // The dim backdrop is input-transparent, so within this overlay only the
                        // three buttons respond to taps.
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
            // Shares DeleteActive with the content grid above: the overlay shows exactly when that grid
            // ignores input.
            actionsOverlay.SetBinding(VisualElement.IsVisibleProperty, new Binding("BindingContext.DeleteActive", source: this));

            // The card has a fixed size per idiom: phone 320×120, tablet 370×170, desktop 390×160.
            // The column-wrapping FlexLayout decides how many cards fit per column from these
            // sizes.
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
            card.SetDynamicResource(VisualElement.BackgroundProperty, "LightCreateColor");
            return card;
        }

        /// <summary>
        /// Binds the command by path with this view as the source, so
        /// "BindingContext.EditProfileCommand" reaches the view model while the parameter "." is
        /// the item. The text comes from a translation key, the glyph from a resource key.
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
            button.SetBinding(Button.CommandProperty, new Binding(commandPath, source: this));
            button.SetBinding(Button.CommandParameterProperty, new Binding("."));
            button.SetDynamicResource(Button.TextColorProperty, "LightTextColor");
            return button;
        }

        /// <summary>
        /// Gives each action button a coloured, rounded, fixed-size frame. The button fills it, so
        /// the frame sets the tap area: 68×48 on phone, up to 80×52 on desktop.
        /// </summary>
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

        /// <summary>
        /// Turns a resource key into a font glyph image. Because it uses FindStaticResource, an
        /// unknown key throws rather than giving an empty icon.
        /// </summary>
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
        /// An expression-bodied property, so a new value is computed on every read. iOS gets zero
        /// padding on every idiom. Elsewhere the OnIdiom converts to the current idiom's value; on
        /// a tablet, for example, that is a top padding of 8.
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
        /// On iOS the image sits above the text with spacing 6. Elsewhere tablets use -6, which
        /// pulls the text up toward the image, and phones and desktops use 3.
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
        /// Calls ProvideValue with no service provider. The result may be a plain value or a
        /// binding, and callers must handle both.
        /// </summary>
        private static object Translate(string key) {
            return new TranslationExtension { Key = key }.ProvideValue(null);
        }

        /// <summary>
        /// If the translation is a BindingBase, the property is bound so it can follow the
        /// binding's source. Otherwise the returned value is set once, for example a plain string
        /// for "Connecting".
        /// </summary>
        private static void SetTranslation(BindableObject target, BindableProperty property, string key) {
            var value = Translate(key);
            if (value is BindingBase binding)
                target.SetBinding(property, binding);
            else
                target.SetValue(property, value);
        }
    }

    /// <summary>
    /// ProfileManagementView
    /// </summary>
    public partial class ProfileManagementView : global::Microsoft.Maui.Controls.ContentView {
        
        /// <summary>
        /// Builds the dashed add card for the grid layout. Its tap binds to AddProfileCommand on
        /// the view found by the registered root name, so it invokes whatever command the host
        /// assigned to that property. When none is assigned, the tap does nothing.
        /// </summary>
        private object LoadAddProfileTileTemplate() {
            var tapGesture = new global::Microsoft.Maui.Controls.TapGestureRecognizer();
            tapGesture.SetBinding(global::Microsoft.Maui.Controls.TapGestureRecognizer.CommandProperty, new global::Microsoft.Maui.Controls.Binding(
                "AddProfileCommand",
                source: global::Microsoft.Maui.Controls.NameScopeExtensions.FindByName<global::Microsoft.Maui.Controls.ContentView>(this, "ProfileManagementPageRoot")));

            var iconLabel = new global::Microsoft.Maui.Controls.Label() {
                FontFamily = "MaterialSymbols",
                FontSize = new global::Microsoft.Maui.Controls.OnIdiom<double>() { Phone = 33, Tablet = 37, Desktop = 39 },
                Opacity = 0.75,
                HorizontalOptions = global::Microsoft.Maui.Controls.LayoutOptions.Center,
            };
            // A static lookup; a missing "AddCircle" key throws KeyNotFoundException.
            iconLabel.SetValue(global::Microsoft.Maui.Controls.Label.TextProperty, FindStaticResource("AddCircle"));
            iconLabel.SetDynamicResource(global::Microsoft.Maui.Controls.Label.TextColorProperty, "LightTextColor");

            var captionLabel = new global::Microsoft.Maui.Controls.Label() {
                FontSize = new global::Microsoft.Maui.Controls.OnIdiom<double>() { Phone = 15, Tablet = 13, Desktop = 13 },
                Opacity = 0.7,
                HorizontalTextAlignment = global::Microsoft.Maui.TextAlignment.Center,
            };
            // Uses SetValue, so even if the translation is a binding it is stored as the value
            // rather than applied as a binding.
            captionLabel.SetValue(global::Microsoft.Maui.Controls.Label.TextProperty, new global::Zenmetix.Vision.Model.Localization.TranslationExtension() {
                Key = "NewProfileTile",
            }.ProvideValue(null));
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
            // Mirrors the profile cards: in delete mode the add card ignores taps as well.
            content.SetBinding(global::Microsoft.Maui.Controls.VisualElement.InputTransparentProperty, new global::Microsoft.Maui.Controls.Binding(
                "BindingContext.DeleteActive",
                source: global::Microsoft.Maui.Controls.NameScopeExtensions.FindByName<global::Microsoft.Maui.Controls.ContentView>(this, "ProfileManagementPageRoot")));

            // "6,4" is parsed with the invariant culture. MAUI measures dash lengths in multiples
            // of StrokeThickness, so at 1.5 this draws 9-unit dashes with 6-unit gaps. The card
            // uses the same per-idiom size as the profile cards, so the wrap lines up.
            return new global::Microsoft.Maui.Controls.Border() {
                Margin = new global::Microsoft.Maui.Thickness(6),
                WidthRequest = new global::Microsoft.Maui.Controls.OnIdiom<double>() { Phone = 320, Tablet = 370, Desktop = 390 },
                HeightRequest = new global::Microsoft.Maui.Controls.OnIdiom<double>() { Phone = 120, Tablet = 170, Desktop = 160 },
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
        /// Walks from this view up the Parent chain, so the nearest dictionary holding the key
        /// wins. This view's own dictionary shadows ancestors, and ancestors shadow the
        /// application. If nothing matches, it throws KeyNotFoundException with the key.
        /// </summary>
        private object? FindStaticResource(string key) {
            for (global::Microsoft.Maui.Controls.Element? element = this; element != null; element = element.Parent) {
                // Only VisualElements are checked; other elements in the chain are passed over on
                // the way up.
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

[global::Microsoft.Maui.Controls.Xaml.XamlFilePath("Views\\ProfileManagementView.xaml")]
public partial class ProfileManagementView : global::Microsoft.Maui.Controls.ContentView
{
    /// <summary>
    /// Builds one list row per profile. A tappable area opens the profile, three action buttons
    /// show only in delete mode, and a loading overlay is stacked on top. Page-level paths use the
    /// ProfileManagementPageRoot field as their source, while item paths resolve against the row's
    /// item.
    /// </summary>
    private View CreateProfileItemView()
    {
        var card = new Border
        {
            Margin = new Thickness(0, 4),
            Stroke = new SolidColorBrush(new Color(1f, 1f, 1f, 0.2f)),
            StrokeThickness = 1,
            Padding = new Thickness(0),
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = new CornerRadius(12) }
        };
        card.SetDynamicResource(VisualElement.BackgroundProperty, "LightCreateColor");

        // Five columns: the open area spans 0–1, where the Star column takes the remaining width,
        // and the action borders sit in columns 2, 3 and 4. OnIdiomValue fixes the padding and
        // spacing for the current idiom at build time.
        var row = new Grid
        {
            Padding = OnIdiomValue(new Thickness(14, 10), new Thickness(18, 12), new Thickness(18, 14)),
            ColumnSpacing = OnIdiomValue(10d, 14d, 16d),
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Auto)
            }
        };

        var openArea = new Grid();
        // Spanning both columns makes the icon and the text area one tap target, leaving the
        // action columns outside it.
        Grid.SetColumnSpan(openArea, 2);
        var openTap = new TapGestureRecognizer();
        openTap.SetBinding(TapGestureRecognizer.CommandProperty, new Binding("BindingContext.OpenProfileCommand", source: ProfileManagementPageRoot));
        openTap.SetBinding(TapGestureRecognizer.CommandParameterProperty, new Binding("."));
        openArea.GestureRecognizers.Add(openTap);

        var header = new Grid
        {
            ColumnSpacing = OnIdiomValue(10d, 14d, 16d),
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Star)
            }
        };

        var icon = new Label
        {
            VerticalOptions = LayoutOptions.Center,
            FontFamily = "MaterialSymbols",
            FontSize = OnIdiomValue(26d, 28d, 28d)
        };
        Grid.SetColumn(icon, 0);
        // FindResource returns null for a missing key instead of throwing, so the icon would just
        // have no text.
        icon.SetValue(Label.TextProperty, FindResource("Profile"));
        icon.SetDynamicResource(Label.TextColorProperty, "LightTextColor");
        header.Children.Add(icon);

        var details = new VerticalStackLayout
        {
            Spacing = 2,
            VerticalOptions = LayoutOptions.Center
        };
        Grid.SetColumn(details, 1);

        var nameLabel = new Label
        {
            FontFamily = "OpenSansSemibold",
            FontSize = OnIdiomValue(17d, 16d, 16d),
            LineBreakMode = LineBreakMode.TailTruncation,
            MaxLines = 1
        };
        nameLabel.SetBinding(Label.TextProperty, new Binding("Name"));
        nameLabel.SetDynamicResource(Label.TextColorProperty, "LightTextColor");
        details.Children.Add(nameLabel);

        var serverLabel = new Label
        {
            FontSize = OnIdiomValue(13d, 13d, 13d),
            Opacity = 0.7,
            LineBreakMode = LineBreakMode.TailTruncation,
            MaxLines = 1
        };
        serverLabel.SetDynamicResource(Label.TextColorProperty, "LightTextColor");
        var serverBinding = new MultiBinding { StringFormat = "{0} : {1}" };
        serverBinding.Bindings.Add(new Binding("MainServerHost"));
        serverBinding.Bindings.Add(new Binding("MainServerPort"));
        serverLabel.SetBinding(Label.TextProperty, serverBinding);
        details.Children.Add(serverLabel);

        var autoStartHint = new Label
        {
            FontSize = OnIdiomValue(13d, 13d, 13d),
            LineBreakMode = LineBreakMode.TailTruncation,
            MaxLines = 1
        };
        // The text is set once without SetTranslation's binding check. It appears only when the
        // item's IsAutoStartEnabled is true.
        autoStartHint.SetValue(Label.TextProperty, Translate("AutoStartProfileHint"));
        autoStartHint.SetBinding(VisualElement.IsVisibleProperty, new Binding("IsAutoStartEnabled"));
        autoStartHint.SetDynamicResource(Label.TextColorProperty, "LightTextColor");
        details.Children.Add(autoStartHint);

        header.Children.Add(details);
        openArea.Children.Add(header);
        row.Children.Add(openArea);

        // Edit goes in column 2 and delete in column 3, each framed by CreateActionBorder with its
        // own colour.
        row.Children.Add(CreateActionBorder(2, Color.FromArgb("#F2285A64"),
            CreateActionButton("BindingContext.EditProfileCommand", "Edit")));
        row.Children.Add(CreateActionBorder(3, Color.FromArgb("#EBD17873"),
            CreateActionButton("BindingContext.DeleteProfileCommand", "Delete")));

        var autoStartButton = CreateActionButton("BindingContext.ToggleAutoStartCommand", "PlayCircle");
        // An ImageButton has no text, so this trigger swaps only the glyph: play becomes stop
        // while the item's auto-start is enabled.
        var runningTrigger = new DataTrigger(typeof(ImageButton))
        {
            Binding = new Binding("IsAutoStartEnabled"),
            Value = "True"
        };
        runningTrigger.Setters.Add(new Setter
        {
            Property = ImageButton.SourceProperty,
            Value = CreateGlyphSource("StopCircle")
        });
        autoStartButton.Triggers.Add(runningTrigger);
        row.Children.Add(CreateActionBorder(4, Color.FromArgb("#F20F6E56"), autoStartButton));

        var loadingOverlay = new Grid();
        var loadingVisibility = new MultiBinding
        {
            Converter = (IMultiValueConverter)FindResource("IdEqualsConverter")
        };
        loadingVisibility.Bindings.Add(new Binding("Id"));
        loadingVisibility.Bindings.Add(new Binding("BindingContext.LoadingProfileId", source: ProfileManagementPageRoot));
        loadingOverlay.SetBinding(VisualElement.IsVisibleProperty, loadingVisibility);

        loadingOverlay.Children.Add(new Border
        {
            BackgroundColor = new Color(0f, 0f, 0f, 0.6f),
            StrokeThickness = 0,
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = new CornerRadius(12) }
        });

        var loadingContent = new HorizontalStackLayout
        {
            HorizontalOptions = LayoutOptions.Center,
            VerticalOptions = LayoutOptions.Center,
            Spacing = 10
        };

        var spinner = new ActivityIndicator
        {
            IsRunning = true,
            WidthRequest = 18,
            HeightRequest = 18
        };
        spinner.SetDynamicResource(ActivityIndicator.ColorProperty, "LightTextColor");
        loadingContent.Children.Add(spinner);

        var loadingLabel = new Label
        {
            FontSize = 14,
            VerticalOptions = LayoutOptions.Center
        };
        loadingLabel.SetValue(Label.TextProperty, Translate("Connecting"));
        loadingLabel.SetDynamicResource(Label.TextColorProperty, "LightTextColor");
        loadingContent.Children.Add(loadingLabel);

        loadingOverlay.Children.Add(loadingContent);

        // The overlay is added after the row, so it draws over the row and covers it while a
        // profile is connecting.
        var layout = new Grid();
        layout.Children.Add(row);
        layout.Children.Add(loadingOverlay);
        card.Content = layout;
        return card;
    }

    /// <summary>
    /// Places the button in the given grid column inside a coloured frame. The frame is visible
    /// only while DeleteActive is true, which is how list rows hide their actions outside delete
    /// mode.
    /// </summary>
    private Border CreateActionBorder(int column, Color color, ImageButton button)
    {
        var border = new Border
        {
            BackgroundColor = color,
            StrokeThickness = 0,
            WidthRequest = OnIdiomValue(38d, 42d, 46d),
            HeightRequest = OnIdiomValue(40d, 42d, 46d),
            VerticalOptions = LayoutOptions.Center,
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = new CornerRadius(9) },
            Content = button
        };
        Grid.SetColumn(border, column);
        border.SetBinding(VisualElement.IsVisibleProperty, new Binding("BindingContext.DeleteActive", source: ProfileManagementPageRoot));
        return border;
    }

    /// <summary>
    /// The ImageButton fills its frame with zero minimum size, so the frame sets the button's size.
    /// Aspect.Center keeps the glyph at its own size instead of stretching it.
    /// </summary>
    private ImageButton CreateActionButton(string commandPath, string glyphKey)
    {
        var button = new ImageButton
        {
            Background = Brush.Transparent,
            BackgroundColor = Colors.Transparent,
            Padding = new Thickness(0),
            CornerRadius = 9,
            Aspect = Aspect.Center,
            MinimumHeightRequest = 0,
            MinimumWidthRequest = 0,
            HorizontalOptions = LayoutOptions.Fill,
            VerticalOptions = LayoutOptions.Fill,
            Source = CreateGlyphSource(glyphKey)
        };
        // The command path is read from the page root, so the view model's command is used, and
        // the row's item becomes the parameter.
        button.SetBinding(ImageButton.CommandProperty, new Binding(commandPath, source: ProfileManagementPageRoot));
        button.SetBinding(ImageButton.CommandParameterProperty, new Binding("."));
        return button;
    }

    /// <summary>
    /// Sized 16, 20 or 22 by idiom. On other idioms OnIdiomValue gives 0.
    /// </summary>
    private FontImageSource CreateGlyphSource(string glyphKey)
    {
        var glyph = new FontImageSource
        {
            FontFamily = "MaterialSymbols",
            FontAutoScalingEnabled = false,
            Size = OnIdiomValue(16d, 20d, 22d)
        };
        glyph.SetValue(FontImageSource.GlyphProperty, FindResource(glyphKey));
        glyph.SetDynamicResource(FontImageSource.ColorProperty, "LightTextColor");
        return glyph;
    }

    /// <summary>
    /// Checks only this view's own dictionary and then the application's, without walking parents
    /// as FindStaticResource does. A miss returns null.
    /// </summary>
    private object FindResource(string key)
    {
        if (Resources != null && Resources.TryGetValue(key, out object value))
            return value;
        if (Application.Current?.Resources != null && Application.Current.Resources.TryGetValue(key, out value))
            return value;
        return null;
    }

    /// <summary>
    /// Picks a value from the idiom at the moment of the call. For example, OnIdiomValue(38d, 42d,
    /// 46d) gives 46 on a desktop. The result is not re-evaluated if the idiom is reported
    /// differently later.
    /// </summary>
    private static T OnIdiomValue<T>(T phone, T tablet, T desktop)
    {
        if (DeviceInfo.Idiom == DeviceIdiom.Phone)
            return phone;
        if (DeviceInfo.Idiom == DeviceIdiom.Tablet)
            return tablet;
        if (DeviceInfo.Idiom == DeviceIdiom.Desktop)
            return desktop;
        // Any other idiom, such as TV, watch or unknown, gets default(T): 0 for doubles and a zero
        // Thickness, so the sizes that use it collapse.
        return default;
    }
}

public partial class ProfileManagementView
{
    /// <summary>
    /// Builds the dashed add row for the list layout. Its icon and caption sit side by side, and a
    /// tap runs the view's own AddProfileCommand.
    /// </summary>
    private View CreateAddProfileTile()
    {
        var addCommandTap = new TapGestureRecognizer();
        // Resolves to this view through the name registered in InitializeComponent, so the binding
        // reads this view's AddProfileCommand property.
        addCommandTap.SetBinding(TapGestureRecognizer.CommandProperty,
            new Binding("AddProfileCommand", source: this.FindByName<Element>("ProfileManagementPageRoot")));

        var icon = new Label
        {
            FontFamily = "MaterialSymbols",
            FontSize = new OnIdiom<double> { Phone = 23, Tablet = 24, Desktop = 24 },
            Opacity = 0.75,
            VerticalOptions = LayoutOptions.Center
        };
        icon.SetValue(Label.TextProperty, FindStaticResource("AddCircle"));
        icon.SetDynamicResource(Label.TextColorProperty, "LightTextColor");

        var caption = new Label
        {
            FontSize = new OnIdiom<double> { Phone = 16, Tablet = 14, Desktop = 14 },
            Opacity = 0.75,
            VerticalOptions = LayoutOptions.Center
        };
        // Stored as a value, so a translation that is a binding is not applied as one.
        caption.SetValue(Label.TextProperty,
            new TranslationExtension { Key = "NewProfileTile" }.ProvideValue(null));
        caption.SetDynamicResource(Label.TextColorProperty, "LightTextColor");

        var content = new HorizontalStackLayout
        {
            HorizontalOptions = LayoutOptions.Center,
            VerticalOptions = LayoutOptions.Center,
            Spacing = 8
        };
        content.Children.Add(icon);
        content.Children.Add(caption);

        var grid = new Grid
        {
            Padding = new OnIdiom<Thickness>
            {
                Phone = new Thickness(14, 12),
                Tablet = new Thickness(18, 14),
                Desktop = new Thickness(18, 16)
            }
        };
        grid.GestureRecognizers.Add(addCommandTap);
        grid.Children.Add(content);

        // The dash collection is built directly rather than parsed, and uses the same 6/4 pattern
        // as the grid add card.
        return new Border
        {
            Margin = new Thickness(0, 4),
            BackgroundColor = Colors.Transparent,
            Stroke = new SolidColorBrush(Color.FromArgb("#55FFFFFF")),
            StrokeThickness = 1.5,
            StrokeDashArray = new DoubleCollection { 6, 4 },
            Padding = new Thickness(0),
            StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(12) },
            Content = grid
        };
    }
}

/// <summary>
/// Routes AddProfileTile items to the add template and every other item to the profile template.
/// InitializeComponent creates two instances, one with card templates and one with row templates.
/// </summary>
public class ProfileTileTemplateSelector : DataTemplateSelector
{
    public DataTemplate ProfileTemplate { get; set; }
    public DataTemplate AddTemplate { get; set; }

    protected override DataTemplate OnSelectTemplate(object item, BindableObject container)
    {
        if (item is AddProfileTile)
        {
            // If AddTemplate is null, add entries fall back to the profile template instead of
            // returning no template.
            return AddTemplate ?? ProfileTemplate;
        }
        // Any other item, including null, gets the profile template.
        return ProfileTemplate;
    }
}
