using CommunityToolkit.Maui.Views;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Internals;
using Microsoft.Maui.Layouts;
using Zenmetix.Vision.Model.Converters;
using Zenmetix.Vision.Model.Services;
using Zenmetix.Vision.UI.ViewModels;
using System.Windows.Input;

namespace Zenmetix.Vision.UI.Views;

public partial class ProfileManagementView : ContentView
{
    /// <summary>
    /// Bindable so a hosting page can bind its own command.
    /// </summary>
    public static readonly BindableProperty AddProfileCommandProperty =
        BindableProperty.Create(nameof(AddProfileCommand), typeof(ICommand), typeof(ProfileManagementView));

    private ContentView ProfileManagementPageRoot;

    public ICommand AddProfileCommand
    {
        get => (ICommand)GetValue(AddProfileCommandProperty);
        set => SetValue(AddProfileCommandProperty, value);
    }

    public ProfileManagementView()
    {
        InitializeComponent();
        // The view model replaces any BindingContext set before construction, so callers cannot
        // supply their own.
        BindingContext = ServiceHelper.GetService<ProfileManagementViewModel>();
    }

    /// <summary>
    /// Both layouts bind to DisplayItems and are stacked in one Grid, so only the IsGridView and
    /// IsListView flags decide which shows; if both are true they overlap.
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
    }
}
