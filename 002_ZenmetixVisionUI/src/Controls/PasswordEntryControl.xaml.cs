/*
 * Wraps an inner Entry, EntryField, behind bindable properties so a page can bind a password and
 * its colours. Password flows both ways: setting it copies the string into EntryField.Text, and
 * each edit in the field writes the new text back to Password, which its TwoWay binding pushes to
 * the source. TextColor and PlaceholderColor are copied onto the field whenever they change.
 */
using Zenmetix.Vision.UI.Behaviors;

namespace Zenmetix.Vision.UI.Controls;

public partial class PasswordEntryControl : ContentView
{
	public static readonly BindableProperty ProtectionEnabledProperty = BindableProperty.Create(nameof(ProtectionEnabled), typeof(bool), typeof(PasswordEntryControl), true, BindingMode.OneWay);
	/// <summary>
	/// Defaults to the empty string and binds TwoWay by default, so edits reach a bound view model
	/// without a Mode on the binding.
	/// </summary>
	public static readonly BindableProperty PasswordProperty = BindableProperty.Create(nameof(Password), typeof(string), typeof(PasswordEntryControl), string.Empty, BindingMode.TwoWay, propertyChanged: OnPasswordChanged);
	public static readonly BindableProperty TextColorProperty = BindableProperty.Create(nameof(TextColor), typeof(Color), typeof(PasswordEntryControl), null, BindingMode.OneWay, propertyChanged: OnTextColorChanged);
	public static readonly BindableProperty PlaceholderColorProperty = BindableProperty.Create(nameof(PlaceholderColor), typeof(Color), typeof(PasswordEntryControl), null, BindingMode.OneWay, propertyChanged: OnPlaceholderColorChanged);

	public bool ProtectionEnabled { get => (bool)GetValue(ProtectionEnabledProperty); set => SetValue(ProtectionEnabledProperty, value); }
	public string Password { get => (string)GetValue(PasswordProperty); set => SetValue(PasswordProperty, value); }
	public Color TextColor { get => (Color)GetValue(TextColorProperty); set => SetValue(TextColorProperty, value); }
	public Color PlaceholderColor { get => (Color)GetValue(PlaceholderColorProperty); set => SetValue(PlaceholderColorProperty, value); }

	public PasswordEntryControl()
	{
		InitializeComponent();
	}

	static void OnPasswordChanged(BindableObject controlView, object oldValue, object newValue) => ((PasswordEntryControl)controlView).EntryField.Text = (string)newValue;
	static void OnTextColorChanged(BindableObject controlView, object? oldValue, object? newValue)
	{
		if (controlView is not PasswordEntryControl view) return;
		// A null colour is ignored, so the field keeps the last colour it was given instead of
		// resetting.
		if (newValue is Color color) view.EntryField.TextColor = color;
	}
	static void OnPlaceholderColorChanged(BindableObject controlView, object? oldValue, object? newValue)
	{
		if (controlView is not PasswordEntryControl view) return;
		if (newValue is Color color) view.EntryField.PlaceholderColor = color;
	}

	/// <summary>
	/// Setting Password here re-enters OnPasswordChanged, which writes the same text back into
	/// EntryField.
	/// </summary>
	void EntryField_OnTextChanged(object sender, TextChangedEventArgs e) => Password = e.NewTextValue;
}
