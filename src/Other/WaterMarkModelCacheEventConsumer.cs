/*
 * Cache keys that the plug-in's event consumers drop.
 */
using MelveVo.Plugin.Misc.WaterMark.Services;

namespace MelveVo.Plugin.Misc.WaterMark.Other
{
    public static class WaterMarkModelCacheEventConsumer
    {
        /// <summary>The product-by-picture lookup of the picture service; {0} is the picture id</summary>
        public const string PRODUCTPICTURE_MODEL_KEY = WaterMarkPictureService.PRODUCT_BY_PICTURE_CACHE_KEY;
    }
}
