/*
 * Memberless message type; publishing it simply triggers the handlers registered for it.
 */
namespace Zenmetix.Vision.Model.Messaging.Messages;

public class ResetZoomMessage
{
    
}
