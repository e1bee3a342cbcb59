/*
 * The meter's placement along one screen axis: its distance from the chosen edge (near: left or
 * top, far: right or bottom) as a fraction of the screen, so that it grows away from that edge.
 */
using System;

namespace BrigadeDps;

internal readonly struct WindowAnchorAxis
{
    private readonly bool far;

    /// <summary>Distance from the chosen edge as a fraction of the screen, 0 to 1.</summary>
    internal float MarginFraction { get; }

    internal WindowAnchorAxis(bool far, float marginFraction)
    {
        this.far = far;
        MarginFraction = marginFraction;
    }

    /// <summary>
    /// Clamps the near-edge position, then keeps its distance from the chosen edge.
    /// </summary>
    internal static WindowAnchorAxis Capture(float position, float size, float screen, float padding, bool far)
    {
        position = Clamp(position, size, screen, padding);
        var distance = far ? screen - position - size : position;
        return new WindowAnchorAxis(far, Math.Clamp(distance / screen, 0f, 1f));
    }

    /// <summary>
    /// The near-edge position for the current size, clamped inside the margin.
    /// </summary>
    internal float Resolve(float size, float screen, float margin)
    {
        var distance = MarginFraction * screen;
        return Clamp(far ? screen - distance - size : distance, size, screen, margin);
    }

    /// <summary>
    /// Keeps the window between margin and screen - size - margin; margin when it is too large.
    /// </summary>
    internal static float Clamp(float position, float size, float screen, float margin) =>
        Math.Max(margin, Math.Min(position, screen - size - margin));
}
