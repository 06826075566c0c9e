// Stand-in for SixLabors.ImageSharp.Drawing (a package we may not use): Fill, DrawPolygon and the
// ImageSharp 3.x DrawImage overload with a source rectangle, built on ImageSharp 2.1's own API.
using System.Numerics;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;

namespace SixLabors.ImageSharp.Drawing.Processing
{
    public static class DrawingExtensions
    {
        // Paints every pixel with the colour (blended over what is there, as ImageSharp.Drawing does).
        public static IImageProcessingContext Fill(this IImageProcessingContext source, Color color)
        {
            Vector4 paint = color.ToPixel<RgbaVector>().ToVector4();
            return source.ProcessPixelRowsAsVector4(row =>
            {
                for (int x = 0; x < row.Length; x++)
                {
                    row[x] = Over(paint, row[x]);
                }
            }, PixelConversionModifiers.None);
        }

        // Draws the closed outline through the points. Pixel (x, y) is painted when its position lies within
        // thickness / 2 of a side, so a 1 px line on whole coordinates covers exactly one pixel row or column.
        // Whatever falls outside the image is left out.
        public static IImageProcessingContext DrawPolygon(
            this IImageProcessingContext source, Color color, float thickness, params PointF[] points)
        {
            Vector4 paint = color.ToPixel<RgbaVector>().ToVector4();
            float half = Math.Max(thickness, 1f) / 2f;
            PointF[] corners = (PointF[])points.Clone();
            float top = corners.Min(p => p.Y) - half;
            float bottom = corners.Max(p => p.Y) + half;
            return source.ProcessPixelRowsAsVector4((Span<Vector4> row, Point start) =>
            {
                if (start.Y < top || start.Y > bottom)
                {
                    return;
                }
                for (int x = 0; x < row.Length; x++)
                {
                    // Each pixel is painted once, even where two sides meet.
                    if (OnOutline(start.X + x, start.Y, corners, half))
                    {
                        row[x] = Over(paint, row[x]);
                    }
                }
            }, PixelConversionModifiers.None);
        }

        // ImageSharp 3.x overload: draws the part of image inside sourceRectangle (clipped to the image) at
        // location. The caller's image is neither changed nor disposed; nothing is drawn if nothing overlaps.
        public static IImageProcessingContext DrawImage(
            this IImageProcessingContext source, Image image, Point location, Rectangle sourceRectangle, float opacity)
        {
            Rectangle part = Rectangle.Intersect(sourceRectangle, image.Bounds());
            Rectangle target = Rectangle.Intersect(
                new Rectangle(location, part.Size), new Rectangle(Point.Empty, source.GetCurrentSize()));
            if (part.Width <= 0 || part.Height <= 0 || target.Width <= 0 || target.Height <= 0)
            {
                return source;
            }
            using (Image cropped = image.Clone(o => o.Crop(part)))
            {
                // ImageSharp applies each processor at once, so the clone may go when this returns.
                return source.DrawImage(cropped, location, opacity);
            }
        }

        private static bool OnOutline(float x, float y, PointF[] corners, float half)
        {
            for (int i = 0; i < corners.Length; i++)
            {
                if (DistanceToSegment(x, y, corners[i], corners[(i + 1) % corners.Length]) <= half)
                {
                    return true;
                }
            }
            return false;
        }

        private static float DistanceToSegment(float x, float y, PointF a, PointF b)
        {
            float dx = b.X - a.X;
            float dy = b.Y - a.Y;
            float lengthSquared = dx * dx + dy * dy;
            float t = lengthSquared == 0f ? 0f : ((x - a.X) * dx + (y - a.Y) * dy) / lengthSquared;
            t = Math.Max(0f, Math.Min(1f, t));
            float ex = x - (a.X + t * dx);
            float ey = y - (a.Y + t * dy);
            return (float)Math.Sqrt(ex * ex + ey * ey);
        }

        // Source-over blending of unpremultiplied RGBA values.
        private static Vector4 Over(Vector4 top, Vector4 bottom)
        {
            float alpha = top.W + bottom.W * (1f - top.W);
            if (alpha <= 0f)
            {
                return Vector4.Zero;
            }
            Vector3 rgb = (new Vector3(top.X, top.Y, top.Z) * top.W
                + new Vector3(bottom.X, bottom.Y, bottom.Z) * bottom.W * (1f - top.W)) / alpha;
            return new Vector4(rgb, alpha);
        }
    }
}
