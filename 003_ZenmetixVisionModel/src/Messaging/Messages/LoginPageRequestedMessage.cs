/*
 * Empty message class whose type alone selects which subscribed handlers run.
 */
namespace Zenmetix.Vision.Model.Messaging.Messages;

public class LoginPageRequestedMessage
{
}
