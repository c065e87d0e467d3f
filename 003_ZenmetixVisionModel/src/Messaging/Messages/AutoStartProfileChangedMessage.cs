/*
 * Empty message class: MessageHub matches subscribers by this type alone, without any payload.
 */
namespace Zenmetix.Vision.Model.Messaging.Messages;

public class AutoStartProfileChangedMessage
{
}
