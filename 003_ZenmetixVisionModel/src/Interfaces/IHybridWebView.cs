/*
 * Contract for a web view control that extends the MAUI IWebView with the services a hosted
 * visualisation page needs: dialogs, translation, messaging, cookies, URL handling, health checks,
 * versions, persistence, navigation and profile access. Besides these properties, it exposes
 * events the control raises, such as source changes, JavaScript actions and requests to evaluate
 * script or reset zoom. It also has setter methods through which host code injects callbacks for
 * clearing the cache, reloading and removing certificates.
 */
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Zenmetix.Vision.Model.Configuration;
using Zenmetix.Vision.Model.Constants;
using Zenmetix.Vision.Model.Controls.Events;
using Zenmetix.Vision.Model.Localization;
using Zenmetix.Vision.Model.Messaging;
using Zenmetix.Vision.Model.Persistence;
using Zenmetix.Vision.Model.Security;
using Zenmetix.Vision.Model.Services;
using System;
using System.Net;
using System.Threading.Tasks;

namespace Zenmetix.Vision.Model.Interfaces
{
    public interface IHybridWebView : IWebView
    {
        VisualisationWindowIdentifier Identifier { get; set; }

        IDialogService PageDialogService { get; }

        ITranslationProvider TranslationProvider { get; }

        IMessageHub MessageHub { get; }

        CookieContainer CookieContainer { get; }

        IHandleUrlService HandleUrlService { get; }

        IServerHealthCheckService ServerHealthCheckService { get; }

        IVersionService VersionService { get; }

        string Url { get; }

        VisuService VisuService { get; }

        IDataContext DataContext { get; }

        IPwdNavigationService PwdNavigationService { get; }

        IConfigurationProfileProvider ConfigurationProfileProvider { get; }

        /// <summary>
        /// Declared with new, so this Source hides the one inherited from IWebView when the control
        /// is used through this interface.
        /// </summary>
        new WebViewSource Source { get; set; }

        bool IsZoomEnabled { get; set; }

        event EventHandler<SourceChangedEventArgs> SourceChanged;

        event EventHandler<JavaScriptActionEventArgs> JavaScriptAction;

        event EventHandler<EvaluateJavaScriptAsyncRequest> RequestEvaluateJavaScript;

        event EventHandler RequestZoomReset;

        void RaiseLoginPageRequestedMessage();

        Task CertificateMismatchAlert(string host, string fingerprint);

        Task<bool> CertificateAlertAsync(string host, string fingerprint);

        Task CertificateMismatchAlertAsync(string host, string fingerPrint);

        void SetRemoveCertificatesAction(Action action);

        void Refresh();

        /// <summary>
        /// The request object is the same type carried by the RequestEvaluateJavaScript event.
        /// </summary>
        Task EvaluateJavaScriptAsync(EvaluateJavaScriptAsyncRequest request);

        void SetClearCacheAction(Action action);

        void SetReloadAction(Action action);

        void Cleanup();

        void InvokeAction(string data);
    }
}
