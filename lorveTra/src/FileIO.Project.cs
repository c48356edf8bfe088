/*
 * Maps nodes to their positions in a flattened list, and restores roof links after loading.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace lorveTra;

public static partial class FileIO
{
    private static Dictionary<SceneNode, int> IndexOf(List<SceneNode> all) =>
        all.Select((n, i) => (n, i)).ToDictionary(p => p.n, p => p.i);

    private static void LinkRoofs(List<SceneNode> roots, List<NodeDto> dtos)
    {
        var all = SceneNode.Flatten(roots);
        var list = dtos.SelectMany(Preorder).ToList();
        // Pairs the i-th flattened scene node with the i-th DTO in preorder, so both walks must
        // visit nodes in the same order; out-of-range roof indices are skipped.
        for (int i = 0; i < list.Count && i < all.Count; i++)
            if (list[i].GenRoof is int r && r >= 0 && r < all.Count)
                all[i].GenRoof = all[r];
    }

    private static IEnumerable<NodeDto> Preorder(NodeDto d)
    {
        yield return d;
        foreach (NodeDto c in d.Children)
            foreach (NodeDto x in Preorder(c))
                yield return x;
    }
}
