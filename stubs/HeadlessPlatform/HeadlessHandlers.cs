// Stand-in for the Windows platform host's handlers (WinUI controls), for running the app headless.
// On plain net10.0 every stock MAUI handler throws when it creates its platform view; here they get
// an empty object instead, and pages, layouts and content views get a handler that gives their
// children handlers and measures and arranges them with MAUI's own cross-platform layout. The
// application and the window get handlers whose platform element is an empty object.
using System.Reflection;
using Microsoft.Maui.Handlers;
using Microsoft.Maui.Platform;

namespace HeadlessPlatform;

/// <summary>The platform view of the headless handlers: nothing is drawn.</summary>
public sealed class HeadlessView
{
}

static class HeadlessHandlers
{
    static bool _hooked;

    /// <summary>
    /// Sets <c>ViewHandler&lt;TView, object&gt;.PlatformViewFactory</c> of every stock MAUI handler so
    /// that it creates an empty object instead of throwing.
    /// </summary>
    public static void InstallPlatformViewFactories()
    {
        lock (typeof(HeadlessHandlers))
        {
            if (_hooked)
                return;
            _hooked = true;
            var hook = typeof(HeadlessHandlers).GetMethod(nameof(Hook), BindingFlags.Static | BindingFlags.NonPublic)!;
            var seen = new HashSet<Type>();
            foreach (var assembly in new[] { typeof(ViewHandler).Assembly, typeof(Microsoft.Maui.Controls.Application).Assembly })
            {
                foreach (var type in GetTypes(assembly))
                {
                    for (var t = type; t is not null; t = t.BaseType)
                    {
                        if (t.IsGenericType && !t.ContainsGenericParameters
                            && t.GetGenericTypeDefinition() == typeof(ViewHandler<,>)
                            && t.GetGenericArguments()[1] == typeof(object)
                            && seen.Add(t))
                        {
                            hook.MakeGenericMethod(t.GetGenericArguments()[0]).Invoke(null, null);
                        }
                    }
                }
            }
        }
    }

    static void Hook<TView>() where TView : class, IView =>
        ViewHandler<TView, object>.PlatformViewFactory ??= _ => new object();

    static IEnumerable<Type> GetTypes(Assembly assembly)
    {
        try
        {
            return assembly.GetTypes();
        }
        catch (ReflectionTypeLoadException e)
        {
            return e.Types.Where(t => t is not null)!;
        }
    }

    /// <summary>Gives <paramref name="root"/> and every view below it a handler in <paramref name="context"/>.</summary>
    public static void Realize(IElement root, IMauiContext context)
    {
        if (root is IView view)
            view.ToHandler(context);
        if (root is IVisualTreeElement element)
        {
            foreach (var child in element.GetVisualChildren().ToList())
            {
                if (child is IElement childElement)
                    Realize(childElement, context);
            }
        }
    }
}

/// <summary>
/// The handler of pages (also Shell), layouts, content views, borders and scroll views: children get
/// handlers when they are added or become the content, and measure and arrange use MAUI's
/// cross-platform layout, so child frames and size changes happen as on a platform.
/// </summary>
public class HeadlessContainerHandler : ViewHandler<IView, HeadlessView>
{
    public static readonly IPropertyMapper<IView, HeadlessContainerHandler> Mapper =
        new PropertyMapper<IView, HeadlessContainerHandler>(ViewMapper)
        {
            ["Content"] = MapContent,
        };

    public static readonly CommandMapper<IView, HeadlessContainerHandler> CommandMapper =
        new(ViewCommandMapper)
        {
            ["Add"] = MapChildAdded,
            ["Insert"] = MapChildAdded,
            ["Update"] = MapChildAdded,
            ["InvalidateMeasure"] = MapInvalidateMeasure,
            ["RequestScrollTo"] = MapRequestScrollTo,
        };

    public HeadlessContainerHandler()
        : base(Mapper, CommandMapper)
    {
    }

    protected override HeadlessView CreatePlatformView() => new();

    public override Size GetDesiredSize(double widthConstraint, double heightConstraint) =>
        VirtualView is ICrossPlatformLayout layout
            ? layout.CrossPlatformMeasure(widthConstraint, heightConstraint)
            : base.GetDesiredSize(widthConstraint, heightConstraint);

    public override void PlatformArrange(Rect frame)
    {
        if (VirtualView is ICrossPlatformLayout layout)
            layout.CrossPlatformArrange(new Rect(Point.Zero, frame.Size));
    }

    static void MapContent(HeadlessContainerHandler handler, IView view)
    {
        if (handler.MauiContext is { } context && view is IContentView { PresentedContent: IView content })
        {
            HeadlessHandlers.Realize(content, context);
            HeadlessApp.Current?.RequestLayout();
        }
    }

    static void MapChildAdded(HeadlessContainerHandler handler, IView view, object? args)
    {
        if (handler.MauiContext is { } context && args is LayoutHandlerUpdate update)
        {
            HeadlessHandlers.Realize(update.View, context);
            HeadlessApp.Current?.RequestLayout();
        }
    }

    // On a platform the invalidation travels up the native tree and a layout pass follows.
    static void MapInvalidateMeasure(HeadlessContainerHandler handler, IView view, object? args) =>
        HeadlessApp.Current?.RequestLayout();

    static void MapRequestScrollTo(HeadlessContainerHandler handler, IView view, object? args)
    {
        if (view is IScrollView scrollView && args is ScrollToRequest request)
        {
            scrollView.HorizontalOffset = request.HorizontalOffset;
            scrollView.VerticalOffset = request.VerticalOffset;
            scrollView.ScrollFinished();
        }
    }
}

/// <summary>The application's handler: its platform element is an empty object.</summary>
public class HeadlessApplicationHandler : ApplicationHandler
{
    protected override object CreatePlatformElement() => new HeadlessView();
}

/// <summary>The window's handler: its page (the window's content) gets handlers when it is set.</summary>
public class HeadlessWindowHandler : WindowHandler
{
    public static readonly IPropertyMapper<IWindow, HeadlessWindowHandler> HeadlessMapper =
        new PropertyMapper<IWindow, HeadlessWindowHandler>(Mapper)
        {
            [nameof(IWindow.Content)] = MapHeadlessContent,
        };

    public HeadlessWindowHandler()
        : base(HeadlessMapper)
    {
    }

    protected override object CreatePlatformElement() => new HeadlessView();

    static void MapHeadlessContent(HeadlessWindowHandler handler, IWindow window)
    {
        if (handler.MauiContext is { } context && window.Content is { } content)
        {
            HeadlessHandlers.Realize(content, context);
            HeadlessApp.Current?.OnWindowContentChanged(window);
        }
    }
}
