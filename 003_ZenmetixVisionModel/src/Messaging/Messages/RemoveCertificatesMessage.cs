/*
 * Carries no payload, so only handlers subscribed to this type are invoked.
 */
namespace Zenmetix.Vision.Model.Messaging.Messages;

public class RemoveCertificatesMessage
{
    
}
