/*
 * Plain holder of a redundancy flag and two server address strings, both empty by default.
 */
namespace Zenmetix.Vision.Model.Models;

public class MainBackupConfig
{
    public bool RedundancyEnabled { get; set; }
    public string MainServerIp { get; set; } = "";
    public string BackupServerIp { get; set; } = "";
}
