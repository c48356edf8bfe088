using System.Collections.Generic;
using System.Numerics;

namespace lorveTra;

public static partial class FileIO
{
    /// <summary>Serialised node. Mesh-backed nodes keep their data in a compact base64
    /// blob unless they still match a shape generator's captured ShapeParams, in which case
    /// the blob holds just any per-vertex colours — positions/indices regenerate
    /// from (ShapeId, ShapeParams) on load.</summary>
    private sealed class NodeDto
    {
        public string Name { get; set; } = "";
        public string? ShapeId { get; set; }
        public float[]? Params { get; set; }
        /// <summary>Dynamic-shape sliders at last generation.</summary>
        public string? GenId { get; set; }
        public Dictionary<string, double>? GenParams { get; set; }
        public int? GenRoof { get; set; }
        public float[] Position { get; set; } = new float[3];
        public float[] Rotation { get; set; } = new[] { 0f, 0f, 0f, 1f };
        public float[] Scale { get; set; } = new[] { 1f, 1f, 1f };
        public float[] Color { get; set; } = new[] { 0.25f, 0.55f, 0.9f };
        public float[]? PreGroupColor { get; set; }
        public float? Alpha { get; set; }
        public bool Visible { get; set; } = true;
        public bool IsHole { get; set; }
        public bool IsJoined { get; set; }
        public string? Positions { get; set; }
        public string? Indices { get; set; }
        public string? Colors { get; set; }
        public List<NodeDto> Children { get; set; } = new();
    }

    private sealed class NodeListDto
    {
        public int Version { get; set; } = 2;
        public List<NodeDto> Nodes { get; set; } = new();
    }
}
