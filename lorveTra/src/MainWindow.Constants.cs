/*
 * Holds the window's shared constants and small helper types: tool and feedback colours as 0–1 RGB
 * vectors, night and light theme brush pairs keyed by resource key, sidebar label colours, axis
 * colours and swatch hex strings. Three edge tools are described only by their input fields, since
 * each build delegate returns null. Small records capture a magnet contact, a node's place under
 * its parent, a fit request tagged with an epoch, and a snapshot of shape parameters and mesh. A
 * handle wrapper lets Windows Forms code take this WPF window as owner.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using System.Reflection;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.Win32;

namespace lorveTra;

public partial class MainWindow : Window
{
    private double MagnetGrid()
    {
        // The float floor is widened to double, so a step of zero or below still gives a grid of
        // about 0.01 rather than zero.
        return Math.Max(SelectedStep(), 0.01f);
    }

    private void TransparencyCommitExternal()
    {
        // Calls the click handler directly with the transparency box as sender, so its commit
        // logic runs without a real click.
        Transparency_Click(TransparencyBox, new RoutedEventArgs());
    }

    private static readonly Vector3 DrawGreen = new(0.09f, 0.64f, 0.29f);
    private static readonly Vector3 DrawGreenDim = new(0.10f, 0.42f, 0.24f);
    private static readonly Vector3 DrawAmber = new(0.96f, 0.62f, 0.04f);
    private static readonly Vector3 DrawBlue = new(0.15f, 0.39f, 0.92f);
    private static readonly Vector3 DrawStart = new(0.93f, 0.28f, 0.60f);
    private static readonly Vector3 EdgeRed = new(0.94f, 0.27f, 0.27f);

    /// <summary>
    /// The build delegate ignores its argument and returns null for any input, as it does for the
    /// other two edge tools.
    /// </summary>
    private static readonly GenDef ChamferDef = new GenDef("chamfer", "Chamfer", "Chamfer", Vector3.One,
        new[] { new GenField("size", "Chamfer size (mm)", GenKind.Number, 2d, 0.01, 1000d, null) },
        _ => null, null, null, null);

    private static readonly GenDef FilletDef = new GenDef("fillet", "Fillet", "Fillet", Vector3.One,
        new[] { new GenField("size", "Fillet radius (mm)", GenKind.Number, 2d, 0.01, 1000d, null) },
        _ => null, null, null, null);

    /// <summary>
    /// Unlike chamfer and fillet, this tool carries a second, integer-kind field alongside the
    /// size.
    /// </summary>
    private static readonly GenDef FacetDef = new GenDef("facet", "Facet", "Facet", Vector3.One,
        new[]
        {
            new GenField("size", "Facet size (mm)", GenKind.Number, 2d, 0.01, 1000d, null),
            new GenField("facets", "Number of facets", GenKind.Integer, 3d, 1d, 32d, null)
        },
        _ => null, null, null, null);

    /// <summary>
    /// Falls back to an empty string when the assembly has no informational version attribute.
    /// </summary>
    private static readonly string AppVersion =
        Assembly.GetExecutingAssembly().GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? "";

    /// <summary>
    /// Membership tests use the default string comparer, so names must match in exact case.
    /// </summary>
    private static readonly HashSet<string> SidebarGenerators = new()
    {
        "landscape", "pedestal", "plaque", "logwall", "tree", "shrub", "building", "barn", "store", "factory", "railroad"
    };

    // ---------- Chrome colour theme ----------

    private static readonly (object Key, string Night, string Light)[] ThemeBrushes =
    {
        ("BgBrush", "#0B1120", "#F3F5F9"),
        ("PanelBrush", "#111A2E", "#FFFFFF"),
        ("LineBrush", "#25335A", "#C5CEDD"),
        ("TextBrush", "#D6DEEF", "#1E2638"),
        ("MutedBrush", "#7F90B5", "#5B6B8C"),
        ("ButtonBrush", "#263A60", "#E6EBF3"),
        ("HoverBrush", "#33497A", "#D5DEEC"),
        ("OverlayBrush", "#EE111A2E", "#EEFFFFFF"),
        ("WarnBrush", "#2A1D08", "#FFF4D6"),
        (SystemColors.WindowBrushKey, "#111A2E", "#FFFFFF"),
        (SystemColors.WindowTextBrushKey, "#D6DEEF", "#1E2638"),
        (SystemColors.ControlBrushKey, "#263A60", "#E6EBF3"),
        (SystemColors.ControlTextBrushKey, "#D6DEEF", "#1E2638")
    };

    /// <summary>
    /// Each entry pairs a pattern string with the colour for a sidebar section label.
    /// </summary>
    private static readonly (string Pattern, string Color)[] SectionTextColors =
    {
        ("HistoryText", "#9FD4FF"),
        ("FileText", "#A6F2C8"),
        ("ModeText", "#CBB8FF"),
        ("EditText", "#FFD29C"),
        ("DrawText", "#FFB0CC"),
        ("EdgesText", "#FFF3A3"),
        ("SnapText", "#9AF0EE"),
        ("GroupText", "#C6F29A"),
        ("BooleanText", "#FFA9A0"),
        ("PlaneText", "#F5C2FF"),
        ("AlignText", "#B9C6FF"),
        ("MagnetText", "#FFE08A"),
        ("GenerateText", "#E8C9A8"),
        ("SculptText", "#B8F0E0")
    };

    /// <summary>
    /// Static fields initialise in textual order, so these aliases must stay below DrawAmber and
    /// DrawGreen or they would read a zero vector.
    /// </summary>
    private static readonly Vector3 UserTint = DrawAmber;
    private static readonly Vector3 ModelTint = DrawGreen;

    /// <summary>
    /// Axis colours are WPF byte colours, unlike the float vectors used for drawing.
    /// </summary>
    private static readonly (Vector3 Axis, string Name, System.Windows.Media.Color Color)[] WidgetAxes =
    {
        (Vector3.UnitX, "X", System.Windows.Media.Color.FromRgb(239, 68, 68)),
        (Vector3.UnitY, "Y", System.Windows.Media.Color.FromRgb(34, 197, 94)),
        (Vector3.UnitZ, "Z", System.Windows.Media.Color.FromRgb(37, 99, 235))
    };

    private static readonly string[] SwatchHex =
    {
        // brights
        "#F97316", "#2563EB", "#22C55E", "#EF4444", "#EAB308", "#A855F7", "#06B6D4", "#EC4899",
        // neutrals
        "#374151", "#D1D5DB", "#6B7280", "#92400E", "#FFFFFF", "#000000",
        // extras
        "#84CC16", "#14B8A6", "#4F46E5", "#F43F5E", "#0EA5E9", "#78350F"
    };
    private static readonly Vector3 MagnetOrange = new(1f, 0.6f, 0.1f);
    private static readonly Vector3 MagnetCyan = new(0.1f, 0.85f, 0.9f);
    /// <summary>
    /// Same ordering rule: EdgeRed must be declared above this line.
    /// </summary>
    private static readonly Vector3 RulerRed = EdgeRed;

    /// <summary>
    /// Point and normal are kept in the node's local space.
    /// </summary>
    private sealed record MagnetSide(SceneNode Node, Vector3 LocalPoint, Vector3 LocalNormal);

    /// <summary>
    /// A mutable class with public fields, so its endpoints and label can be updated in place.
    /// </summary>
    private sealed class RulerMeasure
    {
        public System.Numerics.Vector3 A, B;
        public ChildOverlay Label;
        public System.Windows.Controls.TextBlock Text;
    }

    private sealed record Slot(SceneNode Node, SceneNode Parent, int Index);

    private static readonly Vector3 PaintPreview = new(1f, 1f, 1f);

    private static readonly Vector3 SculptRed = new(1f, 0.23f, 0.19f), SculptGreen = new(0.13f, 0.77f, 0.37f);

    /// <summary>
    /// Start is nullable.
    /// </summary>
    private readonly record struct FitRequest(int Epoch, SceneNode Node, ShapeDef Def, Vector3 Size, float[]? Start);

    private readonly record struct ShapeState(float[]? Params, EditMesh? Mesh)
    {
        /// <summary>
        /// Writes both fields unconditionally, so a snapshot holding nulls clears the node's
        /// parameters or mesh.
        /// </summary>
        public void Apply(SceneNode n) { n.ShapeParams = Params; n.Mesh = Mesh; }
    }

    internal sealed class WindowOwner : System.Windows.Forms.IWin32Window
    {
        /// <summary>
        /// Wraps a native window handle so it can be passed wherever Windows Forms expects an
        /// IWin32Window owner.
        /// </summary>
        public WindowOwner(nint handle)
        {
            Handle = handle;
        }

        public nint Handle { get; }
    }
}
