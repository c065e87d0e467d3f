/*
 * Handles URLs arriving from the web view and shows loading screens from a message or a connection
 * status with format values; host code supplies callbacks for device unavailability and display.
 */
using System;
using Zenmetix.Vision.Model.Messaging.Messages;
using Zenmetix.Vision.Model.Models;
using Zenmetix.Vision.Model.Web;

namespace Zenmetix.Vision.Model.Services;

public interface IHandleUrlService
{
    Action OnDeviceUnavailableAction { get; set; }

    Action<LoadingMessage> ShowLoadingScreenAction { set; }

    void UrlReceived(WebViewPayload payload);

    void ShowLoadingScreen(LoadingMessage loadingMessage);

    void ShowLoadingScreen(ConnectionStatus connectionStatus);

    void ShowLoadingScreen(ConnectionStatus connectionStatus, params string[] formatValues);
}
