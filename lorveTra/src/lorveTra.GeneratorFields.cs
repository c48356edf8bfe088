namespace lorveTra;

public enum GenKind { Number, Integer, Check, Choice }

/// <summary>A single parameter of a primitive generator, presented in the panel.</summary>
public sealed class GenField
{
     public GenField(string key, string label, GenKind kind, double value, double min, double max,
          (string, string)[]? options = null)
     {
          Key = key; Label = label; Kind = kind; Value = value; DefaultValue = value;
          Min = min; Max = max; Options = options ?? [];
     }

     public string Key { get; }
     public string Label { get; }
     public GenKind Kind { get; }
     public double Min { get; }
     public double Max { get; }
     public (string Value, string Label)[] Options { get; }
     public double DefaultValue { get; }

     /// <summary>The numeric value; booleans and choices are stored as 0/1 and 0-based index.</summary>
     public double Value { get; set; }
}

/// <summary>Read-only view of a generator's parameter values, handed to its build function.</summary>
public sealed class GenValues
{
     private readonly Dictionary<string, double> _n = new();
     private readonly Dictionary<string, string> _s = new();

     /// <summary>Creates a value view, overriding the fields' values with any stored values by key.</summary>
     public GenValues(IEnumerable<GenField> fields, IReadOnlyDictionary<string, double>? stored = null)
     {
          foreach(var f in fields)
          {
               var v = stored is not null && stored.TryGetValue(f.Key, out var s) ? s : f.Value;
               _n[f.Key] = v;
               if(f.Kind == GenKind.Choice)
                    _s[f.Key] = f.Options[Math.Clamp((int) v, 0, f.Options.Length - 1)].Value;
          }
     }

     public bool Has(string key) => _n.ContainsKey(key);
     public double N(string key) => _n[key];
     public int I(string key) => (int) Math.Round(_n[key]);
     public bool B(string key) => _n[key] != 0;
     public string S(string key) => _s[key];

     /// <summary>A copy of these values with <paramref name="values"/> set over them, adding keys not yet present.</summary>
     public GenValues With(IReadOnlyDictionary<string, double> values)
     {
          var r = new GenValues([]);
          foreach(var (k, n) in _n) r._n[k] = n;
          foreach(var (k, s) in _s) r._s[k] = s;
          foreach(var (k, n) in values) r._n[k] = n;
          return r;
     }
}

/// <summary>Metadata for one primitive generator: its fields and how to build and validate it.</summary>
public sealed class GenDef
{
     public GenDef(string id, string title, string name, System.Numerics.Vector3 color,
          GenField[] fields, Func<GenValues, EditMesh> build, Func<GenValues, string?>? validate = null,
          Func<GenValues, EditMesh>? buildRoof = null,
          Func<string, string, IReadOnlyDictionary<string, object>>? presets = null)
     {
          Id = id; Title = title; Name = name; Color = color;
          Fields = fields; Build = build; Validate = validate ?? (_ => null); BuildRoof = buildRoof;
          Presets = presets;
     }

     public string Id { get; }
     public string Title { get; }
     public string Name { get; }
     public System.Numerics.Vector3 Color { get; }
     public GenField[] Fields { get; }
     public Func<GenValues, EditMesh> Build { get; }
     public Func<GenValues, string?> Validate { get; }
     /// <summary>Builds the generator's roof, when it has one.</summary>
     public Func<GenValues, EditMesh>? BuildRoof { get; }
     /// <summary>Maps a pair of (building shape, roof type) to the generator's own parameter values,
     /// when the generator has presets.</summary>
     public Func<string, string, IReadOnlyDictionary<string, object>>? Presets { get; }
}
