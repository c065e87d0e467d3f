/*
 * Carries a ServerExceptionReason for each server failure; the second constructor also wraps the
 * causing exception with a default message.
 */
namespace Zenmetix.Vision.Model.Server;

public class ServerException : Exception
{
    public ServerExceptionReason Reason { get; }

    public ServerException(ServerExceptionReason reason)
    {
        Reason = reason;
    }

    public ServerException(ServerExceptionReason reason, Exception innerException,
        string message = "See inner exception for details!") :
        base(message, innerException)
    {
        Reason = reason;
    }
}
