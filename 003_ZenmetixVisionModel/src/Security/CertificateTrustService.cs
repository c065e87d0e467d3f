using System.Security.Cryptography.X509Certificates;

namespace Zenmetix.Vision.Model.Security;

using Configuration;



using Localization;
using Messaging;
using Messaging.Messages;

using Microsoft.Extensions.Logging;

using Persistence;
using Services;
using Settings;

public class CertificateTrustService : ICertificateTrustService {
    private static readonly object _lock = new();

    private static readonly Dictionary<string, Task<bool?>> _pendingDecisions = [];

    private static readonly Dictionary<string, Task> _pendingMismatchAlerts = [];

    private static readonly HashSet<string> _rejectedFingerprints = [];

    private static int _interactiveScopeCount;

    private static string _interactiveScopeHost;

    private static int _oneShotPromptArmed;

    private static string _oneShotPromptHost;

    private readonly ICertificateStore _store;

    private readonly ISettingsStore _settingsStore;

    private readonly IDialogService _dialogService;

    private readonly ITranslationProvider _translationProvider;

    private readonly IMessageHub _messageHub;

    private readonly IConfigurationProfileProvider _profileProvider;

    private readonly ILogger _logger;

    public CertificateTrustService(
        ICertificateStore store,
        ISettingsStore settingsStore,
        IDialogService dialogService,
        ITranslationProvider translationProvider,
        IMessageHub messageHub,
        IConfigurationProfileProvider profileProvider,
        ILogger<CertificateTrustService> logger) {

        _store = store;
        _settingsStore = settingsStore;
        _dialogService = dialogService;
        _translationProvider = translationProvider;
        _messageHub = messageHub;
        _profileProvider = profileProvider;
        _logger = logger;

        //restore persisted rejected fingerprints
        LoadPersistedRejections();

        messageHub.Subscribe<RemoveCertificatesMessage>( _ =>
        {
            ClearPendingDecisions();
        });
    }

    private void LoadPersistedRejections() {
        var settings = _settingsStore.Get();
        var rejected = settings.RejectedCertificates;
        if (rejected == null) return;

        lock (_lock) {
            foreach (var key in rejected) {
                if (!string.IsNullOrEmpty(key))
                    _rejectedFingerprints.Add(key);
            }
        }
    }

    private void PersistRejections() {
        List<string> snapshot;
        lock (_lock) {
            snapshot = _rejectedFingerprints.ToList();
        }

        var settings = _settingsStore.Get();
        settings.RejectedCertificates = snapshot;
        _settingsStore.Save(settings);
    }

    /// <summary>True when at least one fingerprint for the host was refused by the user before.</summary>
    public bool IsHostRejected(string host) {
        if (string.IsNullOrEmpty(host)) return false;
        var prefix = host + "|";
        lock (_lock) {
            foreach (var key in _rejectedFingerprints) {
                if (key.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) return true;
            }
        }
        return false;
    }

    public bool ValidateSync(string host, X509Certificate2 certificate) {
        try {
            return ValidateAsync(host, certificate.Thumbprint).ConfigureAwait(false).GetAwaiter().GetResult();
        }
        catch {
            return false;
        }
    }

    public async Task<bool> ValidateAsync(string host, string fingerPrint) {
        var settings = _settingsStore.Get();

        if (settings.ByodMode) { return true; }
        if (string.IsNullOrEmpty(host) || string.IsNullOrEmpty(fingerPrint)) { return false; }

        if (await _store.CertificateExists(host)) {
            if (await _store.CertificateIsValid(host, fingerPrint)) {
                return true;
            }

            _logger.LogWarning("The TLS certificate of {Host} changed, the stored fingerprint does not match {FingerPrint}", host, fingerPrint);

            if (IsHostInContext(host)) {
                await GetOrShowMismatchAlertAsync(host, fingerPrint);
            }
            return false;
        }

        if (!IsHostInContext(host)) { return false; }

        string key = host + "|" + fingerPrint;
        bool isOwner = false;
        Task<bool?> dialogTask;

        lock (_lock) {
            if (!_pendingDecisions.TryGetValue(key, out dialogTask)) {
                // Refused before: do not raise more pop-ups
                if (_rejectedFingerprints.Contains(key)) {
                    dialogTask = null;
                } else if (!settings.AcceptUnknownCertificates) {
                    dialogTask = null;
                } else {
                    bool scopeAllowsPrompt = Volatile.Read(ref _interactiveScopeCount) > 0
                        && HostMatches(_interactiveScopeHost, host);

                    bool oneShotAllowsPrompt = Volatile.Read(ref _oneShotPromptArmed) == 1
                        && HostMatches(_oneShotPromptHost, host)
                        && IsVisualisationPageCurrent();

                    if (scopeAllowsPrompt || oneShotAllowsPrompt) {
                        if (oneShotAllowsPrompt) {
                            Interlocked.Exchange(ref _oneShotPromptArmed, 0);
                        }
                        dialogTask = StartDialogTaskUnlocked(host, fingerPrint, key);
                        isOwner = true;
                    } else {
                        dialogTask = null;
                    }
                }
            }
        } // release lock before awaiting

        if (dialogTask == null) {
            _messageHub.Publish(new SslCertificateRejectedMessage());
            return false;
        }

        // Wait for the user's decision without holding the lock; null: nobody was asked
        bool? trusted = await dialogTask;

        if (isOwner) {
            if (trusted == true) {
                _logger.LogInformation("The user trusted the TLS certificate {FingerPrint} of {Host}", fingerPrint, host);
                await _store.SaveCertificate(host, fingerPrint);
            } else if (trusted == null) {
                // Not a refusal: nothing is kept, so a later check asks again
                lock (_lock) {
                    if (_pendingDecisions.GetValueOrDefault(key) == dialogTask) _pendingDecisions.Remove(key);
                }

                _messageHub.Publish(new SslCertificateRejectedMessage());
            } else {
                _logger.LogWarning("The user rejected the TLS certificate {FingerPrint} of {Host}", fingerPrint, host);
                lock (_lock) {
                    _rejectedFingerprints.Add(key);
                }

                PersistRejections();

                _messageHub.Publish(new SslCertificateRejectedMessage());
            }
        }

        return trusted == true;
    }

