// Stand-in for SixLabors.ImageSharp.Drawing, which can't be had here (the served 2.x charges
// larger companies and needs ImageSharp 3). It holds only the members CadConverter calls and hands
// the drawing on to SkiaSharp, which draws straight into the Image<Rgba32> pixel memory; text is
// laid out by SixLabors.Fonts in the font the caller passes and filled as glyph outlines.
using System;
using System.Buffers;
using System.Numerics;
using SixLabors.Fonts;
using SixLabors.ImageSharp.Advanced;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;
using SixLabors.ImageSharp.Processing.Processors;
using SkiaSharp;

namespace SixLabors.ImageSharp.Drawing.Processing
{
    public abstract class Brush
    {
        internal abstract Color Color { get; }
    }

    public sealed class SolidBrush : Brush
    {
        internal override Color Color { get; }
        public SolidBrush(Color color) { Color = color; }
    }

    public class RichTextOptions : TextOptions
    {
        public RichTextOptions(Font font) : base(font) { }
    }

    public static class DrawingExtensions
    {
        public static IImageProcessingContext DrawLine(this IImageProcessingContext ctx, Color color, float thickness, params PointF[] points) =>
            Draw(ctx, canvas => canvas.DrawPath(Path(points, false), Paint(color, thickness)));

        public static IImageProcessingContext DrawPolygon(this IImageProcessingContext ctx, Color color, float thickness, params PointF[] points) =>
            Draw(ctx, canvas => canvas.DrawPath(Path(points, true), Paint(color, thickness)));

        public static IImageProcessingContext FillPolygon(this IImageProcessingContext ctx, Color color, params PointF[] points) =>
            Draw(ctx, canvas => canvas.DrawPath(Path(points, true), Paint(color, null)));

        public static IImageProcessingContext DrawText(this IImageProcessingContext ctx, RichTextOptions options, string text, Brush brush)
        {
            var outlines = new OutlineRenderer();
            TextRenderer.RenderTextTo(outlines, text, options);
            return Draw(ctx, canvas => canvas.DrawPath(outlines.Path, Paint(brush.Color, null)));
        }

        private static SKPath Path(PointF[] points, bool close)
        {
            var path = new SKPath();
            if (points.Length == 0) return path;
            path.MoveTo(points[0].X, points[0].Y);
            for (int i = 1; i < points.Length; i++) path.LineTo(points[i].X, points[i].Y);
            if (close) path.Close();
            return path;
        }

        /// <summary>A stroke of the given width, or a fill when there is none.</summary>
        private static SKPaint Paint(Color color, float? strokeWidth)
        {
            var c = color.ToPixel<Rgba32>();
            return new SKPaint
            {
                Color = new SKColor(c.R, c.G, c.B, c.A),
                IsAntialias = true,
                Style = strokeWidth.HasValue ? SKPaintStyle.Stroke : SKPaintStyle.Fill,
                StrokeWidth = strokeWidth ?? 0,
                StrokeCap = SKStrokeCap.Round,
                StrokeJoin = SKStrokeJoin.Round
            };
        }

        private static IImageProcessingContext Draw(IImageProcessingContext ctx, Action<SKCanvas> draw) =>
            ctx.ApplyProcessor(new SkiaProcessor(draw));

        private sealed class SkiaProcessor : IImageProcessor
        {
            private readonly Action<SKCanvas> _draw;
            public SkiaProcessor(Action<SKCanvas> draw) { _draw = draw; }

            public IImageProcessor<TPixel> CreatePixelSpecificProcessor<TPixel>(Configuration configuration, Image<TPixel> source, Rectangle sourceRectangle)
                where TPixel : unmanaged, IPixel<TPixel>
            {
                // This stub draws only on Image<Rgba32> and throws NotSupportedException for any
                // other pixel type, whereas ImageSharp.Drawing draws on images of any pixel
                // format.
                if (source is not Image<Rgba32> image)
                    throw new NotSupportedException("Only Image<Rgba32> can be drawn on.");
                return new Pass<TPixel>(() => Execute(image));
            }

            /// <summary>
            /// Draws straight into the image's pixel memory. Large images are held in several
            /// buffers of whole rows; each gets its own Skia bitmap over that memory, shifted to
            /// its first row, so no pixel is copied.
            /// </summary>
            private unsafe void Execute(Image<Rgba32> image)
            {
                int firstRow = 0;
                foreach (Memory<Rgba32> memory in image.GetPixelMemoryGroup())
                {
                    int rows = memory.Length / image.Width;
                    if (rows == 0) continue;
                    var info = new SKImageInfo(image.Width, rows, SKColorType.Rgba8888, SKAlphaType.Premul);
                    using MemoryHandle pin = memory.Pin();
                    using var bitmap = new SKBitmap();
                    bitmap.InstallPixels(info, (IntPtr)pin.Pointer, info.RowBytes);
                    using var canvas = new SKCanvas(bitmap);
                    canvas.Translate(0, -firstRow);
                    _draw(canvas);
                    firstRow += rows;
                }
            }
        }

        private sealed class Pass<TPixel> : IImageProcessor<TPixel> where TPixel : unmanaged, IPixel<TPixel>
        {
            private readonly Action _run;
            public Pass(Action run) { _run = run; }
            public void Execute() => _run();
            public void Dispose() { }
        }

        /// <summary>Collects the glyph outlines that SixLabors.Fonts lays out into one path.</summary>
        private sealed class OutlineRenderer : IGlyphRenderer
        {
            public SKPath Path { get; } = new SKPath { FillType = SKPathFillType.Winding };
            public void BeginFigure() { }
            public void MoveTo(Vector2 point) => Path.MoveTo(point.X, point.Y);
            public void LineTo(Vector2 point) => Path.LineTo(point.X, point.Y);
            public void QuadraticBezierTo(Vector2 control, Vector2 point) => Path.QuadTo(control.X, control.Y, point.X, point.Y);
            public void CubicBezierTo(Vector2 c1, Vector2 c2, Vector2 point) => Path.CubicTo(c1.X, c1.Y, c2.X, c2.Y, point.X, point.Y);
            public void EndFigure() => Path.Close();
            public bool BeginGlyph(in FontRectangle bounds, in GlyphRendererParameters parameters) => true;
            public void EndGlyph() { }
            public void BeginText(in FontRectangle bounds) { }
            public void EndText() { }
            public TextDecorations EnabledDecorations() => TextDecorations.None;
            public void SetDecoration(TextDecorations decorations, Vector2 start, Vector2 end, float thickness) { }
        }
    }
}
