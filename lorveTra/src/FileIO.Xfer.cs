/*
 * Serialises selected nodes to JSON and reads them back, for copying and pasting through the
 * clipboard.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Numerics;

namespace lorveTra;

public static partial class FileIO
{
    /// <summary>Just the given nodes (with their children), for the
    /// clipboard.</summary>
    public static string SaveNodes(IEnumerable<SceneNode> nodes)
    {
        List<SceneNode> list = nodes.ToList();
        // Roof indices refer to the flattened subtree of just these nodes, so a roof outside the
        // selection is dropped.
        Dictionary<SceneNode, int> index = IndexOf(SceneNode.Flatten(list));
        return JsonSerializer.Serialize(
            new NodeListDto { Nodes = list.Select(n => ToDto(n, index)).ToList() }, Json);
    }

    public static List<SceneNode> LoadNodes(string json)
    {
        List<NodeDto> all = (JsonSerializer.Deserialize<NodeListDto>(json, Json)
            ?? throw new InvalidDataException("Empty shape data.")).Nodes
            ?? throw new InvalidDataException("Empty shape data.");
        List<SceneNode> roots = all.Select(FromDto).ToList();
        // Roof links are restored only after every node has been created.
        LinkRoofs(roots, all);
        return roots;
    }
}
