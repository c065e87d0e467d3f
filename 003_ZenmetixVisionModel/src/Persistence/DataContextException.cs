/*
 * Exception type with the three standard constructors, used by SqliteDataContext to wrap SQLite
 * failures with a message and the inner exception.
 */
namespace Zenmetix.Vision.Model.Persistence;

public class DataContextException : Exception
{
    public DataContextException()
    {
    }

    public DataContextException(string message) : base(message)
    {
    }

    public DataContextException(string message, Exception innerException) : base(message, innerException)
    {
    }
}
