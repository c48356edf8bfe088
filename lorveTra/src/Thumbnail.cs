namespace lorveTra;

using System;
using System.Linq;
using System.Numerics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Media3D;

// The palette's pictures: a mesh drawn off screen into a small bitmap, seen from the front, right
// and above under one light, fitted to the picture.
internal static class Thumbnail
{
    // From the middle of the mesh toward the camera; Z is up, as on the grid.
    private static readonly Vector3D TowardCamera = new(0.5, -1, 0.75);

    // Null for a mesh without triangles. The colour is the tint, or the default shape colour.
    public static BitmapSource? Render(EditMesh mesh, int size, Vector3? tint = null)
    {
        if (mesh.TriangleCount == 0) return null;
        var lo = mesh.Positions.Aggregate(Vector3.Min);
        var hi = mesh.Positions.Aggregate(Vector3.Max);
        var mid = (lo + hi) / 2;
        // The bounding sphere's diameter fits the picture from any side; a point gets 1 mm.
        double across = Math.Max((hi - lo).Length(), 1e-3f);

        var geometry = new MeshGeometry3D
        {
            Positions = new Point3DCollection(mesh.Positions.Select(p => new Point3D(p.X, p.Y, p.Z))),
            Normals = new Vector3DCollection(mesh.Normals.Select(n => new Vector3D(n.X, n.Y, n.Z))),
            TriangleIndices = new Int32Collection(mesh.Indices),
        };
        var c = tint ?? AppSettings.DefaultShapeColor;
        var material = new DiffuseMaterial(new SolidColorBrush((Color)ColorConverter.ConvertFromString(AppSettings.FormatColor(c))));
        var scene = new Model3DGroup();
        scene.Children.Add(new AmbientLight(Color.FromRgb(96, 96, 96)));
        scene.Children.Add(new DirectionalLight(Colors.White, new Vector3D(-0.3, 0.6, -1)));
        // Open meshes show their inside in the same colour.
        scene.Children.Add(new GeometryModel3D(geometry, material) { BackMaterial = material });

        var look = -TowardCamera;
        look.Normalize();
        var center = new Point3D(mid.X, mid.Y, mid.Z);
        var viewport = new Viewport3D
        {
            Camera = new OrthographicCamera(center - look * across * 2, look, new Vector3D(0, 0, 1), across * 1.05),
        };
        viewport.Children.Add(new ModelVisual3D { Content = scene });
        viewport.Measure(new Size(size, size));
        viewport.Arrange(new Rect(0, 0, size, size));

        var bitmap = new RenderTargetBitmap(size, size, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(viewport);
        bitmap.Freeze();
        return bitmap;
    }
}
