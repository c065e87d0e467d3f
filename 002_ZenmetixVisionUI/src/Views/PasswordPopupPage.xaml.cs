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
        public bool Canceled { get; private set; }

        public PasswordPopupPage()
        {
            InitializeComponent();
            if (Password != null)
            {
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
                var service = ServiceHelper.GetService<ITranslationProvider>();
                if (string.IsNullOrEmpty(Password?.Password))
                {
                    this.ShowError(service.GetValue("PasswordEmpty", Array.Empty<object>()));
                }
                else if (!Password.Password.Equals(applicationSettings.Password))
                {
                    this.ShowError(service.GetValue("PasswordWrong", Array.Empty<object>()));
                }
                else
                {
                    await ServiceHelper.GetService<IPopupNavigation>().PopAsync(true);
                }
            }
            catch (Exception ex)
            {
                ILogger service2 = ServiceHelper.GetService<ILogger<PasswordPopupPage>>();
                service2.LogError(ex, "Password popup: unable to confirm", Array.Empty<object>());
            }
        }

        private async void Cancel(object sender, EventArgs e)
        {
            try
            {
                IPopupNavigation service = ServiceHelper.GetService<IPopupNavigation>();
                this.Canceled = true;
                await service.PopAsync(true);
            }
            catch (Exception ex)
            {
                ILogger service2 = ServiceHelper.GetService<ILogger<PasswordPopupPage>>();
                service2.LogError(ex, "Password popup: unable to cancel", Array.Empty<object>());
            }
        }

        private void ShowError(string message)
        {
            if (this.ErrorLabel != null)
            {
                this.ErrorLabel.Text = message;
                this.ErrorLabel.IsVisible = true;
            }
            object? obj = null;
            if (this.AccentStripe != null && (Application.Current?.Resources.TryGetValue("ErrorColor", out obj) ?? false))
            {
                Color? color = obj as Color;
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
            object? obj = null;
            if (this.AccentStripe != null && (Application.Current?.Resources.TryGetValue("LightButtonColor", out obj) ?? false))
            {
                Color? color = obj as Color;
                if (color != null)
                {
                    this.AccentStripe.Color = color;
                }
            }
        }
    }
}
