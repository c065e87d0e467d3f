/*
 * Orientation choices: follow the sensor, or lock to portrait or landscape.
 */
namespace Zenmetix.Vision.Model.Models;

public enum DeviceOrientation
{
    Sensor,

    Portrait,

    Landscape
}
