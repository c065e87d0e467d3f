/*
 * Carries no data, so publishing it only reaches handlers subscribed to this exact type.
 */
namespace Zenmetix.Vision.Model.Messaging.Messages;

public class ConfigurationProfileUpdatedMessage
{
}
