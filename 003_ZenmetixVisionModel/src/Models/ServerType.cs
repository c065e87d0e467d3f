/*
 * Distinguishes the main server from the backup server of a connection.
 */
namespace Zenmetix.Vision.Model.Models;

public enum ServerType
{
    MainServer,

    BackupServer
}
