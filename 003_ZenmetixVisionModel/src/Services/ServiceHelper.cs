/*
 * Keeps the application's service provider in a static property so code outside dependency
 * injection can resolve services; Initialize must run before GetService.
 */
using System.Diagnostics.CodeAnalysis;
using Microsoft.Extensions.DependencyInjection;

namespace Zenmetix.Vision.Model.Services;

public static class ServiceHelper
{
    public static IServiceProvider Services { get; private set; } = null!;

    [SuppressMessage("Usage", "CA2208:Auf korrekte Argumente für Parameter prüfen")]
    public static void Initialize(IServiceProvider serviceProvider)
    {
        Services = serviceProvider;
    }

    public static T? GetService<T>()
    {
        return Services.GetService<T>();
    }
}
