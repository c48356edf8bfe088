namespace lorveTra;

/// A named real-world model scale: a model that looks natural at this ratio when printed 1:1
/// with respect to a real physical object. The ratio is real-size : model-size.
public readonly record struct ModelScale(string Name, double Ratio)
{
    public override string ToString() => $"{Name} (1:{Ratio:0.###})";
}

/// The catalog of known model scales, plus the conversion between them. A model at scale A is a
/// physically-printed thing at scale B after multiplying its coordinates by Factor(A, B).
public static class ModelScales
{
    /// The list shown in the scale popup, in real-size : model-size order.
    public static readonly IReadOnlyList<ModelScale> All = new[]
    {
        new ModelScale("Warship", 700),
        new ModelScale("Warship", 350),
        new ModelScale("Z", 220),
        new ModelScale("Warship", 200),
        new ModelScale("N", 160),
        new ModelScale("Airliner", 144),
        new ModelScale("TT", 120),
        new ModelScale("HO", 87),
        new ModelScale("OO", 76.2),
        new ModelScale("Aircraft", 72),
        new ModelScale("S", 64),
        new ModelScale("Diecast", 64),
        new ModelScale("O", 48),
        new ModelScale("Aircraft", 48),
        new ModelScale("O (British)", 43.5),
        new ModelScale("Diecast car", 43),
        new ModelScale("Military", 35),
        new ModelScale("Gauge 1", 32),
        new ModelScale("Car kit", 24),
        new ModelScale("G (LGB)", 22.5),
        new ModelScale("Diecast car", 18),
        new ModelScale("Dollhouse", 12),
        new ModelScale("Action figure", 6),
    };

    /// Multiplier from one scale to another. Equal ratios mean physically the same size
    /// (e.g. S and Diecast at 64), so converting between them is correctly 1.
    public static double Factor(ModelScale from, ModelScale to) => from.Ratio / to.Ratio;
}