    private bool IsHostInContext(string host) {
        lock (_lock) {
            if (_interactiveScopeCount > 0 && HostMatches(_interactiveScopeHost, host)) { return true; }
            if (_oneShotPromptArmed == 1 && HostMatches(_oneShotPromptHost, host)) { return true; }
        }
        return HostMatches(_profileProvider.GetCurrent()?.MainServerHost, host);
    }

    private static bool HostMatches(string expected, string actual) {
        return !string.IsNullOrEmpty(expected) && string.Equals(expected, actual, StringComparison.OrdinalIgnoreCase);
    }

    private Task<bool?> StartDialogTaskUnlocked(string host, string fingerPrint, string key) {
        var dialogTask = MainThread.InvokeOnMainThreadAsync<bool?>(async () => {
            // Defer the prompt while the native window/XAML stack is not ready yet.
            if (!IsUiReady()) {
                lock (_lock) {
                    _pendingDecisions.Remove(key);
                }
                return null;
            }

            try {
                return await _dialogService.DisplayAlertAsync(
                    _translationProvider.GetValue("Certificate"),
                    string.Format(_translationProvider.GetValue("CertificateTrustQuestion"), host, fingerPrint),
                    _translationProvider.GetValue("Yes"),
                    _translationProvider.GetValue("No"));
            }
            catch {
                lock (_lock) {
                    _pendingDecisions.Remove(key);
                }
                return null;
            }
        });

        _pendingDecisions[key] = dialogTask;
        return dialogTask;
    }

    private static bool IsUiReady() {
        var app = Application.Current;
        if (app is null) return false;

        var window = app.Windows.FirstOrDefault();
        if (window?.Handler is null) return false;

        var page = window.Page;
        if (page?.Handler?.PlatformView is null) return false;

#if WINDOWS
        // On WinUI the page's native element must already be attached to a visual tree.
        if (page.Handler.PlatformView is Microsoft.UI.Xaml.FrameworkElement { XamlRoot: null }) return false;
#endif

        return true;
    }

    private static bool IsVisualisationPageCurrent() {
        try {
            var app = Application.Current;
            var page = app?.Windows.FirstOrDefault()?.Page;
            while (page is Shell shell) {
                page = shell.CurrentPage;
            }

            return page?.GetType().Name == "VisualisationPage";
        }
        catch {
            return false;
        }
    }

    private Task GetOrShowMismatchAlertAsync(string host, string fingerPrint) {
        string key = host + "|" + fingerPrint;
        lock (_lock) {
            if (_pendingMismatchAlerts.TryGetValue(key, out var alert)) {
                return alert;
            }

            var alertTask = MainThread.InvokeOnMainThreadAsync(async () => {
                if (!IsUiReady()) {
                    lock (_lock) {
                        _pendingMismatchAlerts.Remove(key);
                    }
                    return;
                }

                try {
                    await _dialogService.DisplayAlertAsync(
                        _translationProvider.GetValue("Certificate"),
                        string.Format(_translationProvider.GetValue("CertificateMismatchMessage"), host, fingerPrint),
                        _translationProvider.GetValue("Cancel"));
                }
                catch {
                    lock (_lock) {
                        _pendingMismatchAlerts.Remove(key);
                    }
                }
            });

            _pendingMismatchAlerts[key] = alertTask;
            return alertTask;
        }
    }

    public void ClearPendingDecisions() {
        _logger.LogInformation("All stored TLS certificate decisions were cleared");
        lock (_lock) {
            _pendingDecisions.Clear();
            _pendingMismatchAlerts.Clear();
            _rejectedFingerprints.Clear();
        }
        PersistRejections();
    }

    public IDisposable EnableInteractivePrompt(string host) {
        lock (_lock) {
            _interactiveScopeHost = host;
            Interlocked.Increment(ref _interactiveScopeCount);
        }
        return new InteractiveScope();
    }

    public void ArmOneShotPrompt(string host) {
        lock (_lock) {
            _oneShotPromptHost = host;
            Interlocked.Exchange(ref _oneShotPromptArmed, 1);
        }
    }

    public void DisarmOneShotPrompt() {
        lock (_lock) {
            Interlocked.Exchange(ref _oneShotPromptArmed, 0);
            _oneShotPromptHost = null;
        }
    }

    private sealed class InteractiveScope : IDisposable {
        private int _disposed;

        public void Dispose() {
            if (Interlocked.Exchange(ref _disposed, 1) != 0) return;

            lock (_lock) {
                if (Interlocked.Decrement(ref _interactiveScopeCount) <= 0) {
                    _interactiveScopeHost = null;
                }
            }
        }
    }
}
