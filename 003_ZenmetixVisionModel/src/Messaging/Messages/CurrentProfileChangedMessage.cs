/*
 * Has no members, so handlers learn nothing beyond the fact that it was published.
 */
namespace Zenmetix.Vision.Model.Messaging.Messages;

public class CurrentProfileChangedMessage
{
}
