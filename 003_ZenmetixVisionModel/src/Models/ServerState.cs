/*
 * Plain holder of an active flag and a version string that starts empty.
 */
namespace Zenmetix.Vision.Model.Models;

public class ServerState
{
    public bool Active { get; set; }
    public string Version { get; set; } = string.Empty;
}
