// Magnet: picks a face on each of two objects and pulls the second toward the first so the faces meet.
using System.Numerics;
using System.Windows;

namespace lorveTra;

public partial class MainWindow {
  private void Magnet_Click(object? sender, RoutedEventArgs e) => SetMagnet(MagnetBtn.IsChecked == true);

  private void SetMagnet(bool on) {
    if (on == _magnetOn) return;
    _magnetOn = on;
    MagnetBtn.IsChecked = on;
    _magnetA = _magnetB = null;
    if (on) {
      SetRuler(false);
      SetPlanePicking(false);
      SetDrawKind(null);
      SetEdgeOp(null);
      SelectBtn.IsChecked = true;
      _scene.Selected = null;
      Info("Magnet: click a side of one object, then a side of another. Pull together moves the second so the sides meet. Esc clears.");
    } else Info("Ready");
  }

  /// <summary>The side under a click: its point and outward normal in the node's own space, if the node has a mesh.</summary>
  private static MagnetSide? MagnetSideAt(Hit hit) {
    var node = hit.Node;
    if (node.Mesh is not { } mesh) return null;
    if (!Matrix4x4.Invert(node.WorldMatrix, out var inverse)) return null;
    int first = hit.Triangle * 3;
    var p0 = mesh.Positions[mesh.Indices[first]];
    var p1 = mesh.Positions[mesh.Indices[first + 1]];
    var p2 = mesh.Positions[mesh.Indices[first + 2]];
    var face = Vector3.Cross(p1 - p0, p2 - p0);
    var normal = face.LengthSquared() > 1e-18f ? Vector3.Normalize(face) * Texturing.Outward(mesh) : Vector3.UnitZ;
    return new MagnetSide(node, Vector3.Transform(hit.WorldPoint, inverse), normal);
  }

  /// <summary>A picked side's touching point and outward direction in world space.</summary>
  private static (Vector3 Point, Vector3 Normal) MagnetWorld(MagnetSide side) {
    var world = side.Node.WorldMatrix;
    Matrix4x4.Invert(world, out var inverse);
    return (Vector3.Transform(side.LocalPoint, world),
            Vector3.Normalize(Vector3.TransformNormal(side.LocalNormal, Matrix4x4.Transpose(inverse))));
  }

  private void MagnetDown(Ray ray) {
    var hit = _scene.Raycast(ray);
    var side = hit is { } h ? MagnetSideAt(h) : null;
    if (side is null) {
      Info("Magnet: click a side of an object.");
    } else if (_magnetA is null || _magnetB is not null) {
      _magnetA = side;
      _magnetB = null;
      Info("Side A picked. Now click a side of a different object.");
    } else if (_scene.TopLevel(side.Node) == _scene.TopLevel(_magnetA.Node)) {
      Info("Pick the second side on a different object.");
    } else {
      _magnetB = side;
      Info("Both sides picked. Click Pull together, or click a new side to start over.");
    }
  }

  private void MagnetEscape() {
    if (_magnetA is not null) { _magnetA = _magnetB = null; Info("Magnet: click a side of an object."); }
    else SetMagnet(false);
  }

  private void MagnetPull() {
    if (_magnetA is null || _magnetB is null) { Info("Pick a side on two objects first."); return; }
    if (!_scene.Contains(_magnetA.Node) || !_scene.Contains(_magnetB.Node)) {
      _magnetA = _magnetB = null; Info("A picked object was removed. Pick the sides again."); return;
    }
    var moved = _scene.TopLevel(_magnetB.Node);
    if (moved == _scene.TopLevel(_magnetA.Node)) { Info("Pick the sides on two different objects."); return; }
    var (aPoint, aOut) = MagnetWorld(_magnetA);
    var (bPoint, bOut) = MagnetWorld(_magnetB);
    if (Vector3.Dot(aOut, bOut) > -0.9f) { Info("The two sides must face each other."); return; }
    // Move the second object along the first side's normal so its picked side lands on the first object's touching plane; pulls together and stops at contact, without overlapping or a gap.
    var delta = aOut * Vector3.Dot(aPoint - bPoint, aOut);
    if (MathF.Abs(Vector3.Dot(aPoint - bPoint, aOut)) < 1e-6f) { Info("Already touching."); return; }
    MoveRoots([moved], _ => delta, "Magnet " + NamesOf([moved]));
    SetMagnet(false);
    Info("Pulled together. Magnet is off.");
  }

  /// <summary>The orange and cyan crosses marking Magnet's chosen faces.</summary>
  private List<(Vector3 Color, Vector3[] Points)> BuildMagnetOverlay() {
    var overlay = new List<(Vector3, Vector3[])>();
    if (!_magnetOn) return overlay;
    var r = _gl.CameraDistance * 0.012f;
    if (_magnetA is { } a) overlay.Add((MagnetOrange, CrossAt(MagnetWorld(a).Point, r)));
    if (_magnetB is { } b) overlay.Add((MagnetCyan, CrossAt(MagnetWorld(b).Point, r)));
    return overlay;
  }

  private void MagnetPull_Click(object? sender, RoutedEventArgs e) => MagnetPull();
}
