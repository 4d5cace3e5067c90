using MelveVo.Plugin.Misc.WaterMark.Logger;
using MelveVo.Plugin.Misc.WaterMark.Services;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Nop.Core.Infrastructure;
using Nop.Services.Media;

namespace MelveVo.Plugin.Misc.WaterMark.Infrastructure;

/// <summary>
/// Represents object for the configuring services on application startup
/// </summary>
public class NopStartup : INopStartup
{
    private static TService? ResolvePreviousService<TService>(IServiceProvider serviceProvider, ServiceDescriptor? previousDescriptor)
        where TService : class
    {
        if (previousDescriptor == null || previousDescriptor.IsKeyedService)
            return null;

        try
        {
            if (previousDescriptor.ImplementationInstance is TService implementationInstance)
                return implementationInstance;

            if (previousDescriptor.ImplementationFactory != null)
                return previousDescriptor.ImplementationFactory(serviceProvider) as TService;

            if (previousDescriptor.ImplementationType != null)
                return ActivatorUtilities.CreateInstance(serviceProvider, previousDescriptor.ImplementationType) as TService;
        }
        catch
        {
            // Falls back to the concrete service when the previous registration cannot be resolved.
        }

        return null;
    }

    /// <summary>
    /// Add and configure any of the middleware
    /// </summary>
    /// <param name="services">Collection of service descriptors</param>
    /// <param name="configuration">Configuration of the application</param>
    public void ConfigureServices(IServiceCollection services, IConfiguration configuration)
    {
        var previousPictureService = services.LastOrDefault(d => d.ServiceType == typeof(IPictureService));

        services.TryAddScoped<PictureService>();
        services.AddScoped<WaterMarkPictureService>();
        services.AddScoped<IWaterMarkPictureService>(provider => provider.GetRequiredService<WaterMarkPictureService>());
        services.AddScoped<IPictureService>(provider =>
        {
            if (provider.GetRequiredService<WaterMarkSettings>().Enable)
                return provider.GetRequiredService<WaterMarkPictureService>();

            return ResolvePreviousService<IPictureService>(provider, previousPictureService) ?? provider.GetRequiredService<PictureService>();
        });
            
        services.AddScoped<TestDataPlugin>();

        // Register logger
        services.AddScoped<ZENDATRALogger>(_ => new ZENDATRALogger(true));
    }

    /// <summary>
    /// Configure the using of added middleware
    /// </summary>
    /// <param name="application">Builder for configuring an application's request pipeline</param>
    public void Configure(IApplicationBuilder application)
    {
    }

    /// <summary>
    /// Gets order of this startup configuration implementation
    /// </summary>
    public int Order => 20_015;
}
