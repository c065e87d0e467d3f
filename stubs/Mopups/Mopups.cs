// Stand-in for the Mopups popup library (not served by any registry here). It keeps a working
// popup stack with the members the project calls; showing a popup over the window is the
// platform's part and is left to the host (see the Pushed event).
using Mopups.Animations;
using Mopups.Enums;
using Mopups.Events;
using Mopups.Interfaces;
using Mopups.Pages;
using Mopups.Services;

namespace Mopups.Enums
{
    public enum MoveAnimationOptions
    {
        Center,
        Left,
        Right,
        Top,
        Bottom
    }
}

namespace Mopups.Animations
{
    /// <summary>Stand-in: the settings of a popup's scale animation, settable from XAML.</summary>
    public class ScaleAnimation
    {
        public uint DurationIn { get; set; } = 200;
        public uint DurationOut { get; set; } = 200;
        public Easing EasingIn { get; set; } = Easing.Linear;
        public Easing EasingOut { get; set; } = Easing.Linear;
        public MoveAnimationOptions PositionIn { get; set; } = MoveAnimationOptions.Center;
        public MoveAnimationOptions PositionOut { get; set; } = MoveAnimationOptions.Center;
        public double ScaleIn { get; set; } = 0.8;
        public double ScaleOut { get; set; } = 0.8;
    }
}

namespace Mopups.Pages
{
    /// <summary>Stand-in: a page shown above the current page by the popup stack.</summary>
    public class PopupPage : ContentPage
    {
        public static readonly BindableProperty HasSystemPaddingProperty =
            BindableProperty.Create(nameof(HasSystemPadding), typeof(bool), typeof(PopupPage), true);

        public static readonly BindableProperty CloseWhenBackgroundIsClickedProperty =
            BindableProperty.Create(nameof(CloseWhenBackgroundIsClicked), typeof(bool), typeof(PopupPage), true);

        public static readonly BindableProperty BackgroundInputTransparentProperty =
            BindableProperty.Create(nameof(BackgroundInputTransparent), typeof(bool), typeof(PopupPage), false);

        public static readonly BindableProperty AnimationProperty =
            BindableProperty.Create(nameof(Animation), typeof(ScaleAnimation), typeof(PopupPage));

        public bool HasSystemPadding
        {
            get => (bool)GetValue(HasSystemPaddingProperty);
            set => SetValue(HasSystemPaddingProperty, value);
        }

        public bool CloseWhenBackgroundIsClicked
        {
            get => (bool)GetValue(CloseWhenBackgroundIsClickedProperty);
            set => SetValue(CloseWhenBackgroundIsClickedProperty, value);
        }

        public bool BackgroundInputTransparent
        {
            get => (bool)GetValue(BackgroundInputTransparentProperty);
            set => SetValue(BackgroundInputTransparentProperty, value);
        }

        public ScaleAnimation? Animation
        {
            get => (ScaleAnimation?)GetValue(AnimationProperty);
            set => SetValue(AnimationProperty, value);
        }

        /// <summary>Called when the dimmed background is tapped; true closes the popup.</summary>
        protected virtual bool OnBackgroundClicked() => CloseWhenBackgroundIsClicked;

        /// <summary>A tap on the background, as the platform reports it.</summary>
        public async Task SendBackgroundClick()
        {
            if (OnBackgroundClicked() && MopupService.Instance.PopupStack.Contains(this))
            {
                await MopupService.Instance.RemovePageAsync(this);
            }
        }
    }
}

namespace Mopups.Events
{
    public class PopupNavigationEventArgs : EventArgs
    {
        public PopupNavigationEventArgs(PopupPage page, bool isAnimated)
        {
            Page = page;
            IsAnimated = isAnimated;
        }

        public PopupPage Page { get; }

        public bool IsAnimated { get; }
    }
}

namespace Mopups.Interfaces
{
    public interface IPopupNavigation
    {
        event EventHandler<PopupNavigationEventArgs>? Pushed;

        event EventHandler<PopupNavigationEventArgs>? Popped;

        IReadOnlyList<PopupPage> PopupStack { get; }

        Task PushAsync(PopupPage page, bool animate = true);

        Task PopAsync(bool animate = true);

        Task PopAllAsync(bool animate = true);

        Task RemovePageAsync(PopupPage page, bool animate = true);
    }
}

namespace Mopups.Services
{
    /// <summary>Stand-in: the popup stack, one for the application.</summary>
    public class MopupService : IPopupNavigation
    {
        private readonly List<PopupPage> _stack = new();

        public static IPopupNavigation Instance { get; } = new MopupService();

        public event EventHandler<PopupNavigationEventArgs>? Pushed;

        public event EventHandler<PopupNavigationEventArgs>? Popped;

        public IReadOnlyList<PopupPage> PopupStack
        {
            get
            {
                lock (_stack)
                {
                    return _stack.ToList();
                }
            }
        }

        public Task PushAsync(PopupPage page, bool animate = true)
        {
            lock (_stack)
            {
                if (_stack.Contains(page))
                {
                    throw new InvalidOperationException("The page has been pushed already.");
                }

                _stack.Add(page);
            }

            page.Parent ??= Application.Current;
            ((IPageController)page).SendAppearing();
            Pushed?.Invoke(this, new PopupNavigationEventArgs(page, animate));
            // The task is already complete, and animate only travels in the event; the Mopups
            // library awaits the popup's platform display and animation before its task completes.
            return Task.CompletedTask;
        }

        public Task PopAsync(bool animate = true)
        {
            PopupPage page;
            lock (_stack)
            {
                if (_stack.Count == 0)
                {
                    throw new InvalidOperationException("No popup to pop.");
                }

                page = _stack[^1];
            }

            return RemovePageAsync(page, animate);
        }

        public async Task PopAllAsync(bool animate = true)
        {
            foreach (var page in PopupStack.Reverse())
            {
                await RemovePageAsync(page, animate);
            }
        }

        public Task RemovePageAsync(PopupPage page, bool animate = true)
        {
            lock (_stack)
            {
                if (!_stack.Remove(page))
                {
                    throw new InvalidOperationException("The page is not in the popup stack.");
                }
            }

            ((IPageController)page).SendDisappearing();
            if (ReferenceEquals(page.Parent, Application.Current))
            {
                page.Parent = null;
            }

            Popped?.Invoke(this, new PopupNavigationEventArgs(page, animate));
            return Task.CompletedTask;
        }
    }
}

namespace Mopups.Hosting
{
    public static class AppHostBuilderExtensions
    {
        /// <summary>Registers nothing: the stand-in's popup stack needs no platform set-up.</summary>
        public static MauiAppBuilder ConfigureMopups(this MauiAppBuilder builder) => builder;
    }
}
