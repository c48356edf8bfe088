/*
 * Declares the store generator's parameter fields and ties them into one generator definition with
 * its body, validation, roof and preset callbacks. StoreFields is the only source of field
 * defaults: StoreDef hands the list to the definition, and StorePreset rebuilds it to read those
 * defaults again. When the type field changes, StorePreset turns each default into the value form
 * parameters use (option key strings, booleans, numbers) and drops the type, scale, custom ratio
 * and printable-detail entries. It then lays the chosen type's overrides on top. Ov writes
 * override maps in that same value form, turning whole numbers into doubles.
 */
using System;
using System.Collections.Generic;

namespace lorveTra;

public static partial class Generators {
  /// <summary>
  /// The build parameters panel of the store generator.
  /// </summary>
  private static GenField[] StoreFields() => [
    Choice("type", "Store type", 0, StoreTypes),
    Choice("scale", "Model scale", 3, [
      ("z", "Z (1:220)"),
      ("n", "N (1:160)"),
      ("tt", "TT (1:120)"),
      ("ho", "HO (1:87)"),
      ("s", "S (1:64)"),
      ("o", "O (1:48)"),
      ("g", "G (1:22.5)"),
      ("custom", "Custom ratio")
    ]),
    Num("customRatio", "Custom ratio (1 : x)", 87, 1, 1000),
    Choice("shape", "Building shape", 0, [
      ("rect", "Rectangle"),
      ("L", "L-shape"),
      ("T", "T-shape"),
      ("U", "U-shape (courtyard in front)"),
      ("cutCorner", "Angled corner (front left)"),
      ("cutFront", "Angled front corners"),
      ("octagon", "Octagon")
    ]),
    Int("floors", "Number of floors", 1, 1, 12),
    Num("width", "Width (x) m", 14, 1, 500),
    Num("depth", "Depth (y) m", 10, 1, 500),
    Num("armW", "Wing width m (L, T and U shapes)", 5, 2, 200),
    Num("armD", "Wing depth m (L, T and U shapes)", 6, 2, 200),
    Num("cut", "Angled corner size m (angled shapes and octagon)", 3, 0.5, 100),
    Num("floorHeight", "Floor height m", 3.8, 2, 15),
    Num("foundation", "Foundation height m", 0.2, 0, 5),
    Check("hollow", "Hollow walls and floors", true),
    Num("wallT", "Wall thickness m", 0.3, 0.1, 1.5),
    Check("intFloors", "Interior floors", true),
    Num("floorT", "Floor slab thickness m", 0.09, 0.05, 0.5),
    Num("minFeature", "Thinnest printable detail mm (thinner details are thickened to this)", 1, 0.2, 5),
    Num("plinthOut", "Plinth projection m", 0, 0, 2),
    Check("bands", "Floor bands", false),
    Num("bandOut", "Band projection m", 0.12, 0.02, 1),
    Check("cornice", "Cornice", false),
    Num("corniceH", "Cornice height m", 0.5, 0.05, 3),
    Num("corniceOut", "Cornice projection m", 0.25, 0.02, 2),
    Choice("roof", "Roof style", 0, [
      ("flat", "Flat"),
      ("gable", "Gable"),
      ("hip", "Hip"),
      ("shed", "Shed (lean-to)"),
      ("gambrel", "Gambrel"),
      ("mansard", "Mansard"),
      ("pyramid", "Pyramid"),
      ("barrel", "Barrel (curved)"),
      ("butterfly", "Butterfly (V-shaped)")
    ]),
    Choice("ridge", "Ridge direction", 0, [
      ("auto", "Along the longest side"),
      ("width", "Along the width (x)"),
      ("depth", "Front to back (y)")
    ]),
    Num("pitch", "Roof pitch (degrees)", 30, 5, 55),
    Num("overhang", "Eave overhang m", 0.4, 0, 3),
    Num("slab", "Flat roof slab thickness m", 0.3, 0.05, 2),
    Check("parapet", "Parapet on flat roofs", true),
    Num("parapetH", "Parapet height m", 0.9, 0.2, 3),
    Check("falseFront", "False front (tall front wall above the roof)", false),
    Choice("falseFrontStyle", "False front style", 0, [
      ("flat", "Flat"),
      ("peaked", "Peaked"),
      ("stepped", "Stepped")
    ]),
    Num("falseFrontH", "False front height above the roof m", 2, 0.3, 8),
    Choice("chimney", "Chimney", 0, [
      ("none", "None"),
      ("back", "Back of roof"),
      ("left", "Left side of roof"),
      ("right", "Right side of roof")
    ]),
    Num("chimneyW", "Chimney width m", 0.6, 0.3, 1.5),
    Num("chimneyH", "Chimney height above roof m", 0.9, 0.3, 3),
    Int("rooftopUnits", "Rooftop air conditioning units (flat roofs)", 0, 0, 8),
    Check("detachRoof", "Detachable roof (separate piece)", false),
    Check("pegs", "Keying tabs and matching roof sockets (pitched roofs)", true),
    Num("pegSize", "Tab thickness m", 0.24, 0.05, 0.4),
    Num("pegH", "Tab height m", 0.15, 0.05, 0.2),
    Num("pegFit", "Socket and deck clearance m", 0.02, 0, 0.05),
    Num("pylonW", "Flat roof support post size m (corner posts under a detachable flat roof)", 0.6, 0.2, 2),
    Choice("window", "Window style", 1, [
      ("plain", "Plain opening"),
      ("framed", "Framed"),
      ("doubleHung", "Double-hung"),
      ("casement", "Casement"),
      ("grid", "Grid panes"),
      ("arched", "Arched top"),
      ("round", "Round"),
      ("ribbon", "Ribbon")
    ]),
    Num("windowW", "Window width m", 1.2, 0.2, 10),
    Num("windowH", "Window height m", 1.4, 0.2, 10),
    Num("sillH", "Sill height above floor m", 0.9, 0, 3),
    Num("bayW", "Window spacing m (wider walls get more windows)", 3, 1.5, 10),
    Int("panesX", "Grid panes across", 2, 1, 8),
    Int("panesY", "Grid panes down", 3, 1, 8),
    Num("frameW", "Trim width m", 0.08, 0.01, 0.5),
    Num("recess", "Window recess depth m", 0.3, 0.02, 2),
    Check("glazing", "Glazing bars (muntins and mullions)", true),
    Num("glazeW", "Muntin and mullion width m", 0.06, 0.01, 0.5),
    Num("glazeD", "Muntin and mullion depth m (from inside wall)", 0.06, 0.01, 0.5),
    Num("ribbonSpacing", "Ribbon and storefront mullion spacing m", 1.5, 0.3, 5),
    Check("sills", "Window sills", false),
    Num("sillOut", "Sill projection m", 0.1, 0.02, 1),
    Check("winLeft", "Windows on left side", true),
    Check("winRight", "Windows on right side", true),
    Check("winFront", "Windows on front", true),
    Check("winBack", "Windows on back", false),
    Choice("storefront", "Storefront glass (large display windows, ground floor)", 1, [
      ("none", "None"),
      ("front", "Entrance wall only"),
      ("all", "All walls with windows")
    ]),
    Num("storefrontSill", "Storefront sill height m", 0.5, 0, 2),
    Num("storefrontH", "Storefront glass height m", 2.4, 0.5, 8),
    Check("door", "Entrance door", true),
    Choice("entrance", "Entrance wall", 0, [
      ("front", "Front"),
      ("corner", "Angled corner (needs an angled shape)"),
      ("left", "Left"),
      ("right", "Right"),
      ("back", "Back")
    ]),
    Choice("doorPos", "Door position on the wall", 0, [
      ("center", "Center"),
      ("left", "Toward the left"),
      ("right", "Toward the right")
    ]),
    Int("units", "Shop fronts (separate entrances along the entrance wall)", 1, 1, 12),
    Num("doorW", "Door width m (each leaf of a double door)", 1, 0.5, 4),
    Num("doorH", "Door height m", 2.2, 1.5, 5),
    Check("doubleDoor", "Double front door", true),
    Check("glassDoor", "Glass doors (frame around a large glass opening, with a push bar)", true),
    Check("backDoor", "Back door (uses the door size above)", true),
    Choice("awning", "Awning or covered walk over the entrance wall", 0, [
      ("none", "None"),
      ("awning", "Sloped awning"),
      ("canopy", "Flat canopy"),
      ("walkway", "Covered walkway with posts")
    ]),
    Num("awningDepth", "Awning depth m", 1.5, 0.5, 8),
    Check("awningFull", "Awning spans the whole wall", true),
    Check("driveThru", "Drive-thru or walk-up service window (right side)", false),
    Int("garageBays", "Garage bays (per wall)", 0, 0, 12),
    Choice("garageWall", "Garage bay wall", 0, [
      ("front", "Front"),
      ("back", "Back"),
      ("left", "Left"),
      ("right", "Right"),
      ("frontBack", "Front and back (drive-through)"),
      ("leftRight", "Left and right (drive-through)")
    ]),
    Choice("garageStyle", "Garage door style", 0, [
      ("sectional", "Sectional (4 panels)"),
      ("rollup", "Roll-up (fine ribs)"),
      ("glass", "Glass-top sectional"),
      ("open", "Open bay (no door)"),
      ("allGlass", "Full glass (rows of window panes)")
    ]),
    Int("garagePaneRows", "Full glass door: rows of panes", 4, 1, 8),
    Int("garagePanes", "Full glass door: panes per row", 4, 1, 8),
    Int("garageOpen", "Garage bays left open (no door), counted from the left per wall", 0, 0, 12),
    Num("garageW", "Garage bay width m", 3.2, 1.5, 10),
    Num("garageH", "Garage bay height m", 3, 1.5, 8),
    Num("garagePier", "Wall between garage bays m", 1, 0.3, 5),
    Choice("canopy", "Fuel canopy", 0, [
      ("none", "None"),
      ("front", "Attached to the front"),
      ("side", "Attached to the right side"),
      ("island", "Detached island canopy in front")
    ]),
    Num("canopyW", "Canopy length m", 12, 2, 100),
    Num("canopyD", "Canopy depth m", 7, 2, 50),
    Num("canopyH", "Canopy clearance m (underside)", 4.6, 2.5, 12),
    Num("canopyT", "Canopy thickness m", 0.5, 0.1, 2),
    Num("canopyGap", "Gap between building and island canopy m", 4, 0, 30),
    Int("canopyCols", "Canopy columns along each edge", 3, 2, 10),
    Int("pumps", "Pump islands under the canopy (2 pumps each)", 0, 0, 4),
    Num("pumpLane", "Clear lane for cars beside each pump island m", 3, 2.4, 6),
    Choice("sign", "Sign", 0, [
      ("none", "None"),
      ("band", "Sign board on the entrance wall"),
      ("pylon", "Pylon sign beside the building")
    ]),
    Num("signH", "Sign height m", 1.2, 0.3, 5),
    Num("signT", "Sign thickness m (band sign)", 0.2, 0.05, 2)
  ];

