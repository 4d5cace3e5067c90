/*
 * Carries the watermark plugin's settings between the admin configuration form and its controller.
 * Each setting has a paired flag that marks a per-store override. ActiveStoreScopeConfiguration
 * records which store scope is being edited. The model also holds option lists for the type and
 * alignment dropdowns, plus the license fields shown on the form.
 */
using System.ComponentModel.DataAnnotations;
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Web.Framework.Models;
using Nop.Web.Framework.Mvc.ModelBinding;

namespace MelveVo.Plugin.Misc.WaterMark.Models;

public record ConfigureModel : BaseNopModel, ISettingsModel
{
    /// <summary>
    /// Store scope the form is editing, as required by ISettingsModel; the override flags below are
    /// read against it.
    /// </summary>
    public int ActiveStoreScopeConfiguration { get; set; }

    /// <summary>
    /// Both option lists start empty rather than null, so a view can enumerate them even if nothing
    /// fills them.
    /// </summary>
    public ConfigureModel()
    {
        WaterMarkTypeValues = new List<SelectListItem>();
        WaterMarkPictureAlignValues = new List<SelectListItem>();
    }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WaterMark.Enable")]
    public bool Enable { get; set; }
    /// <summary>
    /// Each X_OverrideForStore flag belongs to the setting just above it and marks that value as
    /// set for the current store scope.
    /// </summary>
    public bool Enable_OverrideForStore { get; set; }
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WaterMark.WaterMarkText")]
    public string? WaterMarkText { get; set; }
    public bool WaterMarkText_OverrideForStore { get; set; }
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WaterMark.Transparency")]
    public int Transparency { get; set; }
    public bool Transparency_OverrideForStore { get; set; }
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WaterMark.Width")]
    public int Width { get; set; }
    public bool Width_OverrideForStore { get; set; }
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WaterMark.WaterMarkType")]
    public string? WaterMarkType { get; set; }
    /// <summary>
    /// Dropdown options for WaterMarkType; the selected option's value is bound back into the
    /// string property above.
    /// </summary>
    public IList<SelectListItem> WaterMarkTypeValues { get; set; }
    public bool WaterMarkType_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WaterMark.WaterMarkTextColor")]
    public string? WaterMarkTextColor { get; set; }
    public bool WaterMarkTextColor_OverrideForStore { get; set; }
    /// <summary>
    /// UIHint selects the Picture editor template, so the form edits this setting as an uploaded
    /// picture and binds back its integer id.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WaterMark.Image")]
    [UIHint("Picture")]
    public int WaterMarkPictureId { get; set; }
    public bool WaterMarkPictureId_OverrideForStore { get; set; }
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WaterMark.ImageScale")]
    public int WaterMarkPictureScale { get; set; }
    public bool WaterMarkPictureScale_OverrideForStore { get; set; }
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WaterMark.ImageAlign")]
    public string? WaterMarkPictureAlign { get; set; }
    /// <summary>
    /// Dropdown options for WaterMarkPictureAlign, bound the same way as the type options.
    /// </summary>
    public IList<SelectListItem> WaterMarkPictureAlignValues { get; set; }
    public bool WaterMarkPictureAlign_OverrideForStore { get; set; }
    /// <summary>
    /// These three disable rules are plain strings with no validation attributes, so the model
    /// accepts whatever text the form posts.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WaterMark.DisableWaterMarkForImageWithSize")]
    public string DisableWaterMarkForImageWithSize { get; set; }
    public bool DisableWaterMarkForImageWithSize_OverrideForStore { get; set; }
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WaterMark.DisableWaterMarkForManufacturerIds")]
    public string DisableWaterMarkForManufacturerIds { get; set; }
    public bool DisableWaterMarkForManufacturerIds_OverrideForStore { get; set; }
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WaterMark.DisableWaterMarkForCategoryIds")]
    public string DisableWaterMarkForCategoryIds { get; set; }
    public bool DisableWaterMarkForCategoryIds_OverrideForStore { get; set; }
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WaterMark.EnableCDN")]
    public bool EnableCDN { get; set; }
    public bool EnableCDN_OverrideForStore { get; set; }
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WaterMark.CDNPictureUrl")]
    public string CDNPictureUrl { get; set; }
    public bool CDNPictureUrl_OverrideForStore { get; set; }
    /// <summary>
    /// Unlike the settings above, showDebugInfo, StoreUrl and SerialNumber have no per-store
    /// override flag.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WaterMark.showDebugInfo")]
    public bool showDebugInfo { get; set; }
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WaterMark.StoreUrl")]
    public string StoreUrl { get; set; }
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.WaterMark.SerialNumber")]
    public string SerialNumber { get; set; }
    /// <summary>
    /// LicenseStatus and TrialPeriodEnd have no display-name attribute; TrialPeriodEnd is held as a
    /// string rather than a date.
    /// </summary>
    public LicenseStatus LicenseStatus { get; set; }
    public string TrialPeriodEnd { get; set; }
}
