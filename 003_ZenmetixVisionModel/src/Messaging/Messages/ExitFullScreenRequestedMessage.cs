/*
 * Empty marker type; its only information is its type, which MessageHub uses for matching.
 */
namespace Zenmetix.Vision.Model.Messaging.Messages;

public class ExitFullScreenRequestedMessage
{
    
}
