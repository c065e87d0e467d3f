/*
 * Shows alerts with one button, or with accept and cancel buttons returning the choice.
 */
using System.Threading.Tasks;

namespace Zenmetix.Vision.Model.Services;

public interface IDialogService
{
    Task DisplayAlertAsync(string title, string message, string accept);

    Task<bool> DisplayAlertAsync(string title, string message, string accept, string cancel);
}
