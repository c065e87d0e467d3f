/*
 * Immutable message carrying a single Enabled flag, which the primary constructor sets.
 */
namespace Zenmetix.Vision.Model.Messaging.Messages;

public class SetVisuBlurMessage(bool enabled)
{
    public bool Enabled { get; } = enabled;
}
