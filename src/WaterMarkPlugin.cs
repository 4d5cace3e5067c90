/*
 * Installs and removes the watermark plugin. Install saves default settings, with the watermark
 * disabled, then adds locale resources before the base install runs. Uninstall reverses this: it
 * removes locale resources and settings, deletes the generated picture thumbnails and clears the
 * static cache before the base uninstall. The configuration page URL is built from the store
 * location.
 */
using System.Threading.Tasks;
using MelveVo.Plugin.Misc.WaterMark.Logger;
using MelveVo.Plugin.Misc.WaterMark.Services;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Domain.Media;
using Nop.Core.Infrastructure;
using Nop.Services.Configuration;
using Nop.Services.Plugins;

namespace MelveVo.Plugin.Misc.WaterMark
{
    public class WaterMarkPlugin : BasePlugin, IMiscPlugin
    {
        private readonly ISettingService _settingService;
        private readonly IWebHelper _webHelper;

        public WaterMarkPlugin(ISettingService settingService, IWebHelper webHelper)
        {
            _settingService = settingService;
            _webHelper = webHelper;
        }

        public override async Task InstallAsync()
        {
            // Defaults give a disabled text watermark with width 100, transparency 50 and a
            // centred picture at scale 30, and the three exclusion lists start empty. EnableCDN
            // and CDNPictureUrl are not set, so they keep their type defaults of false and null.
            var settings = new WaterMarkSettings
            {
                Enable = false,
                WaterMarkText = "Copyright NicoKowii",
                Width = 100,
                Transparency = 50,
                SerialNumber = "",
                showDebugInfo = false,
                WaterMarkType = WaterMarkTypeAdjustment.Text,
                WaterMarkTextColor = "000000",
                WaterMarkPictureId = 0,
                WaterMarkPictureScale = 30,
                WaterMarkPictureAlign = WatermarkPositionAdjustment.Center,

                DisableWaterMarkForImageWithSize = "",
                DisableWaterMarkForManufacturerIds = "",
                DisableWaterMarkForCategoryIds = "",
            };
            // Settings are saved before the locale resources are added and before the base
            // install, so they already exist once the plugin is marked installed.
            await _settingService.SaveSettingAsync(settings);

            await InstallLocaleResources.InstallAsync();

            await base.InstallAsync();
        }

        public override async Task UninstallAsync()
        {
            await InstallLocaleResources.UnInstallAsync(string.Empty);
            await _settingService.DeleteSettingAsync<WaterMarkSettings>();

            //clear all cached thumb
            var pictureService = EngineContext.Current.Resolve<IWaterMarkPictureService>();
            await pictureService.DeleteAllPictureThumbsAsync();

            var cacheManager = EngineContext.Current.Resolve<IStaticCacheManager>();
            // The whole static cache is cleared, not just this plugin's entries.
            await cacheManager.ClearAsync();

            await base.UninstallAsync();
        }

        public override string GetConfigurationPageUrl()
        {
            // The path is appended directly, so this relies on the store location already ending
            // with a slash.
            return $"{_webHelper.GetStoreLocation()}Admin/WaterMarkSettings/Configure";
        }
    }
}
