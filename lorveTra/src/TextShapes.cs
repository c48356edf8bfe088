/*
 * Turns a line of typed text into closed polygon rings, then into a solid mesh. Outline normalises
 * line breaks and sets the text with a WPF typeface at a fixed em size. It flattens the text
 * geometry to polylines, within a tolerance derived from the model scale, and maps each figure to
 * a Y-up ring scaled to the requested cap height. Build passes those rings and the thickness to
 * DrawnShapes.ExtrudeRings and keeps only its mesh. Outline throws InvalidOperationException for
 * blank text or when no ring survives.
 */
using System.Globalization;
using System.Numerics;
using System.Windows;
using System.Windows.Media;

namespace lorveTra;

public enum TextAlign { Left, Center, Right }

/// <summary>Parameters for building a text shape, bundled so the dialog
/// passes one value instead of seven.</summary>
public sealed record TextOptions(string Text, string Font, bool Bold, bool Italic,
                                 TextAlign Align, float Height, float Thickness);

/// <summary>Converts a text options bundle into a planar shape and extrudes it
/// to the requested thickness.</summary>
public static class TextShapes
{
    /// <summary>UTF-16 length limit for the text.</summary>
    public const int MaxLength = 200;

    /// <summary>Em size, in em units, the glyph figures are generated at.</summary>
    private const double EmSize = 100.0;

    /// <summary>Largest deviation from the true curves on the finished glyph, in
    /// model units; the per-font tolerance is derived in <see cref="Outline"/>.</summary>
    private const double MaxCurveErrorMm = 0.01;

    /// <summary>Fallback cap height when the typeface reports none.</summary>
    private const double FallbackCapsHeight = 0.7;

    /// <summary>System font family names, deduplicated and sorted.</summary>
    public static List<string> FontNames() =>
        Fonts.SystemFontFamilies
            .Select(f => f.Source)
            .Distinct()
            .OrderBy(n => n, StringComparer.CurrentCultureIgnoreCase)
            .ToList();

    /// <summary>
    /// The options' text as glyph rings: uniform scale to the requested cap
    /// height, flattened to polylines within the per-font curve tolerance.
    /// Rings with fewer than three points are omitted.
    /// </summary>
    public static List<List<Vector2>> Outline(TextOptions o)
    {
        // "\r\n" is replaced before lone '\r', so a Windows line ending becomes one break rather
        // than two.
        string text = o.Text.Replace("\r\n", "\n").Replace('\r', '\n');
        if (text.Trim().Length == 0)
            throw new InvalidOperationException("Type some text first.");

        var typeface = new Typeface(
            new FontFamily(o.Font),
            o.Italic ? FontStyles.Italic : FontStyles.Normal,
            o.Bold ? FontWeights.Bold : FontWeights.Normal,
            FontStretches.Normal);

        // Scale to cap height (uppercase letter height, the practical size
        // measure): 'H' rises from the Y=0 baseline to capsHeight em units.
        // Fallback is a fraction most fonts' capital H actually reaches: the
        // plain EM box stands for ascender+descender, so it overshoots every
        // font, quietly and by font: heights came out inconsistent across fonts.
        double capsHeight = typeface.CapsHeight > 0.05
                          ? typeface.CapsHeight : FallbackCapsHeight;
        // Worked example: Height 10 with CapsHeight 0.7 gives 10 / (0.7 × 100) ≈ 0.143 model units
        // per em unit, so an H 70 em units tall comes out 10 high.
        float scale = (float)(o.Height / (capsHeight * EmSize));

        // Tolerance in em units, so the finished glyph stays within
        // MaxCurveErrorMm of the true curves; clamped at 0.002 em.
        double emTolerance = Math.Max(MaxCurveErrorMm / scale, 0.002);

        // With scale 0.143 the tolerance above is 0.01 / 0.143 ≈ 0.07 em units. The 0.002 floor
        // only takes over when scale exceeds 5, that is, for very tall text.
        var ft = new FormattedText(
            text, CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
            typeface, EmSize, Brushes.Black, 1.0);
        // Any alignment value other than Center or Right falls back to left alignment.
        ft.TextAlignment = o.Align switch
        {
            TextAlign.Center => TextAlignment.Center,
            TextAlign.Right  => TextAlignment.Right,
            _                => TextAlignment.Left
        };

        PathGeometry flat = ft
            .BuildGeometry(new Point(0, 0))
            // Tolerance is WPF's max deviation from the true curve: its
            // flattening contract, in em units.
            .GetFlattenedPathGeometry(emTolerance, ToleranceType.Absolute);

        var rings = new List<List<Vector2>>();
        // Each flattened figure becomes one ring, and this loop treats outer contours and holes
        // alike.
        foreach (PathFigure figure in flat.Figures)
        {
            var ring = new List<Vector2>();
            // The glyph to model space: the single place the text path picks up
            // its scale (the path arrives from FormattedText in em units): Y up,
            // cap height set above. WPF text is Y-down, so flip it.
            void AppendPoint(Point p)
            {
                // The Y flip also reverses the winding direction of every ring compared with the
                // WPF figure.
                var v = new Vector2((float)p.X * scale,
                                    (float)-p.Y * scale);
                // Drop repeats (segment joins); manifold closes rings itself.
                if (ring.Count == 0 || ring[^1] != v)
                    ring.Add(v);
            }

            AppendPoint(figure.StartPoint);
            foreach (PathSegment seg in figure.Segments)
            {
                // After flattening, only polyline and line segments are expected; any other
                // segment type is skipped without error.
                switch (seg)
                {
                    case PolyLineSegment pl:
                        foreach (Point p in pl.Points)
                            AppendPoint(p);
                        break;
                    case LineSegment line:
                        AppendPoint(line.Point);
                        break;
                }
            }
            // A closing point equal to the start is dropped as well, so the ring
            // stays exactly the flattened outline.
            if (ring.Count > 1 && ring[^1] == ring[0])
                ring.RemoveAt(ring.Count - 1);
            // A ring of one or two points encloses no area, which is why it is discarded here.
            if (ring.Count >= 3)
                rings.Add(ring);
        }

        // This throws when every figure collapsed below three points, for example when the text
        // holds only characters with no drawable outline.
        if (rings.Count == 0)
            throw new InvalidOperationException(
                "This font has no outlines for that text. " +
                "Try other characters or a different font.");

        // Rings are in model units with Y up. They hold no repeated neighbours and no closing
        // duplicate of the start point.
        return rings;
    }

    /// <summary>Builds the text into an editable face-list mesh, ready for
    /// <see cref="EditMesh.ToManifold"/>.</summary>
    public static EditMesh Build(TextOptions o) =>
        DrawnShapes.ExtrudeRings(Outline(o), o.Thickness).mesh;
}
