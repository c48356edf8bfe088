using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Numerics;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace lorveTra;

// Reads an SVG drawing into closed 2D outlines (to extrude). Plain geometry
// elements (path, rect, circle, ellipse, polygon) are flattened into
// polygons. Curves become short runs of straight segments, and
// arcs/ellipses become polygons with many sides. Elements that are never
// drawn — inside <defs>/<clipPath>/<mask>/<pattern>/<symbol>/<marker>
// blocks — are skipped, as are shapes styled fill="none" or
// style="fill:none" themselves; only filled shapes count as the outline.
public static class SvgOutline
{
    // Segment counts: cubic and quadratic curves per segment, and full
    // ellipse outlines (circle/ellipse; arcs use a share of it). Larger
    // values give finer detail.
    private const int CurveSteps = 24;
    private const int EllipseSteps = 96;

    private static readonly Regex PathToken = new("[MmLlHhVvCcSsQqTtZzAa]|[-+]?(?:\\d+\\.?\\d*|\\.\\d+)(?:[eE][-+]?\\d+)?", RegexOptions.Compiled);
    private static readonly Regex NumberToken = new("[-+]?(?:\\d+\\.?\\d*|\\.\\d+)(?:[eE][-+]?\\d+)?", RegexOptions.Compiled);
    private static readonly Regex LeadingNumber = new("^\\s*[-+]?(?:\\d+\\.?\\d*|\\.\\d+)(?:[eE][-+]?\\d+)?", RegexOptions.Compiled);
    // Matches "fill: none" / "fill:none" inside a style string (any whitespace
    // around the colon), so an outline-only shape styled that way is not
    // taken for a filled one.
    private static readonly Regex NoFillStyle = new("fill\\s*:\\s*none", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    // <svg> element names whose contents are shape DEFINITIONS or reuse
    // declarations — never drawn directly. `path`/`g` etc. nested inside one
    // of these aren't standalone fillable shapes even though we'd otherwise
    // treat them as such.
    private static readonly HashSet<string> NotDrawn = new(["defs", "clipPath", "mask", "pattern", "symbol", "marker"]);

    // Reads every fillable shape found in `path` as closed polygons, in
    // model coordinates (y flipped from SVG's downward-positive screen
    // space).
    public static List<List<Vector2>> Read(string path)
    {
        XDocument doc = XDocument.Load(path);
        var result = new List<List<Vector2>>();    // every distinct fillable shape found in the file
        foreach (XElement el in doc.Descendants())
        {
            if (!IsFilled(el)) continue;
            foreach (List<Vector2> sub in Subpaths(el))
                if (Finish(sub) is { } poly)
                    result.Add(poly);
        }
        if (result.Count == 0)
            throw new InvalidOperationException("No filled shapes were found in this SVG. Outlines drawn with only a stroke (no fill) cannot be used.");
        return result;
    }

    // A filled shape (path/rect/circle/ellipse/polygon) that counts toward
    // the outline.
    //
    // SVG accepts fill="none" as an element's attribute, and also inside a
    // style="..." string; both mark the shape as not filled.
    private static bool IsFilled(XElement el)
    {
        if (el.Name.LocalName is not ("path" or "rect" or "circle" or "ellipse" or "polygon"))
            return false;
        // Never drawn directly — only referenced from elsewhere in the file —
        // so it isn't part of the visible outline.
        if (el.Ancestors().Any(a => NotDrawn.Contains(a.Name.LocalName)))
            return false;
        string? fill = ((string?)el.Attribute("fill"))?.Trim();
        string? style = (string?)el.Attribute("style");
        return fill != "none"
            && (style is null || !NoFillStyle.IsMatch(style));
    }

    // One fillable element's own perimeter(s), in SVG (downward-positive)
    // coordinates, ready to flip and close.
    private static List<List<Vector2>> Subpaths(XElement el) => el.Name.LocalName switch
    {
        "path" => ParsePath((string?)el.Attribute("d") ?? ""),
        "rect" => Rect(el),
        "circle" => Ellipse(Num(el, "cx"), Num(el, "cy"), Num(el, "r"), Num(el, "r")),
        "ellipse" => Ellipse(Num(el, "cx"), Num(el, "cy"), Num(el, "rx"), Num(el, "ry")),
        _ => Polygon((string?)el.Attribute("points") ?? ""),
    };

    private static List<Vector2>? Finish(List<Vector2> sub)
    {
        var v = sub.Select(p => new Vector2(p.X, -p.Y)).ToList();
        if (v.Count > 1 && v[^1] == v[0]) v.RemoveAt(v.Count - 1);
        return v.Count >= 3 ? v : null;
    }

    private static double Num(XElement el, string name)
    {
        Match m = LeadingNumber.Match((string?)el.Attribute(name) ?? "");
        return m.Success ? double.Parse(m.Value, CultureInfo.InvariantCulture) : 0;
    }

    private static List<List<Vector2>> Rect(XElement el)
    {
        double x = Num(el, "x"), y = Num(el, "y"), w = Num(el, "width"), h = Num(el, "height");
        if (w <= 0 || h <= 0) return [];
        return [[new((float)x, (float)y), new((float)(x + w), (float)y), new((float)(x + w), (float)(y + h)), new((float)x, (float)(y + h))]];
    }

    // A full ellipse outline as one closed polygon — many sides (never a few
    // chords), so the outline is smooth rather than visibly faceted.
    private static List<List<Vector2>> Ellipse(double cx, double cy, double rx, double ry)
    {
        if (rx <= 0 || ry <= 0) return [];
        var p = new List<Vector2>(EllipseSteps);
        for (int i = 0; i < EllipseSteps; i++)
        {
            double a = 2 * Math.PI * i / EllipseSteps;
            p.Add(new((float)(cx + rx * Math.Cos(a)), (float)(cy + ry * Math.Sin(a))));
        }
        return [p];
    }

    private static List<List<Vector2>> Polygon(string points)
    {
        var nums = NumberToken.Matches(points)
            .Select(m => (float)double.Parse(m.Value, CultureInfo.InvariantCulture)).ToList();
        var p = new List<Vector2>();
        for (int i = 0; i + 1 < nums.Count; i += 2) p.Add(new(nums[i], nums[i + 1]));
        return p.Count >= 3 ? [p] : [];
    }

    private static List<List<Vector2>> ParsePath(string d)
    {
        List<string> tokens = PathToken.Matches(d).Select(m => m.Value).ToList();
        var subs = new List<List<Vector2>>();
        var cur = new List<Vector2>();  // building sub-path
        var pos = Vector2.Zero;
        var start = Vector2.Zero;       // subpath start (for Z close)
        var lastCtrl = Vector2.Zero;    // for smooth S/T
        char prevCmd = '\0', cmd = '\0';
        int i = 0;

        double Next()
        {
            if (i >= tokens.Count || char.IsLetter(tokens[i][0]))
                throw new InvalidOperationException("This SVG path could not be read.");
            return double.Parse(tokens[i++], CultureInfo.InvariantCulture);
        }

        // Arc flags are single digits and may be written run together with
        // the numbers that follow them.
        bool NextFlag()
        {
            if (i < tokens.Count && tokens[i].Length > 1 && tokens[i][0] is ('0' or '1'))
            {
                char f = tokens[i][0];
                tokens[i] = tokens[i][1..];
                return f == '1';
            }
            return Next() != 0;
        }

        Vector2 NextPt(bool rel)
        {
            float x = (float)Next(), y = (float)Next();
            return rel ? pos + new Vector2(x, y) : new(x, y);
        }

        void Add(Vector2 p)
        {
            if (cur.Count == 0) cur.Add(pos);
            cur.Add(p);
            pos = p;
        }

        void Cubic(Vector2 p0, Vector2 c1, Vector2 c2, Vector2 p3)
        {
            for (int s = 1; s <= CurveSteps; s++)
            {
                float t = (float)s / CurveSteps, u = 1 - t;
                Add(u * u * u * p0 + 3 * u * u * t * c1 + 3 * u * t * t * c2 + t * t * t * p3);
            }
        }
        void Quad(Vector2 p0, Vector2 c, Vector2 p2)
            => Cubic(p0, p0 + (2f / 3) * (c - p0), p2 + (2f / 3) * (c - p2), p2);

        while (i < tokens.Count)
        {
            if (char.IsLetter(tokens[i][0]))
                cmd = tokens[i++][0];
            else if (cmd is '\0' or 'Z' or 'z')
                throw new InvalidOperationException("This SVG path could not be read.");
            // M's implicit-repeat commands become L, like SVG requires
            else if (cmd == 'M') cmd = 'L';
            else if (cmd == 'm') cmd = 'l';

            bool rel = char.IsLower(cmd);
            switch (char.ToUpperInvariant(cmd))
            {
                case 'M':
                    if (cur.Count > 0) subs.Add(cur);
                    pos = NextPt(rel); start = pos;
                    cur = [pos];
                    break;
                case 'L': Add(NextPt(rel)); break;
                case 'H':
                {
                    float x = (float)Next();
                    Add(new(rel ? pos.X + x : x, pos.Y));
                    break;
                }
                case 'V':
                {
                    float y = (float)Next();
                    Add(new(pos.X, rel ? pos.Y + y : y));
                    break;
                }
                case 'C':
                {
                    Vector2 c1 = NextPt(rel), c2 = NextPt(rel), end = NextPt(rel);
                    Cubic(pos, c1, c2, end);
                    lastCtrl = c2;
                    break;
                }
                case 'S':
                {
                    Vector2 c1 = (prevCmd is 'C' or 'S') ? 2 * pos - lastCtrl : pos;
                    Vector2 c2 = NextPt(rel), end = NextPt(rel);
                    Cubic(pos, c1, c2, end);
                    lastCtrl = c2;
                    break;
                }
                case 'Q':
                {
                    Vector2 c = NextPt(rel), end = NextPt(rel);
                    Quad(pos, c, end);
                    lastCtrl = c;
                    break;
                }
                case 'T':
                {
                    Vector2 c = (prevCmd is 'Q' or 'T') ? 2 * pos - lastCtrl : pos;
                    Vector2 end = NextPt(rel);
                    Quad(pos, c, end);
                    lastCtrl = c;
                    break;
                }
                case 'A':
                {
                    double rx = Next(), ry = Next(), ang = Next();
                    bool large = NextFlag(), sweep = NextFlag();
                    Vector2 end = NextPt(rel);
                    Arc(pos, rx, ry, ang, large, sweep, end, Add);
                    break;
                }
                case 'Z':
                    if (cur.Count > 0) subs.Add(cur);
                    cur = [];
                    pos = start;
                    break;
            }
            prevCmd = char.ToUpperInvariant(cmd);
        }
        if (cur.Count > 0) subs.Add(cur);
        return subs;
    }

    // SVG elliptical arc -> flattened line segments (endpoint-to-center
    // parameterization, per SVG spec F.6.5).
    private static void Arc(Vector2 p0, double rx, double ry, double angleDeg,
        bool large, bool sweep, Vector2 p1, Action<Vector2> add)
    {
        if (p0 == p1) return;
        rx = Math.Abs(rx);
        ry = Math.Abs(ry);
        if (rx == 0 || ry == 0)
        {
            add(p1);
            return;
        }

        double phi = angleDeg * Math.PI / 180;
        double cos = Math.Cos(phi), sin = Math.Sin(phi);
        double dx = (p0.X - p1.X) / 2f, dy = (p0.Y - p1.Y) / 2f;
        double x1 = cos * dx + sin * dy;
        double y1 = -sin * dx + cos * dy;

        // Radii too small to reach the end point are scaled up just enough.
        double lambda = x1 * x1 / (rx * rx) + y1 * y1 / (ry * ry);
        if (lambda > 1)
        {
            double scale = Math.Sqrt(lambda);
            rx *= scale;
            ry *= scale;
        }

        double num = rx * rx * ry * ry - rx * rx * y1 * y1 - ry * ry * x1 * x1;
        double den = rx * rx * y1 * y1 + ry * ry * x1 * x1;
        double coef = Math.Sqrt(Math.Max(0, num / den)) * (large == sweep ? -1 : 1);
        double cxp = coef * rx * y1 / ry;
        double cyp = -coef * ry * x1 / rx;
        double cx = cos * cxp - sin * cyp + (p0.X + p1.X) / 2f;
        double cy = sin * cxp + cos * cyp + (p0.Y + p1.Y) / 2f;

        double ux = (x1 - cxp) / rx, uy = (y1 - cyp) / ry;
        double vx = (-x1 - cxp) / rx, vy = (-y1 - cyp) / ry;
        double theta = Math.Atan2(uy, ux);
        double delta = Math.Atan2(ux * vy - uy * vx, ux * vx + uy * vy);
        if (!sweep && delta > 0) delta -= 2 * Math.PI;
        else if (sweep && delta < 0) delta += 2 * Math.PI;

        int steps = Math.Max(2, (int)Math.Ceiling(Math.Abs(delta) / (2 * Math.PI) * EllipseSteps));
        for (int s = 1; s <= steps; s++)
        {
            double a = theta + delta * s / steps;
            add(s == steps
                ? p1
                : new Vector2(
                    (float)(cx + rx * Math.Cos(a) * cos - ry * Math.Sin(a) * sin),
                    (float)(cy + rx * Math.Cos(a) * sin + ry * Math.Sin(a) * cos)));
        }
    }
}
