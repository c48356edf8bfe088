namespace lorveTra.Tests;

public class GeneratorTests
{
    public static TheoryData<string> Ids => [.. Generators.All.Select(g => g.Id)];

    static GenDef Def(string id) => Generators.All.Single(g => g.Id == id);

    // The window's path: validate, then build the body and the roof from the same values.
    [Theory]
    [MemberData(nameof(Ids))]
    public void DefaultsBuildClosedSolids(string id)
    {
        var def = Def(id);
        var v = new GenValues(def.Fields);
        Assert.Null(def.Validate(v));
        var body = def.Build(v);
        Assert.True(body.TriangleCount > 0 && body.IsClosed());
        if (def.BuildRoof == null) return;
        // Buildings keep their roof on the walls unless it is made detachable.
        var roof = def.BuildRoof(new GenValues(def.Fields, new Dictionary<string, double> { ["detachRoof"] = 1 }));
        Assert.True(roof.TriangleCount > 0 && roof.IsClosed());
    }

    [Fact]
    public void PresetSetsTheTypesValues()
    {
        var p = Def("barn").Presets!("type", "gambrel");
        Assert.Equal("gambrel", p["roof"]);
        Assert.Equal(40.0, p["pitch"]);
        Assert.Equal(true, p["cupola"]);
        Assert.False(p.ContainsKey("scale"));
        Assert.Null(Def("barn").Presets!("roof", "gambrel"));
    }

    // A preset value reaches the dialog only under a field's key and in that field's form.
    [Fact]
    public void PresetsNameRealFieldsInTheirForm()
    {
        foreach (var def in Generators.All.Where(d => d.Presets != null))
            foreach (var (type, _) in def.Fields.Single(f => f.Key == "type").Options)
                foreach (var (key, value) in def.Presets!("type", type))
                {
                    var f = def.Fields.Single(f => f.Key == key);
                    Assert.True(f.Kind switch
                    {
                        GenKind.Choice => f.Options.Any(o => o.Value == value as string),
                        GenKind.Check => value is bool,
                        _ => value is double d && d >= f.Min && d <= f.Max,
                    }, $"{def.Id} {type}: {key} = {value}");
                }
    }

    // A type's preset in the stored form: checks as 0/1, choices as their option's index.
    static Dictionary<string, double> Preset(GenDef def, string type)
    {
        double Stored(string key, object value)
        {
            var f = def.Fields.Single(f => f.Key == key);
            return value is string s ? Array.FindIndex(f.Options, o => o.Value == s) : value is bool on ? (on ? 1 : 0) : (double)value;
        }
        var stored = def.Presets!("type", type).ToDictionary(p => p.Key, p => Stored(p.Key, p.Value));
        stored["type"] = Stored("type", type);
        return stored;
    }

    // The back door is cut into the back wall, also where that wall has no windows.
    [Theory]
    [InlineData("modernHouse")]
    [InlineData("carGarage")]
    public void BackDoorIsCutWithoutBackWindows(string type)
    {
        var def = Def("building");
        double Volume(double backDoor)
        {
            var v = new GenValues(def.Fields, Preset(def, type)).With(new Dictionary<string, double> { ["backDoor"] = backDoor, ["winBack"] = 0 });
            Assert.Null(def.Validate(v));
            var body = def.Build(v);
            Assert.True(body.IsClosed());
            return BooleanTests.Volume(body);
        }
        Assert.True(Volume(1) < Volume(0) - 0.1);
    }

    [Fact]
    public void ValidateRefusesWithItsMessage()
    {
        var def = Def("logwall");
        var v = new GenValues(def.Fields, new Dictionary<string, double> { ["diameter"] = 40 });
        Assert.Equal("Log diameter cannot be greater than the wall height.", def.Validate(v));
    }
}
