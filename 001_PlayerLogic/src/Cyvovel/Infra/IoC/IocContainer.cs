using Microsoft.Extensions.DependencyInjection;

namespace Cyvovel.Infra.IoC;

/// <summary>
/// Gives code that is not built by the container access to its services. The host sets
/// <see cref="ServiceProvider"/> once its services are registered.
/// </summary>
public static class IocContainer
{
    public static IServiceProvider ServiceProvider { get; set; }

    public static T Resolve<T>()
    {
        return ServiceProvider.GetRequiredService<T>();
    }
}
