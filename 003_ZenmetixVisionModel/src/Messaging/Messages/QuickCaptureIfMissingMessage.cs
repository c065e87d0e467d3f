/*
 * Has no fields, so handlers get nothing beyond this type to match on.
 */
namespace Zenmetix.Vision.Model.Messaging.Messages;

public class QuickCaptureIfMissingMessage
{
}
