/*
 * Data-free message; delivery depends solely on subscribers registered for this exact type.
 */
namespace Zenmetix.Vision.Model.Messaging.Messages;

public class RefreshVisuPreviewsMessage
{
}
