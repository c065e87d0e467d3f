/*
 * Finds the page on screen in the first window. For a flyout it looks at the detail's navigation,
 * taking the top modal page or else the top of the navigation stack. It can then report whether
 * that page is modal.
 */
using Zenmetix.Vision.Model.Extensions;

namespace Zenmetix.Vision.Model.Helpers;

public static class PageHelpers
{
    public static Page? GetCurrentPage()
    {
        var page = Microsoft.Maui.Controls.Application.Current?.Windows.FirstOrDefault()?.Page;
        if (page is FlyoutPage flyoutPage)
        {
            var nav = flyoutPage.Detail.Navigation;

            if (nav.ModalStack.Count() > 0)
            {
                return nav.ModalStack.Last();
            }

            return nav.NavigationStack.Last();
        }

        return page;
    }

    public static bool IsCurrentPageModal()
    {
        var currentPage = GetCurrentPage();
        if (currentPage == null)
            return false;

        return currentPage.IsModal();
    }
}
