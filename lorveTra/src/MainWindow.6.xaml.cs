using lorveTra.Configurators;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Numerics;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using System.Runtime.InteropServices;

namespace lorveTra
{
    public partial class MainWindow : Window
    {
        // Draw-tool colors.
        private static readonly Vector3 DrawGreen = new(0.09f, 0.64f, 0.29f);
        private static readonly Vector3 DrawGreenDim = new(0.1f, 0.42f, 0.24f);
        private static readonly Vector3 DrawAmber = new(0.96f, 0.62f, 0.04f);
        private static readonly Vector3 DrawBlue = new(0.15f, 0.39f, 0.92f);
        private static readonly Vector3 DrawStart = new(0.93f, 0.28f, 0.6f);
        private static readonly Vector3 EdgeRed = new(0.94f, 0.27f, 0.27f);

        /// <summary>
        /// The in-app Generate definitions for the edge generators. Their build step
        /// returns no mesh.
        /// </summary>
        private static readonly GenDef ChamferDef = new("chamfer", "Chamfer", "Chamfer", Vector3.One,
            new[] { new GenField("size", "Chamfer size (mm)", GenKind.Number, 2, 0.01, 1000, null) },
            _ => null, null, null, null);
        private static readonly GenDef FilletDef = new("fillet", "Fillet", "Fillet", Vector3.One,
            new[] { new GenField("size", "Fillet radius (mm)", GenKind.Number, 2, 0.01, 1000, null) },
            _ => null, null, null, null);
        private static readonly GenDef FacetDef = new("facet", "Facet", "Facet", Vector3.One,
            new[]
            {
                new GenField("size", "Facet size (mm)", GenKind.Number, 2, 0.01, 1000, null),
                new GenField("facets", "Number of facets", GenKind.Integer, 3, 1, 32, null),
            },
            _ => null, null, null, null);

        // Informational version of the assembly (e.g. "1.2.0+abc1234"), or "" when absent.
        private static readonly string AppVersion =
            Assembly.GetExecutingAssembly()
                .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? "";

        // The Generate generators that use a custom sidebar.
        private static readonly HashSet<string> SidebarGenerators =
            new() { "landscape", "pedestal", "plaque", "logwall", "tree", "shrub", "building", "barn" };

        // Magnet, ruler, paint and sculpt overlay colors.
        private static readonly Vector3 MagnetOrange = new(1f, 0.6f, 0.1f);
        private static readonly Vector3 MagnetCyan = new(0.1f, 0.85f, 0.9f);
        private static readonly Vector3 RulerRed = new(0.94f, 0.27f, 0.27f);
        private static readonly Vector3 PaintPreview = new(1f, 1f, 1f);
        private static readonly Vector3 SculptRed = new(1f, 0.23f, 0.19f);
        private static readonly Vector3 SculptGreen = new(0.13f, 0.77f, 0.37f);

        private double EffectiveStep() => Math.Max(SelectedStep(), 0.01f); // current step, at least 0.01

        /// <summary>Re-applies the transparency entered in the transparency box.</summary>
        private void ApplyTransparency() => Transparency_Click(TransparencyBox, new RoutedEventArgs());

        /// <summary>
        /// Theme-dependent brushes: each resource key with its dark and its light value.
        /// </summary>
        private static readonly (object Key, string Dark, string Light)[] ThemeBrushes =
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
            // Built-in system color keys.
            (SystemColors.WindowBrushKey, "#111A2E", "#FFFFFF"),
            (SystemColors.WindowTextBrushKey, "#D6DEEF", "#1E2638"),
            (SystemColors.ControlBrushKey, "#263A60", "#E6EBF3"),
            (SystemColors.ControlTextBrushKey, "#D6DEEF", "#1E2638"),
        };

        // Section-header text colors.
        private static readonly (string Name, string Hex)[] SectionTextColors =
        {
            ("HistoryText", "#9FD4FF"), ("FileText", "#A6F2C8"), ("ModeText", "#CBB8FF"),
            ("EditText", "#FFD29C"), ("DrawText", "#FFB0CC"), ("EdgesText", "#FFF3A3"),
            ("SnapText", "#9AF0EE"), ("GroupText", "#C6F29A"), ("BooleanText", "#FFA9A0"),
            ("PlaneText", "#F5C2FF"), ("AlignText", "#B9C6FF"), ("MagnetText", "#FFE08A"),
            ("GenerateText", "#E8C9A8"), ("SculptText", "#B8F0E0"),
        };

        // Parent tints for the solids editor: a User body gets amber and a Solid body green.
        private static readonly Vector3 UserTint = new(0.96f, 0.62f, 0.04f);   // #F59E0B
        private static readonly Vector3 ModelTint = new(0.09f, 0.64f, 0.29f);  // #16A34A

        // Swatch palette (20 colors).
        private static readonly string[] SwatchHex =
        {
            "#F97316", "#2563EB", "#22C55E", "#EF4444", "#EAB308", "#A855F7", "#06B6D4", "#EC4899",
            "#374151", "#D1D5DB", "#6B7280", "#92400E", "#FFFFFF", "#000000", "#84CC16", "#14B8A6",
            "#4F46E5", "#F43F5E", "#0EA5E9", "#78350F",
        };

        /// <summary>
        /// One snap magnet side: the node, its local-space point and the local unit outward normal.
        /// </summary>
        private sealed record MagnetSide(SceneNode Node, Vector3 LocalPoint, Vector3 LocalNormal);

        /// <summary>
        /// A Ruler measurement between two world points, with its readout label.
        /// </summary>
        private sealed class RulerMeasure
        {
            public Vector3 A;                                                 // first world point
            public Vector3 B;                                                 // second world point
            public System.Windows.Controls.Primitives.Popup? Label;           // readout popup
            public TextBlock? Text;                                           // readout text
        }

        /// <summary>
        /// A node's position in the scene tree: its parent and its index there.
        /// </summary>
        private sealed record Slot(SceneNode Node, SceneNode Parent, int Index);

        private readonly record struct FitRequest(int Epoch, SceneNode Node, ShapeDef Def, Vector3 Size, float[] Start);

        internal sealed class WindowOwner(IntPtr handle) : System.Windows.Forms.IWin32Window
        {
            public IntPtr Handle { get; } = handle;
        }

        /// <summary>A body's shape parameters and mesh.</summary>
        private readonly record struct ShapeState(float[]? Params, EditMesh? Mesh)
        {
            public void Apply(SceneNode n)
            {
                n.ShapeParams = Params;
                n.Mesh = Mesh;
            }
        }
    }
}
