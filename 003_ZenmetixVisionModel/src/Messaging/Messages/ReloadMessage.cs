/*
 * Empty marker message whose type is the only thing MessageHub compares.
 */
namespace Zenmetix.Vision.Model.Messaging.Messages;

public class ReloadMessage
{
}
