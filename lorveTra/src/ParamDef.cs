namespace lorveTra;

/// One editable dimension of a parametric shape. Integer parameters (polygon side counts and
/// the like) are rounded to whole numbers by <see cref="Clamp"/>.
public sealed record ParamDef(string Name, float Default, float Min, float Max, bool Integer = false) {
    public float Clamp(float v) {
        v = Math.Clamp(v, Min, Max);
        return Integer ? MathF.Round(v) : v;
    }
}