  /// <summary>
  /// Registers the definition under the key "store" and passes StorePreset as its preset callback.
  /// Each call of StoreFields builds a fresh field array, so this definition and StorePreset never
  /// share field instances.
  /// </summary>
  private static GenDef StoreDef()
    => new("store", "Store Generator", "Store", Hex(0xC9B79C), StoreFields(),
      StoreBody, ValidateStore, StoreRoof, StorePreset);

  /// <summary>
  /// Builds an override map from alternating keys and values; whole numbers are
  /// stored as doubles, like every other numeric parameter value.
  /// </summary>
  private static Dictionary<string, object> Ov(params object[] kv) {
    var overrides = new Dictionary<string, object>();
    // The loop steps two items at a time and runs only while a full pair remains, so a trailing
    // key with no value is ignored. A later pair with the same key replaces the earlier one. A key
    // that is not a string fails the cast with an InvalidCastException.
    for (int i = 0; i + 1 < kv.Length; i += 2)
      overrides[(string)kv[i]] = kv[i + 1] is int n ? (object)(double)n : kv[i + 1];
    // Only a boxed int is converted. Longs, floats, strings and bools pass through unchanged. For
    // example, Ov("floors", 2, "roof", "gable", "pitch", 12.5) gives floors 2.0, roof "gable" and
    // pitch 12.5.
    return overrides;
  }

