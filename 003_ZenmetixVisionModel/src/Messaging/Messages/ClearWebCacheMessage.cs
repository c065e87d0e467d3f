/*
 * Message with one flag, ShowMessage, which stays true unless the sender clears it.
 */
namespace Zenmetix.Vision.Model.Messaging.Messages;

public class ClearWebCacheMessage
{
    public bool ShowMessage { get; set; } = true;
}
