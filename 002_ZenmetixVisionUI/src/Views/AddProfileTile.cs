/*
 * Holds one shared AddProfileTile instance, created when the class initialises.
 */
namespace Zenmetix.Vision.UI.Views
{
    public sealed class AddProfileTile
    {
        public static AddProfileTile Instance { get; } = new AddProfileTile();

        public AddProfileTile()
        {

        }
    }
}
