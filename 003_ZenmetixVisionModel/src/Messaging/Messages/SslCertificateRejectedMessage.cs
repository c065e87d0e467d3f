/*
 * Empty message type that handlers receive with nothing in it but its type.
 */
namespace Zenmetix.Vision.Model.Messaging.Messages;

public class SslCertificateRejectedMessage
{
    
}
