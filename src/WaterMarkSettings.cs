/*
 * Holds the watermark plugin's options as one ISettings object that the setting service saves at
 * install and deletes at uninstall.
 */
using Nop.Core.Configuration;
using Nop.Core.Domain.Media;

namespace MelveVo.Plugin.Misc.WaterMark
{
    public class WaterMarkSettings : ISettings
    {
        public bool Enable { get; set; }

        public string WaterMarkText { get; set; }

        public int Width { get; set; }

        public int Transparency { get; set; }

        public WaterMarkTypeAdjustment WaterMarkType { get; set; }

        public string WaterMarkTextColor { get; set; }

        public int WaterMarkPictureId { get; set; }

        public int WaterMarkPictureScale { get; set; }

        public WatermarkPositionAdjustment WaterMarkPictureAlign { get; set; }

        /// <summary>
        /// Install stores this and the two lists below as empty strings.
        /// </summary>
        public string DisableWaterMarkForImageWithSize { get; set; }

        public string DisableWaterMarkForManufacturerIds { get; set; }

        public string DisableWaterMarkForCategoryIds { get; set; }

        /// <summary>
        /// Install does not set this or CDNPictureUrl, so they stay false and null until
        /// configured.
        /// </summary>
        public bool EnableCDN { get; set; }
        
        public string CDNPictureUrl { get; set; }

        public bool showDebugInfo { get; set; }

        public string SerialNumber { get; set; }
    }
}
