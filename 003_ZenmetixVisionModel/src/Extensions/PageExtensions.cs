/*
 * Reports whether a page is shown modally by checking whether its parent is on the page's modal
 * stack; any exception is logged and counts as not modal.
 */
using Microsoft.Extensions.Logging;
using Zenmetix.Vision.Model.Services;

namespace Zenmetix.Vision.Model.Extensions;

public static class PageExtensions
{
    public static bool IsModal(this Page page)
    {
        try
        {
            var parent = page.Parent;

            foreach (var modalPage in page.Navigation.ModalStack)
            {
                if (modalPage == parent)
                    return true;
            }
        }
        catch (Exception e)
        {
            ServiceHelper.GetService<ILogger<Page>>()?.LogError(e, "Unable to determine the current page");
        }

        return false;
    }
}
