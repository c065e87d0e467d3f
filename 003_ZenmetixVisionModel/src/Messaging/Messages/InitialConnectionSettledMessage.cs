/*
 * Payload-free message; a subscriber receives an instance whose only content is its type.
 */
namespace Zenmetix.Vision.Model.Messaging.Messages;

public class InitialConnectionSettledMessage
{
}
