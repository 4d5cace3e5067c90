/*
 * Serves the admin settings page of the watermark plugin and its maintenance actions. The GET
 * Configure loads WaterMarkSettings for the active store scope into a ConfigureModel, fills two
 * dropdowns from enums, marks which values are overridden per store, and shows licence and
 * picture-service notices. The POST Configure clamps the form values, copies them onto the loaded
 * settings, saves each one either globally or per store, and clears the setting caches. When a
 * value that shapes the watermark changed, it also deletes picture thumbnails and reinitializes
 * the watermark. The other actions delete thumbnails on demand, clear or download the log file, or
 * ask _vsn to renew a trial, and each then redirects back to Configure.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using MelveVo.Plugin.Misc.WaterMark.Logger;
using MelveVo.Plugin.Misc.WaterMark.Models;
using MelveVo.Plugin.Misc.WaterMark.Services;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Services.Configuration;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Media;
using Nop.Services.Messages;
using Nop.Services.Security;
using Nop.Web.Areas.Admin.Controllers;
using Nop.Web.Framework.Controllers;
using Nop.Web.Framework.Mvc.Filters;

namespace MelveVo.Plugin.Misc.WaterMark.Controllers
{
    /// <summary>
    /// Admin-area controller whose public actions each carry a CheckPermission attribute; the view
    /// is always resolved through PrepareView, and the save path and the error path both end by
    /// calling the GET Configure.
    /// </summary>
    public class WaterMarkSettingsController : BaseAdminController
    {
        private readonly IPictureService _pictureService;
        private readonly IWaterMarkPictureService _waterMarkPictureService;

        private readonly ISettingService _settingService;
        private readonly IStaticCacheManager _staticCacheManager;
        private readonly ICustomerActivityService _customerActivityService;

        private readonly ILocalizationService _localizationService;
        private readonly INotificationService _notificationService;
        private readonly IStoreContext _storeContext;

        private readonly TestDataPlugin _vsn;
        private readonly ZENDATRALogger _logger;

        /// <summary>
        /// Both flags are read once from the injected WaterMarkSettings in the constructor, so they
        /// follow that instance, not the store-scoped settings that Configure loads itself.
        /// </summary>
        private bool _debug;
        private readonly bool _enabled;

        #region Ctor.
        public WaterMarkSettingsController(IPictureService pictureService,
            IWaterMarkPictureService waterMarkPictureService,

            ISettingService settingService,
            IStaticCacheManager staticCacheManager,
            ICustomerActivityService customerActivityService,

            ILocalizationService localizationService,
            INotificationService notificationService,
            IStoreContext storeContext,

            WaterMarkSettings pluginSettings,
             TestDataPlugin vsn,
            ZENDATRALogger zendatraLogger)
        {
            _pictureService = pictureService;
            _waterMarkPictureService = waterMarkPictureService;

            _settingService = settingService;
            _staticCacheManager = staticCacheManager;
            _customerActivityService = customerActivityService;

            _localizationService = localizationService;
            _notificationService = notificationService;
            _storeContext = storeContext;

            _vsn = vsn;
            _debug = pluginSettings.showDebugInfo;
            _enabled = pluginSettings.Enable;
            _logger = zendatraLogger;
        }
        #endregion

        #region Utilities.
        /// <summary>
        /// Logging to file
        /// </summary>
        /// <param name="message"></param>
        /// <returns></returns>
        private async Task LogToFile ( string message )
        {
            // Writing is skipped entirely unless debug info was on when the controller was built,
            // so ExtendTrial's diagnostics reach the log only in that case.
            if ( _debug )
            {
                await _logger.LogMessageAsync ( message );
            }
        }

        /// <summary>
        /// Builds an app-relative path, for example "WaterMark" becomes
        /// "~/Plugins/MelveVo.Plugin.Misc.WaterMark/Views/WaterMark.cshtml".
        /// </summary>
        private string PrepareView ( string viewName )
        {
            return "~/Plugins/MelveVo.Plugin.Misc.WaterMark/Views/" + viewName + ".cshtml";
        }
        #endregion

        #region Notification.
        /// <summary>
        /// Thin wrappers that forward the message and flag unchanged to the notification service,
        /// defaulting the flag to true.
        /// </summary>
        private void NotificationError ( string message, bool eachRequest = true )
        {
            _notificationService.ErrorNotification ( message, eachRequest );
        }

        private void NotificationSuccess ( string message, bool eachRequest = true )
        {
            _notificationService.SuccessNotification(message, eachRequest);
        }
        #endregion

        #region Methods.
        [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
        public async Task<IActionResult> Configure()
        {
            // Locale resources are refreshed on every page load, so the localized enum texts and
            // messages used below are read after that update.
            await InstallLocaleResources.UpdateAsync ( );
            var storeScope = await _storeContext.GetActiveStoreScopeConfigurationAsync();
            // A storeScope of 0 loads the all-stores values; a positive id loads values with that
            // store's overrides applied.
            var settings = await _settingService.LoadSettingAsync<WaterMarkSettings>(storeScope);

            var model = new ConfigureModel
            {
                ActiveStoreScopeConfiguration = storeScope,
                SerialNumber = settings.SerialNumber,
                showDebugInfo = settings.showDebugInfo,
                Enable = settings.Enable,

                WaterMarkText = settings.WaterMarkText,
                Transparency = settings.Transparency,

                Width = settings.Width,

                DisableWaterMarkForImageWithSize = settings.DisableWaterMarkForImageWithSize,

                DisableWaterMarkForManufacturerIds = settings.DisableWaterMarkForManufacturerIds,

                DisableWaterMarkForCategoryIds = settings.DisableWaterMarkForCategoryIds,

                WaterMarkPictureId = settings.WaterMarkPictureId,
                WaterMarkPictureScale = settings.WaterMarkPictureScale,
                WaterMarkTextColor = settings.WaterMarkTextColor,
                EnableCDN = settings.EnableCDN,
                CDNPictureUrl = settings.CDNPictureUrl
            };

            // Check license information
            model.LicenseStatus = await _vsn.GetLicenseStatusAsync ( );
            model.StoreUrl = await _vsn.GetStoreUrlAsync ( );

            // Every WaterMarkTypeAdjustment value becomes an option whose Value is the enum name,
            // which the POST later turns back into the enum with Enum.Parse.
            foreach (WaterMarkTypeAdjustment enumValue in Enum.GetValues(typeof(WaterMarkTypeAdjustment)))
            {
                model.WaterMarkTypeValues.Add(new SelectListItem { Text = await _localizationService.GetLocalizedEnumAsync(enumValue), Value = enumValue.ToString(), Selected = enumValue == settings.WaterMarkType });
            }

            foreach (WatermarkPositionAdjustment enumValuePosition in Enum.GetValues(typeof(WatermarkPositionAdjustment)))
            {
                // Avto and Absolute are left out of the alignment list, so they cannot be picked
                // here; if the saved alignment is one of them, no option is marked selected.
                if(enumValuePosition == WatermarkPositionAdjustment.Avto || enumValuePosition == WatermarkPositionAdjustment.Absolute) continue;

                model.WaterMarkPictureAlignValues.Add(new SelectListItem { Text = await _localizationService.GetLocalizedEnumAsync(enumValuePosition), Value = enumValuePosition.ToString(), Selected = enumValuePosition == settings.WaterMarkPictureAlign });
            }

            // Override checkboxes matter only when a single store is chosen; SettingExistsAsync
            // reports whether a store-specific value is stored for that field.
            if (storeScope > 0)
            {
                model.Enable_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.Enable, storeScope);

                model.WaterMarkText_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.WaterMarkText, storeScope);

                model.Transparency_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.Transparency, storeScope);

                model.Width_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.Width, storeScope);

                model.WaterMarkPictureId_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.WaterMarkPictureId, storeScope);

                model.WaterMarkPictureScale_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.WaterMarkPictureScale, storeScope);

                model.WaterMarkTextColor_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.WaterMarkTextColor, storeScope);

                model.WaterMarkType_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.WaterMarkType, storeScope);

                model.WaterMarkPictureAlign_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.WaterMarkPictureAlign, storeScope);

                model.DisableWaterMarkForImageWithSize_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.DisableWaterMarkForImageWithSize, storeScope);

                model.DisableWaterMarkForManufacturerIds_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.DisableWaterMarkForManufacturerIds, storeScope);

                model.DisableWaterMarkForCategoryIds_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.DisableWaterMarkForCategoryIds, storeScope);

                model.EnableCDN_OverrideForStore = await _settingService.SettingExistsAsync ( settings, x => x.EnableCDN, storeScope );

                model.CDNPictureUrl_OverrideForStore = await _settingService.SettingExistsAsync ( settings, x => x.CDNPictureUrl, storeScope );
            }

            // Any non-empty licence message from _vsn is shown as an error before the page
            // renders.
            await NotifyNewVersion ( );
            // Notify which picture service is being used
            if ( _enabled )
            {
                // When the plugin is enabled but the registered IPictureService is not a
                // WaterMarkPictureService, the error shows the full type name of the
                // implementation that is actually in use.
                if ( !( _pictureService is WaterMarkPictureService ) )
                {
                    NotificationError ( string.Format ( await _localizationService.GetResourceAsync("Plugins.MelveVo.WaterMarkUseCurrentPictureService"),
                    _pictureService.GetType ( ).FullName ));
                }
            }
            return View ( PrepareView("WaterMark"), model);
        }

        /// <summary>
        /// Runs only when the form posts a field named "save", as FormValueRequired requires.
        /// </summary>
        [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
        [HttpPost]
        [FormValueRequired(new[] { "save" })]
        public async Task<IActionResult> Configure(ConfigureModel model)
        {
            // On invalid input the GET method rebuilds the model from stored settings, so the
            // posted edits are not shown back to the user.
            if (!ModelState.IsValid)
            {
                return await Configure();
            }

            // Transparency is clamped to 0–255, for example 300 is saved as 255 and -5 as 0.
            if (model.Transparency < 0)
                model.Transparency = 0;

            if (model.Transparency > 255)
                model.Transparency = 255;

            // Picture scale is clamped to 0–100 in the same way, for example 150 becomes 100.
            if (model.WaterMarkPictureScale < 0)
                model.WaterMarkPictureScale = 0;

            if (model.WaterMarkPictureScale > 100)
                model.WaterMarkPictureScale = 100;

            var storeScope = await _storeContext.GetActiveStoreScopeConfigurationAsync();
            var settings =  await _settingService.LoadSettingAsync<WaterMarkSettings>(storeScope);

            // Debug info and serial number are assigned first and are not part of the per-store
            // saves below.
            settings.showDebugInfo = model.showDebugInfo;

            // The old text is kept because WaterMarkText is overwritten on the next line, before
            // the change check runs; a null or empty entry is stored as "" and other text is
            // trimmed.
            var previousWaterMarkText = settings.WaterMarkText;
            settings.WaterMarkText = string.IsNullOrEmpty(model.WaterMarkText) ? "" : model.WaterMarkText.Trim();

            settings.SerialNumber = string.IsNullOrEmpty(model.SerialNumber) ? "" : model.SerialNumber.Trim();
            bool updatePictureService = false;
            // The existing settings are compared with the incoming model before most fields are
            // copied over; any difference means cached thumbnails no longer match, so they are
            // deleted after saving. Debug info is not part of this check.
            if (settings.Enable != model.Enable
                || settings.WaterMarkText != previousWaterMarkText
                || settings.Transparency != model.Transparency
                || settings.Width != model.Width
                || settings.DisableWaterMarkForImageWithSize != model.DisableWaterMarkForImageWithSize
                || settings.DisableWaterMarkForManufacturerIds != model.DisableWaterMarkForManufacturerIds
                || settings.DisableWaterMarkForCategoryIds != model.DisableWaterMarkForCategoryIds
                || settings.EnableCDN != model.EnableCDN
                || settings.CDNPictureUrl != model.CDNPictureUrl
                || settings.WaterMarkTextColor != model.WaterMarkTextColor
                || settings.WaterMarkPictureId != model.WaterMarkPictureId
                || settings.WaterMarkPictureScale != model.WaterMarkPictureScale
                || settings.SerialNumber != model.SerialNumber)
            {
                updatePictureService = true;
            }

            settings.Enable = model.Enable;

            settings.Transparency = model.Transparency;

            settings.Width = model.Width;

            settings.DisableWaterMarkForImageWithSize = model.DisableWaterMarkForImageWithSize;

            settings.DisableWaterMarkForManufacturerIds = model.DisableWaterMarkForManufacturerIds;

            settings.DisableWaterMarkForCategoryIds = model.DisableWaterMarkForCategoryIds;

            settings.EnableCDN = model.EnableCDN;
            settings.CDNPictureUrl = model.CDNPictureUrl;

            // An empty type string leaves the stored type unchanged; a name that is not a member
            // of the enum makes Enum.Parse throw and stops the save.
            if (!string.IsNullOrEmpty(model.WaterMarkType))
            {
                WaterMarkTypeAdjustment watermarktype = (WaterMarkTypeAdjustment)Enum.Parse(typeof(WaterMarkTypeAdjustment), model.WaterMarkType);
                if (settings.WaterMarkType != watermarktype)
                {
                    updatePictureService = true;
                }
                settings.WaterMarkType = watermarktype;
            }

            settings.WaterMarkTextColor = model.WaterMarkTextColor;

            settings.WaterMarkPictureId = model.WaterMarkPictureId;

            settings.WaterMarkPictureScale = model.WaterMarkPictureScale;

            // Alignment follows the same rule: empty keeps the current value, and a real change
            // also triggers the thumbnail refresh.
            if (!string.IsNullOrEmpty(model.WaterMarkPictureAlign))
            {
                WatermarkPositionAdjustment watermarkposition = (WatermarkPositionAdjustment)Enum.Parse(typeof(WatermarkPositionAdjustment), model.WaterMarkPictureAlign);
                if (settings.WaterMarkPictureAlign != watermarkposition)
                {
                    updatePictureService = true;
                }

                settings.WaterMarkPictureAlign = watermarkposition;
            }

            // Passing store 0 saves debug info and serial number for all stores, whatever scope is
            // active; clearCache is false here and below so the cache is cleared only once at the
            // end.
            await _settingService.SaveSettingAsync(settings, x => x.showDebugInfo, 0, false);
            await _settingService.SaveSettingAsync(settings, x => x.SerialNumber, 0, false);

            // For each field, SaveSettingOverridablePerStoreAsync writes the value when the
            // override box is checked or the scope is 0, and otherwise deletes the store-specific
            // value so the all-stores value applies.
            await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.Enable, model.Enable_OverrideForStore, storeScope, false);

            await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.WaterMarkText, model.WaterMarkText_OverrideForStore, storeScope, false);

            await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.Transparency, model.Transparency_OverrideForStore, storeScope, false);

            await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.Width, model.Width_OverrideForStore, storeScope, false);

            await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.WaterMarkTextColor, model.WaterMarkTextColor_OverrideForStore, storeScope, false);

            await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.WaterMarkPictureId, model.WaterMarkPictureId_OverrideForStore, storeScope, false);

            await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.WaterMarkPictureScale, model.WaterMarkPictureScale_OverrideForStore, storeScope, false);

            await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.WaterMarkType, model.WaterMarkType_OverrideForStore, storeScope, false);

            await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.WaterMarkPictureAlign, model.WaterMarkPictureAlign_OverrideForStore, storeScope, false);

            await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.DisableWaterMarkForImageWithSize, model.DisableWaterMarkForImageWithSize_OverrideForStore, storeScope, false);

            await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.DisableWaterMarkForManufacturerIds, model.DisableWaterMarkForManufacturerIds_OverrideForStore, storeScope, false);

            await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.DisableWaterMarkForCategoryIds, model.DisableWaterMarkForCategoryIds_OverrideForStore, storeScope, false);

            await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.EnableCDN, model.EnableCDN_OverrideForStore, storeScope, false);

            await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.CDNPictureUrl, model.CDNPictureUrl_OverrideForStore, storeScope, false);

            // The settings cache and the all-settings dictionary entry are both cleared after
            // every save, so later reads get the values just stored.
            await _settingService.ClearCacheAsync();

            await _staticCacheManager.RemoveAsync(NopSettingsDefaults.SettingsAllAsDictionaryCacheKey);

            // _vsn is refreshed after the serial number has been saved.
            await _vsn.RefreshRegisterAsync();

            // Thumbnails are deleted only after the settings and caches are updated.
            if (updatePictureService)
            {
                // Refresh the images
               await DeletePictureThumbsAsync();
            }


            //activity log
            await _customerActivityService.InsertActivityAsync("EditSettings", await _localizationService.GetResourceAsync("ActivityLog.EditSettings"),null);

            // The success notice is queued before the page is rebuilt, so it shows on the rendered
            // view.
            NotificationSuccess(await _localizationService.GetResourceAsync("Admin.Configuration.Updated"));

            // The page is rendered directly by the GET method rather than by a redirect, which
            // also reloads the settings that were just saved.
            return await Configure();
        }

        /// <summary>
        /// Checks for new version when the config page load and display a warning
        /// </summary>
        private async Task NotifyNewVersion()
        {
            // An empty or null message means nothing to report.
            var message = await _vsn.GetMessageAboutLicenceAsync();
            if (!string.IsNullOrEmpty(message))
            {
                NotificationError ( message );
            }
        }
        #endregion

        #region Actions
        /// <summary>
        /// Shared by the save path and the DeleteWatermarkFiles action.
        /// </summary>
        private async Task DeletePictureThumbsAsync()
        {
            // The service returns the entries it could not delete; the watermark is reinitialized
            // even when that list is not empty.
            var undeletedFiles = await _waterMarkPictureService.DeleteAllPictureThumbsAsync();
            WaterMarkPictureService.ReInitializeWatermark();
            // Each returned entry gets its own error notice, and the general success notice is
            // added afterwards in every case.
            foreach ( var file in undeletedFiles )
            {
                NotificationError($"Deleted directory {file}");
            }

            NotificationSuccess(await _localizationService.GetResourceAsync("Plugins.MelveVo.WaterMark.FilesDeltedMessage"));
        }

        [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
        public virtual async Task<IActionResult> DeleteWatermarkFiles()
        {
            // Deletes on demand without touching settings, then redirects so the notices show on
            // the Configure page.
            await DeletePictureThumbsAsync();
            return RedirectToAction("Configure", "WaterMarkSettings", new { area = "Admin" });
        }

        [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
        public virtual IActionResult ClearLogFile()
        {
            // Clears synchronously and always redirects back, with no notice either way.
            _logger.ClearLogFile();
            return RedirectToAction("Configure", "WaterMarkSettings", new { area = "Admin" });
        }

        [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
        public virtual async Task<IActionResult> GetLogFile()
        {
            // A null result means there is no log content to return, and the user is sent back to
            // Configure.
            var result = await _logger.ReadAllBytesAsync();

            if (result != null)
            {
                // The bytes are sent as a plain-text download named after the logger's file name.
                return File(result, MimeTypes.TextPlain, _logger.GetFileName());
            }

            return RedirectToAction("Configure", "WaterMarkSettings", new { area = "Admin" });
        }
        #endregion

        #region Installation
        /// <summary>
        /// This action is guarded by the MANAGE_PAYMENT_METHODS permission rather than
        /// MANAGE_SETTINGS.
        /// </summary>
        [CheckPermission(StandardPermission.Configuration.MANAGE_PAYMENT_METHODS)]
        public async Task<IActionResult> ExtendTrial()
        {
            // A true result shows the success notice; on false, _vsn's debug text is written to
            // the log (only when debug is on) and each error it reports is shown.
            var result = await _vsn.RenewTrialPeriodAsync();
            if (result)
            {
                NotificationSuccess ( "Plugins.MelveVo.WaterMarkLicenceExtendedMessage" );
            }
            else
            {
                await LogToFile ( _vsn.GetDebug ( ) );
                if ( _vsn.HasErrors() )
                {
                    foreach ( var err in _vsn.GetErrors() )
                    {
                        NotificationError(err);
                    }
                }
            }
            
            // Both outcomes redirect back, so any notices appear on the Configure page.
            return RedirectToAction("Configure", "WaterMarkSettings", new { area = "Admin" });
        }
        #endregion

    }
}
