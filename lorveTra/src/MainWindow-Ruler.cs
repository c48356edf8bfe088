// Ruler: click-to-click measurement.
using System.Numerics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace lorveTra;

public partial class MainWindow {
  /// <summary>One measurement: <see cref="A"/> and <see cref="B"/>, and the open label showing its length.</summary>
  private sealed class RulerMeasure {
    public Vector3 A;
    public Vector3 B;
    public Popup? Label;
    public TextBlock? Text;
  }

  private void Ruler_Click(object? sender, RoutedEventArgs e) => SetRuler(RulerBtn.IsChecked == true);

  private void SetRuler(bool on) {
    if (on == _rulerOn) return;
    _rulerOn = on;
    RulerBtn.IsChecked = on;
    if (on) {
      SetPlanePicking(false);
      SetDrawKind(null);
      SetEdgeOp(null);
      SetMagnet(false);
      SelectBtn.IsChecked = true;
      _scene.Selected = null;
      Info("Ruler: click two points to measure. Each pair makes a measurement. Esc clears them all, M leaves the ruler.");
    } else {
      ClearRulerMeasure();
      Info("Ready");
    }
    RefreshRulerHook();
  }

  /// <summary>The point under the cursor, snapped to the grid: on the surface that was hit, or else on the picking plane.</summary>
  private Vector3? RulerPoint(Ray ray) {
    Vector3 raw;
    if (_scene.Raycast(ray) is { } hit) raw = hit.WorldPoint;
    else {
      // Plane fallback: where the ray meets the picking plane.
      var normal = PlaneNormal;
      var facing = Vector3.Dot(ray.Direction, normal);
      if (MathF.Abs(facing) <= 1e-6f) return null; // Parallel to the picking plane: no stable point.
      var distance = Vector3.Dot(PlaneOrigin - ray.Origin, normal) / facing;
      if (distance < 0) return null; // Behind the camera.
      raw = ray.Origin + ray.Direction * distance;
    }
    return new Vector3(SnapToGrid(raw.X), SnapToGrid(raw.Y), SnapToGrid(raw.Z));
  }   
  
  private void RulerDown(Ray ray) {
    if (RulerPoint(ray) is not { } snapped) return;
    var point = snapped;
    if (_rulerActive is null) _rulerActive = new RulerMeasure { A = point, B = point };
    else {
      if ((point - _rulerActive.A).LengthSquared() < 1e-12f) return;
      _rulerActive.B = point;
      _rulerDone.Add(_rulerActive);
      _rulerActive = null;
    }
    RefreshRulerHook();
  }

  private void RulerMove(Ray ray) {
    if (_rulerActive is null) return;
    if (RulerPoint(ray) is { } snapped) _rulerActive.B = snapped;
  }

  private void RulerEscape() {
    // Esc peels off: the in-progress point first, then finished measurements, then the ruler itself.
    if (_rulerActive is not null) { CancelRulerPending(); Info("Ruler: click two points to measure."); }
    else if (_rulerDone.Count > 0) { ClearRulerMeasure(); Info("Ruler: click two points to measure."); }
    else SetRuler(false);
  }

  private void CancelRulerPending() {
    if (_rulerActive is null) return;
    CloseRulerLabel(_rulerActive); _rulerActive = null;
    RefreshRulerHook();
  }

  /// <summary>Resets the ruler's points and in-progress measurements entirely.</summary>
  private void ClearRulerMeasure() {
    CancelRulerPending();
    foreach (var m in _rulerDone) CloseRulerLabel(m);
    _rulerDone.Clear();
    RefreshRulerHook();
  }

  private static void CloseRulerLabel(RulerMeasure m) {
    if (m.Label is not null) m.Label.IsOpen = false;
    m.Label = null; m.Text = null;
  }

  /// <summary>Hooks the per-frame label update only while the ruler has something to measure.</summary>
  private void RefreshRulerHook() {
    bool want = _rulerActive is not null || _rulerDone.Count > 0;
    if (want == _rulerLive) return;
    _rulerLive = want;
    if (want) System.Windows.Media.CompositionTarget.Rendering += UpdateRulerLabels;
    else System.Windows.Media.CompositionTarget.Rendering -= UpdateRulerLabels;
  }

  /// <summary>Every live measurement: the finished ones, plus the in-progress one while you're picking it.</summary>
  private IEnumerable<RulerMeasure> AllRulerMeasures() =>
    _rulerActive is null ? _rulerDone : _rulerDone.Append(_rulerActive);

  private List<(Vector3 Color, Vector3[] Points)> BuildRulerOverlay() {
    var overlay = new List<(Vector3, Vector3[])>();
    var r = _gl.CameraDistance * 0.012f;
    foreach (var m in AllRulerMeasures()) {
      overlay.Add((RulerRed, [m.A, m.B]));
      overlay.Add((RulerRed, CrossAt(m.A, r)));
      overlay.Add((RulerRed, CrossAt(m.B, r)));
    }
    return overlay;
  }

  /// <summary>A three-axis cross marking a point.</summary>
  private static Vector3[] CrossAt(Vector3 c, float r) => [
    c - Vector3.UnitX * r, c + Vector3.UnitX * r,
    c - Vector3.UnitY * r, c + Vector3.UnitY * r,
    c - Vector3.UnitZ * r, c + Vector3.UnitZ * r,
  ];

  /// <summary>A length in millimetres, to the nearest 0.01 mm.</summary>
  private static string Mm(float v) => v.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
  /// <summary>A length given in millimetres, in inches.</summary>
  private static string Inches(float mm) => (mm / 25.4f).ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);

  /// <summary>A dimension as "mm (inches in)".</summary>
  private static string Dim(float mm) => Mm(mm) + " mm (" + Inches(mm) + " in)";
}
