/*
 * Shows a popup that asks for a password and checks it against the one held in the stored
 * application settings. Confirm shows a translated error when the entry is empty or does not
 * match, and pops the popup only on a match. Cancel sets Canceled and pops the popup. Editing the
 * password control clears any shown error and restores the accent stripe colour. Exceptions in
 * either handler are logged, not rethrown.
 */
using System;
using Microsoft.Extensions.Logging;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Mopups.Interfaces;
using Mopups.Pages;
using Zenmetix.Vision.Model.Localization;
using Zenmetix.Vision.Model.Services;
using Zenmetix.Vision.Model.Settings;

namespace Zenmetix.Vision.UI.Views
{
    public partial class PasswordPopupPage : PopupPage
    {
        /// <summary>
        /// Defaults to false, is set to false by each Confirm and to true by Cancel, so after the
        /// popup closes it tells a cancel from a confirm.
        /// </summary>
        public bool Canceled { get; private set; }

        public PasswordPopupPage()
        {
            InitializeComponent();
            if (Password != null)
            {
                // Any change to the control's Password hides the error, so a message stays only
                // until the user edits the entry.
                Password.PropertyChanged += delegate(object? _, System.ComponentModel.PropertyChangedEventArgs args)
                {
                    if (args.PropertyName == "Password")
                    {
                        this.ClearError();
                    }
                };
            }
        }

        private async void Confirm(object sender, EventArgs e)
        {
            try
            {
                this.Canceled = false;
                var applicationSettings = ServiceHelper.GetService<ISettingsStore>().Get();
                var translationProvider = ServiceHelper.GetService<ITranslationProvider>();
                // A missing control and empty text both count as empty; the comparison below is an
                // exact, case-sensitive string match.
                if (string.IsNullOrEmpty(Password?.Password))
                {
                    this.ShowError(translationProvider.GetValue("PasswordEmpty"));
                }
                else if (!Password.Password.Equals(applicationSettings.Password))
                {
                    this.ShowError(translationProvider.GetValue("PasswordWrong"));
                }
                else
                {
                    // Only a matching password pops the popup; after an error it stays open for
                    // another try.
                    await ServiceHelper.GetService<IPopupNavigation>().PopAsync(true);
                }
            }
            catch (Exception ex)
            {
                // Handlers are async void, so an exception cannot reach a caller and is logged
                // here instead.
                ILogger logger = ServiceHelper.GetService<ILogger<PasswordPopupPage>>();
                logger.LogError(ex, "Password popup: unable to confirm");
            }
        }

        private async void Cancel(object sender, EventArgs e)
        {
            try
            {
                IPopupNavigation popupNavigation = ServiceHelper.GetService<IPopupNavigation>();
                // Set before popping so the flag is already true once the popup has closed.
                this.Canceled = true;
                await popupNavigation.PopAsync(true);
            }
            catch (Exception ex)
            {
                ILogger logger = ServiceHelper.GetService<ILogger<PasswordPopupPage>>();
                logger.LogError(ex, "Password popup: unable to cancel");
            }
        }

        private void ShowError(string message)
        {
            if (this.ErrorLabel != null)
            {
                this.ErrorLabel.Text = message;
                this.ErrorLabel.IsVisible = true;
            }
            // The stripe changes only if ErrorColor exists and is a Color; otherwise it keeps its
            // colour while the message still shows.
            object? resource = null;
            if (this.AccentStripe != null && (Application.Current?.Resources.TryGetValue("ErrorColor", out resource) ?? false))
            {
                Color? color = resource as Color;
                if (color != null)
                {
                    this.AccentStripe.Color = color;
                }
            }
        }

        private void ClearError()
        {
            if (this.ErrorLabel != null)
            {
                this.ErrorLabel.IsVisible = false;
                this.ErrorLabel.Text = string.Empty;
            }
            object? resource = null;
            // Mirrors ShowError, restoring LightButtonColor under the same resource check.
            if (this.AccentStripe != null && (Application.Current?.Resources.TryGetValue("LightButtonColor", out resource) ?? false))
            {
                Color? color = resource as Color;
                if (color != null)
                {
                    this.AccentStripe.Color = color;
                }
            }
        }
    }
}
