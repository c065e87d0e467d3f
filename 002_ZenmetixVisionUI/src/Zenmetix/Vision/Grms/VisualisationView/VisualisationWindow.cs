/*
 * Wraps a WebView that fills its layout and carries a cookie container plus three caller-supplied
 * callbacks for clearing cache, reloading and removing certificates. Callers assign the callbacks
 * through the Set methods or the properties directly, and nothing in this class invokes them.
 * Setting CookieContainer raises a property-changed notification so bound listeners see the new
 * container.
 */
using Zenmetix.Vision.UI.Views;
using System;
using System.Net;

namespace Zenmetix.Vision.Grms.VisualisationView
{
    public class VisualisationWindow : WebView
    {
        private CookieContainer _cookieContainer;

        public static readonly BindableProperty CookieContainerProperty =
            BindableProperty.Create(
                nameof(CookieContainer),
                typeof(CookieContainer),
                typeof(VisualisationWindow),
                default(CookieContainer),
                BindingMode.OneWay
            );

        public VisualisationPage VisualisationView { get; set; }

        public Action ClearCacheAction { get; set; }

        public Action ReloadAction { get; set; }

        /// <summary>
        /// Yields an empty string rather than null when Source is unset or is not a URL source, so
        /// callers can compare it without a null check.
        /// </summary>
        public string Url => (Source as UrlWebViewSource)?.Url ?? "";

        public Action RemoveCertificatesAction { get; set; }

        public CookieContainer CookieContainer
        {
            get => _cookieContainer;
            set
            {
                _cookieContainer = value;
                OnPropertyChanged(nameof(CookieContainer));
            }
        }

        public VisualisationWindow(VisualisationPage visualisationView)
        {
            VisualisationView = visualisationView;
            VerticalOptions = LayoutOptions.Fill;
            HorizontalOptions = LayoutOptions.Fill;
        }

        /// <summary>
        /// Chains to the first constructor for page and layout setup, then assigns through the
        /// property so the change notification fires.
        /// </summary>
        public VisualisationWindow(VisualisationPage visualisationView, CookieContainer cookieContainer) : this(visualisationView)
        {
            CookieContainer = cookieContainer;
        }

        public void RaiseLoginPageRequestedMessage()
        {
        }

        public void SetClearCacheAction(Action action)
        {
            ClearCacheAction = action;
        }

        public void SetReloadAction(Action action)
        {
            ReloadAction = action;
        }

        public void SetRemoveCertificatesAction(Action action)
        {
            RemoveCertificatesAction = action;
        }
        public async Task CertificateMismatchAlertAsync(string host, string fingerPrint)
        {
            
        }
    }
}
