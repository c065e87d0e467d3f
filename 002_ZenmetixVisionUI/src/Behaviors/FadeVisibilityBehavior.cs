/*
 * Fades an attached visual element in or out whenever IsShown changes, hiding it entirely once a
 * fade-out ends. On attach, the behavior copies the element's binding context and keeps it
 * current, so bindings set on IsShown or Duration resolve against the element's data. The starting
 * state is applied at once with no animation, and only later changes animate.
 */
namespace Zenmetix.Vision.UI.Behaviors
{
    public class FadeVisibilityBehavior : Behavior<VisualElement>
    {
        // ── IsShown: drives the fade; the user can change it
        public static readonly BindableProperty IsShownProperty =
            BindableProperty.Create(
                nameof(IsShown),
                typeof(bool),
                typeof(FadeVisibilityBehavior),
                defaultValue: false,
                BindingMode.TwoWay,
                propertyChanged: OnIsShownChanged);

        public bool IsShown
        {
            get => (bool)GetValue(IsShownProperty);
            set => SetValue(IsShownProperty, value);
        }

        // ── Duration (optional)
        public static readonly BindableProperty DurationProperty =
            BindableProperty.Create(
                nameof(Duration),
                typeof(uint),
                typeof(FadeVisibilityBehavior),
                defaultValue: 200u,
                BindingMode.TwoWay);

        public uint Duration
        {
            get => (uint)GetValue(DurationProperty);
            set => SetValue(DurationProperty, value);
        }

        // ── Binding context handled by hand
        private VisualElement _target;

        /// <summary>
        /// Takes on the element's binding context and applies the current IsShown state directly to
        /// opacity and visibility.
        /// </summary>
        protected override void OnAttachedTo(VisualElement bindable)
        {
            base.OnAttachedTo(bindable);

            _target = bindable;

            bindable.BindingContextChanged += OnTargetBindingContextChanged;

            // Synchronisation
            BindingContext = bindable.BindingContext;

            // The initial state is set instantly, because the property-changed callback fires only
            // on later changes.
            bindable.Opacity = IsShown ? 1 : 0;
            bindable.IsVisible = IsShown;
        }

        protected override void OnDetachingFrom(VisualElement bindable)
        {
            base.OnDetachingFrom(bindable);

            bindable.BindingContextChanged -= OnTargetBindingContextChanged;

            // With the target cleared, any later IsShown change makes FadeAsync return without
            // touching the element.
            _target = null;
        }

        private static void OnIsShownChanged(BindableObject bindable, object oldValue, object newValue)
        {
            if (bindable is FadeVisibilityBehavior behavior && newValue is bool shown)
            {
                // The returned task is not awaited, so the callback returns while the animation is
                // still running.
                behavior.FadeAsync(shown);
            }
        }

        private void OnTargetBindingContextChanged(object sender, EventArgs e)
        {
            BindingContext = _target?.BindingContext;
        }

        private async Task FadeAsync(bool isShown)
        {
            var target = _target;

            if (target is null)
            {
                return;
            }

            if (isShown)
            {
                // Reset to transparent so a fade-in always runs the full range from 0 to 1, even
                // after a half-finished fade-out.
                target.Opacity = 0;
                target.IsVisible = true;
                await target.FadeToAsync(1, Duration);
            }
            else
            {
                await target.FadeToAsync(0, Duration);

                // IsShown may have been set back to true during the fade, for example when a hide
                // is followed by a show within the default 200 ms; re-checking keeps the shown
                // element visible.
                if (!IsShown)
                {
                    target.IsVisible = false;
                }
            }
        }
    }
}
