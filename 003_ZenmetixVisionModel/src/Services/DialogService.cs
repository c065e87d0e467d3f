/*
 * Shows alerts on the page of the application's first window, and does nothing when there is no
 * application or no page. In that case the two-button form yields false, so callers treat a
 * missing page like a cancel.
 */
using System.Linq;
using Microsoft.Extensions.Options;
using Microsoft.Maui.Controls;
using Zenmetix.Vision.Model.AppSettings;

namespace Zenmetix.Vision.Model.Services;

public class DialogService : IDialogService
{
    public Task DisplayAlertAsync(string title, string message, string accept)
    {
        var currentApplication = Application.Current;
        if (currentApplication == null)
        {
            return Task.CompletedTask;
        }

        // Only the first window's page is used.
        var page = currentApplication.Windows.FirstOrDefault()?.Page;
        if (page == null)
        {
            return Task.CompletedTask;
        }

        return page.DisplayAlertAsync(title, message, accept);
    }

    public Task<bool> DisplayAlertAsync(string title, string message, string accept, string cancel)
    {
        var currentApplication = Application.Current;
        if (currentApplication == null)
        {
            return Task.FromResult(false);
        }

        var page = currentApplication.Windows.FirstOrDefault()?.Page;
        if (page == null)
        {
            return Task.FromResult(false);
        }

        return page.DisplayAlertAsync(title, message, accept, cancel);
    }
}
