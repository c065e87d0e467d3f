/*
 * Turns web view navigation payloads and connection states into loading-screen updates and
 * notifications. UrlReceived derives a status from the payload and always publishes a
 * visualisation window request. The ShowLoadingScreen overloads map a status to a LoadingMessage
 * and hand it to ShowLoadingScreenAction, which the owner assigns. Device and license problems
 * also invoke OnDeviceUnavailableAction, and an unassigned action is simply skipped.
 */
using Zenmetix.Vision.Model.AppSettings;
using Zenmetix.Vision.Model.Configuration;
using Zenmetix.Vision.Model.Logging;
using Zenmetix.Vision.Model.Messaging;
using Zenmetix.Vision.Model.Messaging.Messages;
using Zenmetix.Vision.Model.Models;
using Zenmetix.Vision.Model.Web;

namespace Zenmetix.Vision.Model.Services;

public class HandleUrlService : IHandleUrlService
{
    private readonly IMessageHub _messageHub;


    public Action? OnDeviceUnavailableAction
    {
        get;
        set;
    }

    public Action<LoadingMessage?>? ShowLoadingScreenAction
    {
        get;
        set;
    }

    public HandleUrlService(IMessageHub messageHub)
    {
        _messageHub = messageHub;
    }

    public void UrlReceived(WebViewPayload payload)
    {
        // An explicit status in the payload wins over the URL; a URL matching neither page leaves
        // the loading screen unchanged.
        if (payload.ConnectionStatus.HasValue)
        {
            ShowLoadingScreen(payload.ConnectionStatus.Value);
        }
        else if (payload.Url.Contains("login.html"))
        {
            ShowLoadingScreen(ConnectionStatus.LogIn);
        }
        else if (payload.Url.Contains("clients.html"))
        {
            ShowLoadingScreen(ConnectionStatus.DeviceAvailability);
        }

        _messageHub.Publish(new VisualisationWindowRequestedMessage(payload));
    }

    public void ShowLoadingScreen(LoadingMessage? loadingMessage)
    {
        ShowLoadingScreenAction?.Invoke(loadingMessage);
    }

    public void ShowLoadingScreen(ConnectionStatus connectionStatus)
    {
        ShowLoadingScreen(connectionStatus, []);
    }

    public void ShowLoadingScreen(ConnectionStatus connectionStatus, params string[] formatValues)
    {
        if (connectionStatus == ConnectionStatus.DeviceAvailability
            || connectionStatus == ConnectionStatus.LicenseExceeded)
        {
            OnDeviceUnavailableAction?.Invoke();
        }

        if (connectionStatus == ConnectionStatus.LoadingDone)
        {
            // Null resolves to the LoadingMessage overload, since the enum overload cannot take
            // null, so the action receives null.
            ShowLoadingScreen(null);
            return;
        }

        // The message key is the enum name, for example LogIn gives "LogIn", except CheckOut,
        // which gets an empty key.
        var messageKey = connectionStatus == ConnectionStatus.CheckOut ? "" : connectionStatus.ToString();

        ShowLoadingScreen(new LoadingMessage(messageKey, formatValues));
    }
}
