/*
 * Tests the watermark plugin end to end through a running store: install defaults and resources,
 * cleanup on uninstall, the swap of the registered picture service when the setting is enabled,
 * the licence line in the system warnings, and the licence status when its server can't be
 * reached. Each test builds its own StoreHost, with a fresh folder, and disposes it, so no state
 * carries from one test to the next. The tests act mostly through HTTP requests to the host, then
 * resolve services from it to check the outcome.
 */
using MelveVo.Plugin.Misc.WaterMark;
using MelveVo.Plugin.Misc.WaterMark.Services;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Caching;
using Nop.Services.Configuration;
using Nop.Services.Localization;
using Nop.Services.Media;

namespace WaterMark.Tests;

public class PluginTests
{
    [Fact]
    public async Task Install_at_start_saves_the_default_settings_and_the_resources()
    {
        // No setup call is made, so the settings and resources checked below must come from the
        // install that runs while the host starts.
        await using var host = new StoreHost();

        var settings = await host.SettingsAsync();
        Assert.Equal("Copyright NicoKowii", settings.WaterMarkText);
        Assert.Equal(WatermarkPositionAdjustment.Center, settings.WaterMarkPictureAlign);
        var localization = host.Resolve<ILocalizationService>();
        Assert.Equal("Enable watermark", await localization.GetResourceAsync("Admin.MelveVo.Plugin.Misc.WaterMark.Enable"));
        // Enum values are looked up through their own resource keys, so this also shows the enum
        // resources were installed.
        Assert.Equal("Top left", await localization.GetLocalizedEnumAsync(WatermarkPositionAdjustment.TopLeft));
    }

    [Fact]
    public async Task Uninstall_removes_the_resources_settings_watermark_thumbs_and_cache()
    {
        // Requesting the picture URL with the watermark enabled creates thumbs under wm, so the
        // uninstall has files to delete.
        await using var host = await StoreHost.StartWithProductPictureAsync();
        await host.PictureUrlAsync();
        var localization = host.Resolve<ILocalizationService>();
        // A store resource that isn't the plugin's and a cached entry are added so the test can
        // tell apart what uninstall removes and what it keeps.
        await localization.AddOrUpdateLocaleResourceAsync(new Dictionary<string, string> { ["Admin.Configuration.Updated"] = "Updated" });
        var cacheKey = new CacheKey("host.entry");
        await host.Resolve<IStaticCacheManager>().GetAsync(cacheKey, () => Task.FromResult(1));

        (await host.Client.PostAsync("/Admin/Plugin/Uninstall", null)).EnsureSuccessStatusCode();

        // A lookup that finds no resource gives back its key, so getting the key here shows the
        // resource was deleted.
        Assert.Equal("Admin.MelveVo.Plugin.Misc.WaterMark.Enable", await localization.GetResourceAsync("Admin.MelveVo.Plugin.Misc.WaterMark.Enable"));
        Assert.Equal("Plugins.MelveVo.WaterMark.LicenceMessage", await localization.GetResourceAsync("Plugins.MelveVo.WaterMark.LicenceMessage"));
        Assert.Equal("Enums.MelveVo.Plugin.Misc.WaterMark.WaterMarkTypeAdjustment.Text", await localization.GetLocalizedEnumAsync(WaterMarkTypeAdjustment.Text));
        // The store's own resource survives, so only the plugin's resources are removed.
        Assert.Equal("Updated", await localization.GetResourceAsync("Admin.Configuration.Updated"));
        Assert.False(await host.Resolve<ISettingService>().SettingExistsAsync(new WaterMarkSettings(), settings => settings.Enable));
        Assert.False(Directory.Exists(host.WatermarkThumbsPath));
        // The factory's 2 coming back instead of the cached 1 shows the static cache was cleared.
        Assert.Equal(2, await host.Resolve<IStaticCacheManager>().GetAsync(cacheKey, () => Task.FromResult(2)));
    }

    [Fact]
    public async Task The_picture_service_is_the_watermark_one_only_when_enabled()
    {
        await using var host = new StoreHost();
        await host.PutOnProductAsync();
        // Resolving in a new scope before and after the save shows the service follows the current
        // setting rather than being fixed when the host starts.
        using (var scope = host.Services.CreateScope())
            Assert.IsType<PictureService>(scope.ServiceProvider.GetRequiredService<IPictureService>());
        // While disabled, picture 1 at size 300 gets the store's plain thumb name.
        Assert.Equal("http://localhost/images/thumbs/0000001_hat_300.png", await host.PictureUrlAsync());

        await host.SaveAsync(("Enable", "true"));

        using (var scope = host.Services.CreateScope())
            Assert.IsType<WaterMarkPictureService>(scope.ServiceProvider.GetRequiredService<IPictureService>());
        // Once enabled, the thumb moves under wm and its name gains a prefix.
        Assert.Equal("http://localhost/images/thumbs/wm/1_0000001_hat_300.png", await host.PictureUrlAsync());
    }

    [Fact]
    public async Task The_system_warnings_list_the_licence_message()
    {
        await using var host = new StoreHost();

        var warnings = await host.Client.GetStringAsync("/Admin/SystemWarnings");

        // The store URL in the message is the one the host sets as Store:Url.
        Assert.Contains("ZendatraWaterMark - Watermark licence status: Unregistered for the store http://localhost/", warnings);
    }

    [Fact]
    public async Task A_licence_server_that_cannot_be_reached_gives_ContactToSupport_with_the_reason()
    {
        await using var host = new StoreHost();
        using var scope = host.Services.CreateScope();
        // FreePort releases the port before returning, so nothing listens there and the connection
        // is refused.
        IConfiguration unreachable = new ConfigurationBuilder()
            .AddInMemoryCollection(new Dictionary<string, string> { ["WaterMark:LicenceServerUrl"] = $"http://127.0.0.1:{StoreHost.FreePort()}/" })
            .Build();
        // ActivatorUtilities takes the remaining constructor arguments from the scope but uses
        // this configuration in place of the host's, so only this instance points at the dead
        // port.
        var licence = ActivatorUtilities.CreateInstance<TestDataPlugin>(scope.ServiceProvider, unreachable);

        Assert.Equal(LicenseStatus.ContactToSupport, await licence.GetLicenseStatusAsync());
        // The reason for the failure is kept in the error list as well as reflected in the status.
        Assert.Contains(licence.GetErrors(), error => error.StartsWith("The licence server can't be asked"));
        Assert.Contains("ContactToSupport", await licence.GetMessageAboutLicenceAsync());
    }
}
