/*
 * XAML markup extension that loads an embedded image resource by name from the assembly containing
 * this class; a null Source yields null.
 */
using System.Reflection;
using Microsoft.Maui.Controls.Xaml;

namespace Zenmetix.Vision.Model.Extensions;

[ContentProperty(nameof(Source))]
public class ImageResourceExtension : IMarkupExtension
{
    public string? Source { get; set; }

    public object? ProvideValue(IServiceProvider serviceProvider)
    {
        if (Source == null)
            return null;

        return ImageSource.FromResource(Source, typeof(ImageResourceExtension).GetTypeInfo().Assembly);
    }
}
