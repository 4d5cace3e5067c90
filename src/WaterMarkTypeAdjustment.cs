/*
 * Chooses whether the watermark is drawn from text or from an image.
 */
namespace MelveVo.Plugin.Misc.WaterMark
{
    public enum WaterMarkTypeAdjustment
    {
        Text = 0,
        Image = 1
    }
}
