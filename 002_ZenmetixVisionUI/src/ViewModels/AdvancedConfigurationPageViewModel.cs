/*
 * Holds the advanced settings form for one configuration profile. A navigation query supplies the
 * profile, and its HTTP basic authentication and auto-start and full-screen values are copied into
 * observable properties. Generated change hooks then validate each edit and pass it on through the
 * base class. The username and password are required only while basic authentication is enabled.
 * Their error texts are rebuilt from the current validation errors and raised after each full
 * validation so bound views refresh.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Zenmetix.Vision.Model.Configuration;
using Zenmetix.Vision.Model.Localization;
using Zenmetix.Vision.Model.Models;
using Zenmetix.Vision.Model.Services;
using System.ComponentModel.DataAnnotations;

namespace Zenmetix.Vision.UI.ViewModels;

public partial class AdvancedConfigurationPageViewModel : ConfigurationViewModelBase, IQueryAttributable
{
	public IConfigurationProfileProvider ConfigurationProfileProvider { get; }

	public AdvancedConfigurationPageViewModel(
		ITranslationProvider translationProvider,
		IConfigurationProfileProvider configurationProfileProvider)
	: base(translationProvider)
	{
		ConfigurationProfileProvider = configurationProfileProvider ?? throw new ArgumentNullException(nameof(configurationProfileProvider));
	}

	[ObservableProperty]
	[CustomValidation(typeof(AdvancedConfigurationPageViewModel), nameof(ValidateRequired))]
	public partial string HttpBasicAuthenticationPassword { get; set; } = "";

	[ObservableProperty]
	[CustomValidation(typeof(AdvancedConfigurationPageViewModel), nameof(ValidateRequired))]
	public partial string HttpBasicAuthenticationUsername { get; set; } = "";

	[ObservableProperty]
	public partial bool IsHttpBasicAuthenticationEnabled { get; set; }

	[ObservableProperty]
	public partial bool IsAutoFullScreenEnabled { get; set; }

	[ObservableProperty]
	public partial bool IsAutoStartEnabled { get; set; }

	/// <summary>
	/// Joins each translated error message for the username with ", ", giving an empty string when
	/// there are none; a null message falls back to the "Unknown error" key.
	/// </summary>
	public string UsernameError =>
		string.Join(", ", GetErrors(nameof(HttpBasicAuthenticationUsername)).Select(e => _translationProvider.GetValue(e.ErrorMessage ?? "Unknown error")));

	public string PasswordError =>
		string.Join(", ", GetErrors(nameof(HttpBasicAuthenticationPassword)).Select(e => _translationProvider.GetValue(e.ErrorMessage ?? "Unknown error")));

	public void ApplyQueryAttributes(IDictionary<string, object> query)
	{
		// A missing profile under "profile", or a value of another type, yields a new profile
		// named with the translated "NewProfile" text.
		_profile = (query["profile"] as ConfigurationProfile) ?? ConfigurationProfile.New(_translationProvider.GetValue("NewProfile"));

		// The enabled flag is set first, so the credential hooks that fire on the next two
		// assignments already see the loaded flag.
		IsHttpBasicAuthenticationEnabled = _profile.IsHttpBasicAuthenticationEnabled;
		HttpBasicAuthenticationUsername = _profile.HttpBasicAuthenticationUsername;
		HttpBasicAuthenticationPassword = _profile.HttpBasicAuthenticationPassword;
		IsAutoFullScreenEnabled = _profile.IsAutoFullScreenEnabled;
		IsAutoStartEnabled = _profile.IsAutoStartEnabled;
	}

	public static ValidationResult? ValidateRequired(string value, ValidationContext context)
	{
		// CustomValidation calls this static entry point, which forwards to the instance overload
		// so it can read the enabled flag and translations.
		if (context.ObjectInstance is AdvancedConfigurationPageViewModel vm)
		{
			var (isValid, message) = vm.ValidateRequired(value, context.MemberName);
			return isValid ? ValidationResult.Success : new ValidationResult(message);
		}
		return new ValidationResult("Unknown error");
	}

	private (bool IsValid, string ErrorMessage) ValidateRequired(string value, string? memberName)
	{
		// With authentication off, both credentials pass even when they are blank.
		if (!IsHttpBasicAuthenticationEnabled) return (true, "");
		if (memberName is not null && string.IsNullOrWhiteSpace(value))
		{
			return memberName switch
			{
				nameof(HttpBasicAuthenticationUsername) => (false, _translationProvider.GetValue("UsernameRequired")),
				nameof(HttpBasicAuthenticationPassword) => (false, _translationProvider.GetValue("PasswordRequired")),
				_ => (true, ""),
			};
		}
		return (true, "");
	}

	protected override async Task<bool> Validate(bool showToast)
	{
		ValidateAllProperties();
		// The joined error texts are computed properties, so views re-read them only after these
		// notifications.
		OnPropertyChanged(nameof(UsernameError));
		OnPropertyChanged(nameof(PasswordError));

		if (HasErrors)
		{
			if (showToast) ToastService.Show(_translationProvider.GetValue("WrongInput"));

			return false;
		}
		return true;
	}


	/// <summary>
	/// Edits made while authentication is off are neither validated nor saved here.
	/// </summary>
	partial void OnHttpBasicAuthenticationPasswordChanged(string value)
	{
		if (IsHttpBasicAuthenticationEnabled) ValidateAndSave(nameof(HttpBasicAuthenticationPassword), nameof(PasswordError), nameof(HttpBasicAuthenticationPassword), value);
	}

	partial void OnHttpBasicAuthenticationUsernameChanged(string value)
	{
		if (IsHttpBasicAuthenticationEnabled) ValidateAndSave(nameof(HttpBasicAuthenticationUsername), nameof(UsernameError), nameof(HttpBasicAuthenticationUsername), value);
	}

	partial void OnIsHttpBasicAuthenticationEnabledChanged(bool value)
	{
		ValidateAndSave(nameof(IsHttpBasicAuthenticationEnabled), null, nameof(IsHttpBasicAuthenticationEnabled), value);
		// Revalidates without a toast, so credential errors appear or clear as the flag flips.
		Validate(false);
	}


	partial void OnIsAutoFullScreenEnabledChanged(bool value)
	{
		// The null check covers changes made before ApplyQueryAttributes has set the profile.
		if (_profile is not null) _profile.IsAutoFullScreenEnabled = value;
	}
}
