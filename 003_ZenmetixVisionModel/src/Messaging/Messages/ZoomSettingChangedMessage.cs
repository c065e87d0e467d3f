/*
 * Mutable message carrying one flag, IsZoomEnabled, which defaults to false.
 */
namespace Zenmetix.Vision.Model.Messaging.Messages;

public class ZoomSettingChangedMessage
{
    public bool IsZoomEnabled { get; set; }
}
