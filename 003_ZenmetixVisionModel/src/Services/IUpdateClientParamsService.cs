/*
 * Sends the client's view-port size; note height comes before width.
 */
namespace Zenmetix.Vision.Model.Services;

public interface IUpdateClientParamsService
{
    void UpdateClientParams(int viewPortHeight, int viewPortWidth);
}
