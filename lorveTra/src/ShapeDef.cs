using System.Linq;

namespace lorveTra;

public sealed class ShapeDef {
    private readonly Func<float[], EditMesh> _build;

    public ShapeDef(string id, string name, ParamDef[] parameters, Func<float[], EditMesh> build) {
        Id = id;
        Name = name;
        Params = parameters;
        _build = build;
    }

    public string Id { get; }
    public string Name { get; }
    public ParamDef[] Params { get; }

    public float[] Defaults => Params.Select(p => p.Default).ToArray();

    /// <summary>
    /// Pads or truncates to the right length and clamps every value into its parameter's range.
    /// </summary>
    public float[] Fix(float[] values)
        => Params.Select((p, i) => p.Clamp(values != null && i < values.Length ? values[i] : p.Default)).ToArray();

    /// <summary>
    /// Builds the shape, turns the template's Y axis into Z so the shape stands upright, and
    /// moves it so its lowest point rests on z = 0.
    /// </summary>
    public EditMesh Create(float[] values) {
        var m = _build(Fix(values));
        for (int i = 0; i < m.Positions.Length; i++) {
            var p = m.Positions[i];
            // This rotation preserves handedness; a mirror would flip the triangle winding.
            m.Positions[i] = new System.Numerics.Vector3(p.X, -p.Z, p.Y);
        }
        float low = m.Positions.Length > 0 ? -m.Positions.Min(p => p.Z) : 0f;
        for (int i = 0; i < m.Positions.Length; i++) {
            var p = m.Positions[i];
            m.Positions[i] = new System.Numerics.Vector3(p.X, p.Y, p.Z + low);
        }
        m.RecomputeNormals();
        return m;
    }
}
