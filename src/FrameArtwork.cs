/*
 * Renders a 192×192 ARGB frame for the sliced sprite by evaluating a distance-based shape at four
 * subsamples per pixel. Distances to the nearest edge on each axis mirror one corner design into
 * all four corners. Samples more than 34 pixels from both edges are skipped, so all drawing stays
 * inside the 48-pixel slice border. Segment supplies point-to-line distances for the gem strokes.
 */
using System;

namespace BrigadeDps;

/// <summary>
/// Procedural glass frame with corner gems, used as a Unity sliced sprite. Pixels are ARGB.
/// </summary>
public static class FrameArtwork
{
    public const int Size = 192;
    public const int Slice = 48;
    public static uint[] CreatePixels()
    {
        // Row-major layout. Pixels that are never written stay 0, which is fully transparent.
        var pixels = new uint[Size * Size];
        for (int y = 0; y < Size; y++)
        for (int x = 0; x < Size; x++)
        {
            double red = 0, green = 0, blue = 0, alpha = 0;
            const int sampleCount = 2 * 2;
            for (int sy = 0; sy < 2; sy++)
            for (int sx = 0; sx < 2; sx++)
            {
                // Subsamples sit at offsets 0.25 and 0.75 inside the pixel.
                double px = x + (sx + 0.5) / 2;
                double py = y + (sy + 0.5) / 2;
                // Distance to the nearer vertical edge and the nearer horizontal edge; this
                // folding gives the four-way symmetry.
                double edgeX = Math.Min(px, Size - px), edgeY = Math.Min(py, Size - py);
                // Depth inside the frame: inset 2 from each edge and cut by a diagonal. The factor
                // .7071 turns edgeX + edgeY − 13 into a perpendicular distance.
                double d = Math.Min(Math.Min(edgeX - 2, edgeY - 2), (edgeX + edgeY - 13) * .7071);
                if ((edgeX > 35 && edgeX < 42 && edgeY < 6) || (edgeY > 35 && edgeY < 42 && edgeX < 6)) d -= 3;
                // Skips samples outside the outline, and also samples in the empty middle region.
                if (d < 0 || Math.Min(edgeX, edgeY) > 34) continue;
                double bevel = d < 3 ? .16 : d < 8 ? .27 : .19;
                if (edgeX + edgeY < 26 && d > 3 && d < 7) bevel = .34;
                if (edgeX > 38 && edgeX < 43 && edgeY > 26 || edgeY > 38 && edgeY < 43 && edgeX > 26) bevel *= .7;
                // Distance to a ring of radius 7 centred at (22,22). The lines below add straight
                // strokes by taking the minimum distance.
                double shape = Math.Abs(Math.Sqrt((edgeX - 22) * (edgeX - 22) + (edgeY - 22) * (edgeY - 22)) - 7);
                if (edgeX >= 30) shape = Math.Min(shape, Math.Min(Math.Abs(edgeY - 14), Math.Abs(edgeY - 23)));
                if (edgeY >= 30) shape = Math.Min(shape, Math.Min(Math.Abs(edgeX - 14), Math.Abs(edgeX - 23)));
                shape = Math.Min(shape, Segment(edgeX, edgeY, 22, 15, 34, 14));
                shape = Math.Min(shape, Segment(edgeX, edgeY, 15, 22, 14, 34));
                shape = Math.Min(shape, Segment(edgeX, edgeY, 29, 22, 34, 23));
                shape = Math.Min(shape, Segment(edgeX, edgeY, 22, 29, 23, 34));
                shape = Math.Min(shape, Segment(edgeX, edgeY, 9, 22, 10, 10));
                shape = Math.Min(shape, Segment(edgeX, edgeY, 10, 10, 22, 9));
                shape = Math.Min(shape, Segment(edgeX, edgeY, 10, 17, 17, 10));
                shape = Math.Min(shape, Segment(edgeX, edgeY, 30, 34, 34, 30));
                shape = Math.Min(shape, Segment(edgeX, edgeY, 34, 30, 34, 34));
                shape = Math.Min(shape, Segment(edgeX, edgeY, 34, 34, 30, 34));
                // gemMask is 1 within 0.25 of a stroke and fades to 0 at 1.25. The gem term adds a
                // Gaussian glow around it.
                double gem = .30 * Math.Exp(-(shape * shape) / 7), gemMask = Math.Clamp(1.25 - shape, 0, 1);
                red += Math.Min(1, (bevel + gem) * (1 - gemMask) + .98 * gemMask);
                green += Math.Min(1, (bevel * .97 + gem) * (1 - gemMask) + .98 * gemMask);
                blue += Math.Min(1, (bevel * 1.13 + gem) * (1 - gemMask) + 1 * gemMask);
                alpha++;
            }
            // Colour is averaged over covered samples only and alpha is coverage. For example, 2
            // of 4 samples gives alpha round(127.5) = 128.
            if (alpha == 0) continue;
            uint r = (uint)Math.Round(red / alpha * 255), g = (uint)Math.Round(green / alpha * 255), b = (uint)Math.Round(blue / alpha * 255);
            pixels[y * Size + x] = ((uint)Math.Round(alpha / sampleCount * 255) << 24) | (r << 16) | (g << 8) | b;
        }
        return pixels;
    }

    /// <summary>
    /// Projects the point onto line AB, clamps t to [0,1] to stay on the segment, and returns the
    /// distance to that closest point.
    /// </summary>
    private static double Segment(double x, double y, double ax, double ay, double bx, double by)
    {
        double dx = bx - ax, dy = by - ay;
        double t = Math.Clamp(((x - ax) * dx + (y - ay) * dy) / (dx * dx + dy * dy), 0, 1);
        dx = x - ax - t * dx; dy = y - ay - t * dy;
        return Math.Sqrt(dx * dx + dy * dy);
    }
}
