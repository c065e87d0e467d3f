// Stand-in for the CommunityToolkit.Maui library: EventToCommandBehavior.
using System.Reflection;
using System.Windows.Input;

namespace CommunityToolkit.Maui.Behaviors;

/// <summary>
/// Runs <see cref="Command"/> each time the event named by <see cref="EventName"/> is raised on the
/// element the behavior is attached to. The event is found by reflection, so any event of the
/// element works (e.g. Page.Appearing, Page.NavigatedTo). The behavior's BindingContext follows the
/// element's, so <c>Command="{Binding SomeCommand}"</c> binds against the element's view model.
/// </summary>
public class EventToCommandBehavior : Behavior<VisualElement>
{
    public static readonly BindableProperty EventNameProperty = BindableProperty.Create(
        nameof(EventName), typeof(string), typeof(EventToCommandBehavior), null,
        propertyChanged: (b, _, _) => ((EventToCommandBehavior)b).Resubscribe());

    public static readonly BindableProperty CommandProperty = BindableProperty.Create(
        nameof(Command), typeof(ICommand), typeof(EventToCommandBehavior));

    private static readonly MethodInfo HandlerMethod =
        typeof(EventToCommandBehavior).GetMethod(nameof(OnEventRaised), BindingFlags.Instance | BindingFlags.NonPublic)!;

    private VisualElement? _element;
    private EventInfo? _event;
    private Delegate? _handler;

    /// <summary>Name of the associated element's event to listen to.</summary>
    public string? EventName
    {
        get => (string?)GetValue(EventNameProperty);
        set => SetValue(EventNameProperty, value);
    }

    /// <summary>Command executed (with a null parameter) when the event is raised.</summary>
    public ICommand? Command
    {
        get => (ICommand?)GetValue(CommandProperty);
        set => SetValue(CommandProperty, value);
    }

    protected override void OnAttachedTo(VisualElement bindable)
    {
        base.OnAttachedTo(bindable);
        _element = bindable;
        BindingContext = bindable.BindingContext;
        bindable.BindingContextChanged += OnElementBindingContextChanged;
        Subscribe();
    }

    protected override void OnDetachingFrom(VisualElement bindable)
    {
        Unsubscribe();
        bindable.BindingContextChanged -= OnElementBindingContextChanged;
        BindingContext = null;
        _element = null;
        base.OnDetachingFrom(bindable);
    }

    private void OnElementBindingContextChanged(object? sender, EventArgs e) =>
        BindingContext = _element?.BindingContext;

    private void Resubscribe()
    {
        Unsubscribe();
        Subscribe();
    }

    private void Subscribe()
    {
        if (_element is null || string.IsNullOrWhiteSpace(EventName))
        {
            return;
        }

        var eventInfo = _element.GetType().GetRuntimeEvent(EventName)
            ?? throw new ArgumentException($"EventToCommandBehavior: {_element.GetType().Name} has no event named '{EventName}'.");
        // The handler method takes (object?, object?), which binds to any (object sender, TArgs e) delegate
        // whose TArgs is a reference type.
        var handler = Delegate.CreateDelegate(eventInfo.EventHandlerType!, this, HandlerMethod);
        eventInfo.AddEventHandler(_element, handler);
        _event = eventInfo;
        _handler = handler;
    }

    private void Unsubscribe()
    {
        if (_element is not null && _event is not null && _handler is not null)
        {
            _event.RemoveEventHandler(_element, _handler);
        }
        _event = null;
        _handler = null;
    }

    private void OnEventRaised(object? sender, object? eventArgs)
    {
        var command = Command;
        if (command is not null && command.CanExecute(null))
        {
            command.Execute(null);
        }
    }
}
