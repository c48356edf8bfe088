/*
 * Turns mouse rays into ruler measures with floating length labels, and ties menu items to the
 * toolbar toggles and combo boxes. A click goes to RulerDown, which asks RulerPoint for a snapped
 * point and then either opens a pending measure in _rulerActive or moves it into _rulerDone.
 * RulerMove drags the pending end. After any change to those two fields, RefreshRulerHook must run
 * so the per-frame UpdateRulerLabels subscription exists exactly while a measure exists.
 * BuildRulerOverlay supplies the red lines and end crosses for drawing, and BuildMenuLinks wires
 * each menu item to its control once.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Numerics;
using System.Windows;
using System.Windows.Controls;
using Media = System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Threading;
using ManifoldSharp;

namespace lorveTra;

// Ruler measuring, plus menu items linked to the toolbar buttons and combos.
public partial class MainWindow
{
    // A surface under the mouse wins; otherwise the ray meets the work plane.
    // The point snaps to the grid.
    private Vector3? RulerPoint(Ray ray)
    {
        Vector3 point;
        // A hit on scene geometry takes priority, so a measure can start on a part's surface
        // rather than on the plane beneath it.
        if (_scene.Raycast(ray) is { } hit)
        {
            point = hit.WorldPoint;
        }
        else
        {
            var normal = PlaneNormal;
            // Ray-plane intersection: t = dot(PlaneOrigin - origin, normal) / dot(direction,
            // normal); e.g. a ray from (0,0,10) going straight down onto a plane through the
            // origin with normal +Z gives denom -1 and t 10, landing at (0,0,0).
            float denom = Vector3.Dot(ray.Direction, normal);
            if (MathF.Abs(denom) <= 1e-6f) return null;   // ray parallel to the plane
            float t = Vector3.Dot(PlaneOrigin - ray.Origin, normal) / denom;
            if (t < 0f) return null;                      // plane behind the camera
            point = ray.Origin + ray.Direction * t;
        }
        // Surface hits are snapped too, each coordinate on its own.
        return new Vector3(SnapToGrid(point.X), SnapToGrid(point.Y), SnapToGrid(point.Z));
    }

    // First click starts a measure, the second one ends it
    private void RulerDown(Ray ray)
    {
        // A click that yields no point (parallel ray or plane behind the camera) is ignored
        // entirely, and any pending measure stays as it was.
        if (RulerPoint(ray) is not { } point) return;
        if (_rulerActive is null)
        {
            // A and B start equal, so the new measure has zero length and UpdateRulerLabel keeps
            // its label hidden until the mouse moves.
            _rulerActive = new RulerMeasure { A = point, B = point };
        }
        else
        {
            // A second click on the same snapped point is ignored, so no zero-length measure is
            // stored and the measure stays pending.
            if ((point - _rulerActive.A).LengthSquared() < 1e-12f) return;
            _rulerActive.B = point;
            _rulerDone.Add(_rulerActive);
            _rulerActive = null;
        }
        RefreshRulerHook();
    }

    private void RulerMove(Ray ray)
    {
        // Only the pending measure follows the mouse; a move that finds no point leaves B where it
        // was.
        if (_rulerActive is not null && RulerPoint(ray) is { } point)
            _rulerActive.B = point;
    }

    // Escape drops the pending measure, then the finished ones, then leaves the ruler
    private void RulerEscape()
    {
        if (_rulerActive is not null)
        {
            CancelRulerPending();
            Info("Ruler: click two points to measure.");
            return;
        }
        if (_rulerDone.Count > 0)
        {
            ClearRulerMeasure();
            Info("Ruler: click two points to measure.");
            return;
        }
        // Nothing is left to clear, so this third Escape turns the ruler tool off.
        SetRuler(false);
    }

    private void CancelRulerPending()
    {
        if (_rulerActive is null) return;
        CloseRulerLabel(_rulerActive);
        _rulerActive = null;
        RefreshRulerHook();
    }

    private void ClearRulerMeasure()
    {
        CancelRulerPending();
        foreach (var m in _rulerDone) CloseRulerLabel(m);
        _rulerDone.Clear();
        RefreshRulerHook();
    }

    private static void CloseRulerLabel(RulerMeasure m)
    {
        // Label and Text are cleared together because UpdateRulerLabel rebuilds both only when
        // Label is null and then assumes Text is set.
        m.Label?.Hide();
        m.Label?.Dispose();
        m.Label = null;
        m.Text = null;
    }

    // The per-frame label hook runs only while measures exist, so an idle window
    // pays nothing for it
    private void RefreshRulerHook()
    {
        // _rulerLive records whether the handler is attached, so it is added or removed at most
        // once; a second += would run UpdateRulerLabels twice per frame.
        bool live = _rulerActive is not null || _rulerDone.Count > 0;
        if (live == _rulerLive) return;
        _rulerLive = live;
        if (live) Media.CompositionTarget.Rendering += UpdateRulerLabels;
        else Media.CompositionTarget.Rendering -= UpdateRulerLabels;
    }

    // The current measures, the pending one included
    private IEnumerable<RulerMeasure> AllRulerMeasures() =>
        _rulerActive is null ? _rulerDone : _rulerDone.Append(_rulerActive);

    private List<(Vector3 Color, Vector3[] Points)> BuildRulerOverlay()
    {
        var lines = new List<(Vector3, Vector3[])>();
        // The cross arm grows with camera distance, so the end markers keep roughly the same
        // on-screen size as the view zooms; at distance 500 each arm is 6 units.
        float arm = _gl.CameraDistance * 0.012f;
        foreach (var m in AllRulerMeasures())
        {
            lines.Add((RulerRed, [m.A, m.B]));         // the measure line
            lines.Add((RulerRed, CrossAt(m.A, arm)));  // end cross
            lines.Add((RulerRed, CrossAt(m.B, arm)));
        }
        return lines;
    }

    /// <summary>
    /// Three pairs of points, each pair spanning 2r through c along one world axis.
    /// </summary>
    private static Vector3[] CrossAt(Vector3 c, float r) =>
    [
        c - Vector3.UnitX * r, c + Vector3.UnitX * r,
        c - Vector3.UnitY * r, c + Vector3.UnitY * r,
        c - Vector3.UnitZ * r, c + Vector3.UnitZ * r,
    ];

    private static string Mm(float v) => v.ToString("0.##", CultureInfo.InvariantCulture);
    /// <summary>
    /// There are 25.4 mm per inch, so 50.8 mm formats as "50.8 mm (2 in)"; the invariant culture
    /// keeps a dot as the decimal separator whatever the system locale.
    /// </summary>
    private static string Inches(float mm) => (mm / 25.4f).ToString("0.###", CultureInfo.InvariantCulture);
    private static string Dim(float mm) => $"{Mm(mm)} mm ({Inches(mm)} in)";

    private void UpdateRulerLabels(object? sender, EventArgs e)
    {
        // Runs on every rendered frame while the hook is attached, so labels track camera moves as
        // well as mouse moves.
        foreach (var m in AllRulerMeasures()) UpdateRulerLabel(m);
    }

    // The length label floats beside the measure's midpoint on screen
    private void UpdateRulerLabel(RulerMeasure m)
    {
        var span = m.B - m.A;
        // A zero-length measure, or a midpoint that TryProject rejects, hides the label rather
        // than leaving it at a stale spot.
        if (span.LengthSquared() < 1e-12f || !_gl.TryProject((m.A + m.B) / 2f, out Vector2 mid))
        {
            m.Label?.Hide();
            return;
        }
        string text = Dim(span.Length());
        // The label is built on the first frame it can be shown and is then reused; only its text
        // and position change.
        if (m.Label is null)
        {
            var block = new TextBlock
            {
                Foreground = Media.Brushes.White,
                FontSize = 13,
                FontWeight = FontWeights.SemiBold,
            };
            m.Text = block;
            var chip = new Border
            {
                Background = new Media.SolidColorBrush(Media.Color.FromRgb(127, 29, 29)),
                CornerRadius = new CornerRadius(4),
                Padding = new Thickness(8, 4, 8, 4),
                Child = block,
            };
            m.Label = new ChildOverlay(this, chip, true, 1);
        }
        m.Text!.Text = text;
        // The viewport's top-left corner goes to screen coordinates and then into the overlay
        // owner's client coordinates, and mid is added to it, so the chip sits 10 pixels right of
        // and below the projected midpoint.
        var origin = m.Label.ScreenToOwnerClient(ViewportHost.PointToScreen(new Point(0, 0)));
        m.Label.Show((int)(origin.X + mid.X + 10), (int)(origin.Y + mid.Y + 10), 4);
    }

    // ---- linked menu items (show + check the toolbar buttons) ----

    private void BuildMenuLinks()
    {
        LinkToggleMenu(SelectMenuItem, SelectBtn);
        LinkToggleMenu(MoveMenuItem, MoveBtn);
        LinkToggleMenu(RotateMenuItem, RotateBtn);
        LinkToggleMenu(ScaleMenuItem, ScaleBtn);
        LinkToggleMenu(SculptModeMenuItem, SculptBtn);
        LinkToggleMenu(TextureMenuItem, TextureBtn);
        LinkToggleMenu(DrawShapeMenuItem, DrawBtn);
        LinkToggleMenu(RevolveMenuItem, RevolveBtn);
        LinkToggleMenu(ChamferMenuItem, ChamferBtn);
        LinkToggleMenu(FilletMenuItem, FilletBtn);
        LinkToggleMenu(FacetMenuItem, FacetBtn);
        LinkToggleMenu(MagnetMenuItem, MagnetBtn);
        LinkToggleMenu(WorkplaneMenuItem, WorkplaneBtn);
        LinkToggleMenu(RulerMenuItem, RulerBtn);
        LinkChoiceMenu(AlignAxisMenu, AlignAxis);
        LinkChoiceMenu(SculptToolMenu, ToolBox);
        LinkChoiceMenu(BrushShapeMenu, BrushShapeBox);
    }

    private void LinkToggleMenu(MenuItem item, System.Windows.Controls.Primitives.ToggleButton source)
    {
        // Checkable, so the item can show a tick matching the button.
        item.IsCheckable = true;
        item.IsChecked = source.IsChecked == true;
        source.Checked += (_, _) => item.IsChecked = true;
        source.Unchecked += (_, _) => item.IsChecked = false;
        item.Click += (_, _) =>
        {
            // A radio button is only ever set from the menu, never cleared, so picking the current
            // tool again keeps it on.
            if (source is RadioButton) source.IsChecked = true;   // exclusive picks
            else
            {
                // Setting IsChecked alone doesn't run the button's Click handler, so Click is
                // raised by hand after the flip.
                source.IsChecked = !(source.IsChecked == true);   // toggles flip, then raise Click
                source.RaiseEvent(new RoutedEventArgs(            // so the button's handler runs
                    System.Windows.Controls.Primitives.ButtonBase.ClickEvent, source));
            }
            // A checkable menu item flips its own tick when clicked; this sets it back to the
            // source's actual state, e.g. when an already active radio tool is picked again.
            item.IsChecked = source.IsChecked == true;
        };
    }

    // The submenu mirrors the combo: an item picks its index, the combo's pick checks its item
    private void LinkChoiceMenu(MenuItem parent, ComboBox source)
    {
        var entries = parent.Items.OfType<MenuItem>().ToList();
        for (int i = 0; i < entries.Count; i++)
        {
            // The loop variable is copied so each lambda keeps its own index instead of sharing i.
            int index = i;
            // Setting SelectedIndex raises SelectionChanged, which then ticks the picked entry.
            entries[i].Click += (_, _) => source.SelectedIndex = index;
        }
        source.SelectionChanged += (_, _) =>
        {
            for (int i = 0; i < entries.Count; i++)
                entries[i].IsChecked = i == source.SelectedIndex;
        };
        // Initial sync, because SelectionChanged hasn't fired for the combo's starting pick.
        for (int i = 0; i < entries.Count; i++) entries[i].IsChecked = i == source.SelectedIndex;
    }
}