  /// <summary>
  /// When the store type changes, gives every field's default with the type's
  /// overrides on top; the type, scale and printing settings are left as they are.
  /// </summary>
  private static IReadOnlyDictionary<string, object> StorePreset(string key, string type) {
    // Only a change of the type field produces a preset. Any other key returns null.
    if (key != "type") return null;
    var overrides = StoreTypeOverrides(type);
    // A type with no override map also returns null rather than a map of plain defaults.
    if (overrides == null) return null;
    var values = new Dictionary<string, object>();
    // Every field is read, not only the ones a type overrides. This sends all of them back to a
    // known starting value before the type's own values are applied.
    foreach (var field in StoreFields()) {
      // Each default is converted into the form a parameter value takes. A Choice default is an
      // option index, so window's default of 1 becomes "framed" and roof's default of 0 becomes
      // "flat". A Check default is numeric and becomes true when nonzero, so hollow becomes true
      // and bands becomes false. Num and Int defaults are kept as their numbers, for example
      // floors 1 and pitch 30. The (int) cast assumes each Choice default lies within its option
      // list.
      values[field.Key] = field.Kind switch {
        GenKind.Choice => (object)field.Options[(int)field.DefaultValue].Item1,
        GenKind.Check => (object)(field.DefaultValue != 0),
        _ => (object)field.DefaultValue,
      };
    }
    // Removing these four keys leaves them out of the result. As a result, the store type just
    // chosen, the model scale, the custom ratio and the thinnest printable detail are not reset to
    // their defaults.
    values.Remove("type");
    values.Remove("scale");
    values.Remove("customRatio");
    values.Remove("minFeature");
    // Overrides are applied last, so they win over the defaults. An override that names one of the
    // removed keys would put that key back. For example, a type whose overrides set floors to 2.0
    // and roof to "gable" yields those two values while pitch stays 30.
    foreach (var (name, value) in overrides)
      values[name] = value;
    // The map holds every store field except the removed ones, plus any extra keys the overrides
    // add.
    return values;
  }
}
