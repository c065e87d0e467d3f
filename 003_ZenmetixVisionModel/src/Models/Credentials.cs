/*
 * Immutable pair of username and password strings, set by the primary constructor.
 */
namespace Zenmetix.Vision.Model.Models;

public class Credentials(string username, string password)
{
    public string Username { get; } = username;
    public string Password { get; } = password;
}
