/*
 * Round-trips one user shape through UserShapeLibrary with XDG_DATA_HOME pointed at a temporary
 * directory. It checks where the JSON file lands and that the node's name, colour and mesh
 * positions survive FileIO.SaveNodes and LoadNodes.
 */
namespace lorveTra.Tests;

public class UserShapeLibraryTests
{
    [Fact]
    public void SavedShapesLoadBackWithTheirNodes()
    {
        // The library lives in the user's local application data, here a folder of the test's own.
        string dir = Directory.CreateTempSubdirectory("lorveTra").FullName;
        string? old = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", dir);
        try
        {
            // A fresh folder has no library file, so loading gives an empty list.
            Assert.Empty(UserShapeLibrary.Load());
            var node = new SceneNode { Name = "Box", Mesh = EditMesh.CreateBox(1, 20), Color = new(1, 0, 0) };
            UserShapeLibrary.Save([new UserShape("Mine", FileIO.SaveNodes([node]))]);
            Assert.True(File.Exists(Path.Combine(dir, "lorveTra", "user-shapes.json")));
            var shape = Assert.Single(UserShapeLibrary.Load());
            Assert.Equal("Mine", shape.Name);
            var back = Assert.Single(FileIO.LoadNodes(shape.Nodes));
            Assert.Equal(("Box", node.Color), (back.Name, back.Color));
            Assert.Equal(node.Mesh.Positions, back.Mesh!.Positions);
        }
        finally
        {
            // The previous value is restored, and null removes the variable. The folder is deleted
            // recursively even if an assertion failed.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", old);
            Directory.Delete(dir, true);
        }
    }
}
