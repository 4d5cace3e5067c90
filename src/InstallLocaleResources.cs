/*
 * The plug-in's locale resources: English texts for every resource the plug-in reads.
 */
using Nop.Core.Infrastructure;
using Nop.Services.Localization;

namespace MelveVo.Plugin.Misc.WaterMark
{
    /// <summary>
    /// Installs and removes the plug-in's texts through the host's localization service, found via
    /// EngineContext.Current, which must be set before any call. UnInstallAsync matches its prefix,
    /// ignoring case, against these keys only: "Plugins.MelveVo.WaterMark." removes the nine keys
    /// under it, while "Plugins.MelveVo.WaterMark" without the dot also takes
    /// Plugins.MelveVo.WaterMarkUseCurrentPictureService, making ten.
    /// </summary>
    public static class InstallLocaleResources
    {
        /// <summary>
        /// Each key must match, as written, the name the reading code asks for; the Enums keys are
        /// Enums., the enum's full type name, a dot and the member name. In LicenceMessage the
        /// licence client fills {0} with the licence status and {1} with the store URL.
        /// </summary>
        private static readonly Dictionary<string, string> _resources = new()
        {
            ["Admin.MelveVo.Plugin.Misc.WaterMark.Enable"] = "Enable watermark",
            ["Admin.MelveVo.Plugin.Misc.WaterMark.WaterMarkText"] = "Watermark text",
            ["Admin.MelveVo.Plugin.Misc.WaterMark.Transparency"] = "Transparency (0-255)",
            ["Admin.MelveVo.Plugin.Misc.WaterMark.Width"] = "Text width (% of the picture)",
            ["Admin.MelveVo.Plugin.Misc.WaterMark.WaterMarkType"] = "Watermark type",
            ["Admin.MelveVo.Plugin.Misc.WaterMark.WaterMarkTextColor"] = "Text colour (hex RRGGBB)",
            ["Admin.MelveVo.Plugin.Misc.WaterMark.Image"] = "Watermark picture id",
            ["Admin.MelveVo.Plugin.Misc.WaterMark.ImageScale"] = "Watermark picture scale (0-100 %)",
            ["Admin.MelveVo.Plugin.Misc.WaterMark.ImageAlign"] = "Watermark picture position",
            ["Admin.MelveVo.Plugin.Misc.WaterMark.DisableWaterMarkForImageWithSize"] = "No watermark for picture sizes",
            ["Admin.MelveVo.Plugin.Misc.WaterMark.DisableWaterMarkForManufacturerIds"] = "No watermark for manufacturer ids",
            ["Admin.MelveVo.Plugin.Misc.WaterMark.DisableWaterMarkForCategoryIds"] = "No watermark for category ids",
            ["Admin.MelveVo.Plugin.Misc.WaterMark.EnableCDN"] = "Enable CDN",
            ["Admin.MelveVo.Plugin.Misc.WaterMark.CDNPictureUrl"] = "CDN picture URL",
            ["Admin.MelveVo.Plugin.Misc.WaterMark.showDebugInfo"] = "Write debug log",
            ["Admin.MelveVo.Plugin.Misc.WaterMark.StoreUrl"] = "Store URL",
            ["Admin.MelveVo.Plugin.Misc.WaterMark.SerialNumber"] = "Serial number",
            ["Plugins.MelveVo.WaterMarkUseCurrentPictureService"] = "The watermark is not drawn: the picture service in use is {0}",
            ["Plugins.MelveVo.WaterMark.FilesDeltedMessage"] = "The watermark files were deleted",
            ["Plugins.MelveVo.WaterMark.LicenceMessage"] = "Watermark licence status: {0} for the store {1}",
            ["Plugins.MelveVo.WaterMark.Title"] = "Watermark settings",
            ["Plugins.MelveVo.WaterMark.LicenseStatus"] = "Licence status",
            ["Plugins.MelveVo.WaterMark.Save"] = "Save",
            ["Plugins.MelveVo.WaterMark.DeleteWatermarkFiles"] = "Delete watermark files",
            ["Plugins.MelveVo.WaterMark.GetLogFile"] = "Download log file",
            ["Plugins.MelveVo.WaterMark.ClearLogFile"] = "Clear log file",
            ["Plugins.MelveVo.WaterMark.ExtendTrial"] = "Extend trial",
            ["Enums.MelveVo.Plugin.Misc.WaterMark.WaterMarkTypeAdjustment.Text"] = "Text",
            ["Enums.MelveVo.Plugin.Misc.WaterMark.WaterMarkTypeAdjustment.Image"] = "Image",
            ["Enums.MelveVo.Plugin.Misc.WaterMark.WatermarkPositionAdjustment.TopLeft"] = "Top left",
            ["Enums.MelveVo.Plugin.Misc.WaterMark.WatermarkPositionAdjustment.TopRight"] = "Top right",
            ["Enums.MelveVo.Plugin.Misc.WaterMark.WatermarkPositionAdjustment.TopMiddle"] = "Top middle",
            ["Enums.MelveVo.Plugin.Misc.WaterMark.WatermarkPositionAdjustment.BottomLeft"] = "Bottom left",
            ["Enums.MelveVo.Plugin.Misc.WaterMark.WatermarkPositionAdjustment.BottomRight"] = "Bottom right",
            ["Enums.MelveVo.Plugin.Misc.WaterMark.WatermarkPositionAdjustment.BottomMiddle"] = "Bottom middle",
            ["Enums.MelveVo.Plugin.Misc.WaterMark.WatermarkPositionAdjustment.MiddleLeft"] = "Middle left",
            ["Enums.MelveVo.Plugin.Misc.WaterMark.WatermarkPositionAdjustment.MiddleRight"] = "Middle right",
            ["Enums.MelveVo.Plugin.Misc.WaterMark.WatermarkPositionAdjustment.Center"] = "Center",
        };

        /// <summary>
        /// Resolved anew on each use, so during a request it comes from that request's services and
        /// otherwise from the root provider.
        /// </summary>
        private static ILocalizationService LocalizationService => EngineContext.Current.Resolve<ILocalizationService>();

        /// <summary>
        /// Hands the whole dictionary over in one call, keyed by resource name.
        /// </summary>
        public static Task InstallAsync() => LocalizationService.AddOrUpdateLocaleResourceAsync(_resources);

        /// <summary>
        /// An update installs the full set again, so a changed or added text reaches an installed
        /// store by the same path as a fresh install.
        /// </summary>
        public static Task UpdateAsync() => InstallAsync();

        /// <summary>Removes the plug-in's resources whose names start with the prefix</summary>
        public static Task UnInstallAsync(string prefix) =>
            LocalizationService.DeleteLocaleResourcesAsync(_resources.Keys.Where(key => key.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)).ToList());
    }
}
