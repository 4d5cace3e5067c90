/*
 * Draws the watermark, text or image, on the full-size picture before it is resized; only when the licence check passed.
 */
using SkiaSharp;

namespace MelveVo.Plugin.Misc.WaterMark.Services;

public partial class WaterMarkPictureService
{
    private void DrawWatermark(SKBitmap image, int targetSize)
    {
        if (!_isWatermarkEnabled)
            return;

        using var canvas = new SKCanvas(image);
        if (_waterMarkSettings.WaterMarkType == WaterMarkTypeAdjustment.Text)
        {
            if (string.IsNullOrEmpty(_waterMarkSettings.WaterMarkText))
                return;

            // the text spans Width per cent of the picture's width
            using var font = new SKFont(_fontFamilyTypeface);
            font.Size = font.Size * image.Width * _waterMarkSettings.Width / 100f / Math.Max(1f, font.MeasureText(_waterMarkSettings.WaterMarkText));
            using var paint = new SKPaint { Color = _text_color, IsAntialias = true };
            canvas.DrawText(_waterMarkSettings.WaterMarkText, image.Width / 2f, (image.Height - font.Metrics.Ascent - font.Metrics.Descent) / 2f, SKTextAlign.Center, font, paint);
        }
        else if (_watermarkBitmap != null)
        {
            var position = GetPaintPosition(image, out var paintSize);
            using var paint = new SKPaint { Color = SKColors.Black.WithAlpha((byte)Math.Clamp(_waterMarkSettings.Transparency, 0, 255)) };
            canvas.DrawBitmap(_watermarkBitmap, SKRect.Create(position, paintSize), paint);
        }
    }
}
