/*
 * Placement choices for the watermark on a picture: Avto, Absolute, or one of nine fixed anchors
 * at the corners, edge midpoints and centre.
 */
namespace MelveVo.Plugin.Misc.WaterMark
{
    public enum WatermarkPositionAdjustment
    {
        Avto = 0,
        Absolute = 1,
        TopLeft = 2,
        TopRight = 3,
        TopMiddle = 4,
        BottomLeft = 5,
        BottomRight = 6,
        BottomMiddle = 7,
        MiddleLeft = 8,
        MiddleRight = 9,
        Center = 10
    }
}
