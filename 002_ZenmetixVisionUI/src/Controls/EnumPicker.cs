/*
 * Picker whose items are the values of the enum type given in EnumType; assigning a different type
 * swaps in the new list.
 */
using System.Reflection;

namespace Zenmetix.Vision.UI.Controls;

internal class EnumPicker : Picker
{
    public static readonly BindableProperty EnumTypeProperty = BindableProperty.Create(nameof(EnumType), typeof(Type), typeof(EnumPicker), null, BindingMode.OneWay,
         propertyChanged: (bindable, oldValue, newValue) =>
         {
             var picker = (EnumPicker)bindable;

             // Clearing first means that setting EnumType back to null leaves an empty picker, not
             // the previous enum's values.
             if (oldValue != null)
                 picker.ItemsSource = null;

             if (newValue != null)
             {
                 // A non-enum type throws after the old list has already been cleared.
                 if (!((Type)newValue).GetTypeInfo().IsEnum)
                 {
                     throw new ArgumentException("EnumPicker: EnumType property must be enumeration type");
                 }
                 picker.ItemsSource = Enum.GetValues((Type)newValue);
             }
         });

    public EnumPicker()
    {

    }


    public Type EnumType
    {
        get { return (Type)GetValue(EnumTypeProperty); }
        set { SetValue(EnumTypeProperty, value); }
    }
}
