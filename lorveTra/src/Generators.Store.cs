/*
 * Supplies the store family's preset data and plan geometry. A type name maps to alternating key
 * and value defaults, or to null for unknown types. StoreSpec first runs StorePrinted, which
 * raises thin dimensions to a printable floor, and then keeps that floor in millimetres as Min,
 * which StoreThick and StoreWingSpec reuse. StoreFootprint returns a counter-clockwise outline,
 * and StoreFaces walks it edge by edge into outward-facing wall faces. StoreWings gives
 * overlapping boxes whose union covers L, T and U plans; the shapes StoreAngled reports
 * (cutCorner, cutFront, octagon), like plain rectangles, get a single bounding box.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;

namespace lorveTra;

public static partial class Generators
{
    // ========================================================================
    // STORE family generators: per-type default overrides, the printability
    // floor, footprint shapes, union wings and the outer wall faces.
    // ========================================================================

    // Per store type, the defaults that replace the base store values.
    // Unknown types get null.
    private static Dictionary<string, object>? StoreTypeOverrides(string type) => type switch
    {
        "convenience" => Ov(),
        "cornerStore" => Ov("shape", "cutCorner", "cut", 2.5, "width", 12, "depth", 12,
            "floors", 2, "floorHeight", 3.6,
            "cornice", true, "corniceH", 0.5, "corniceOut", BarnFrameW,
            "window", "doubleHung", "windowW", 1.0, "windowH", 1.6,
            "entrance", "corner", "storefront", "all", "doubleDoor", false,
            "awning", "awning", "awningDepth", 1.2, "backDoor", false),
        "mainStreet" => Ov("floors", 2, "width", 8, "depth", 18,
            "cornice", true, "corniceH", 0.6, "corniceOut", 0.3,
            "bands", true, "window", "doubleHung", "windowW", 1.0,
            "windowH", 1.9, "sillH", 0.8, "awning", "awning",
            "doubleDoor", false, "doorW", 1.1, "winLeft", false, "winRight", false),
        "generalStore" => Ov("width", 12, "depth", 14, "floorHeight", 4,
            "foundation", 0.5, "roof", "gable", "ridge", "depth",
            "overhang", 0.6, "parapet", false, "chimney", "right",
            "window", "doubleHung", "windowW", 1.0, "windowH", 1.5,
            "sillH", 1.0, "storefront", "none", "doorW", 1.1,
            "doubleDoor", false, "glassDoor", false, "awning", "walkway",
            "awningDepth", 2.5, "glazing", false),
        "falseFront" => Ov("width", 8, "depth", 16, "floorHeight", 4.5,
            "foundation", 0.4, "roof", "gable", "ridge", "depth",
            "pitch", 18, "overhang", 0.3, "parapet", false,
            "falseFront", true, "falseFrontStyle", "stepped", "falseFrontH", 2.2,
            "storefrontSill", 0.6, "storefrontH", 2.2, "doorW", 0.9,
            "glassDoor", false, "awning", "walkway", "awningDepth", 2.5,
            "winLeft", false, "winRight", false, "backDoor", false),
        "hardware" => Ov("width", 14, "depth", 22, "floorHeight", 4.5,
            "roof", "gable", "ridge", "depth", "pitch", 20, "overhang", 0.5,
            "parapet", false, "falseFront", true, "falseFrontStyle", "peaked",
            "falseFrontH", 1.8, "storefrontSill", 0.7, "doorW", 1.0,
            "glassDoor", false, "awning", "walkway", "awningDepth", 2.5,
            "sign", "band", "signH", 1.2),
        "stripMall" => Ov("width", 36, "depth", 12, "floorHeight", 4.2,
            "parapetH", 1.3, "units", 5, "doubleDoor", false,
            "awning", "canopy", "awningDepth", 2.5, "storefrontSill", 0.4,
            "storefrontH", 2.8, "backDoor", false, "rooftopUnits", 3,
            "sign", "band", "signH", 1.0, "winLeft", false, "winRight", false),
        "lShopping" => Ov("shape", "L", "width", 36, "depth", 28,
            "armW", 12, "armD", 12, "floorHeight", 4.2, "parapetH", 1.3,
            "units", 5, "doubleDoor", false, "awning", "canopy",
            "awningDepth", 2.5, "storefrontSill", 0.4, "storefrontH", 2.8,
            "backDoor", false, "rooftopUnits", 3, "winLeft", false, "winRight", false),
        "uShopping" => Ov("shape", "U", "width", 40, "depth", 30,
            "armW", 10, "armD", 12, "floorHeight", 4.2, "parapetH", 1.3,
            "units", 4, "doubleDoor", false, "awning", "canopy",
            "awningDepth", 2.5, "storefrontSill", 0.4, "storefrontH", 2.8,
            "backDoor", false, "rooftopUnits", 3, "winLeft", false, "winRight", false),
        "supermarket" => Ov("width", 40, "depth", 28, "floorHeight", 6,
            "parapetH", 1.4, "storefrontSill", 0.3, "storefrontH", 3.6,
            "doorW", 1.4, "doorH", 2.8, "awning", "canopy", "awningDepth", 3,
            "awningFull", false, "winLeft", false, "winRight", false,
            "winFront", false, "rooftopUnits", 6, "sign", "band", "signH", 2.0),
        "discount" => Ov("width", 28, "depth", 18, "floorHeight", 5,
            "parapetH", 1.2, "storefrontSill", 0.4, "storefrontH", 3.0,
            "doorW", 1.2, "awning", "canopy", "awningDepth", 2,
            "awningFull", false, "winLeft", false, "winRight", false,
            "winFront", false, "rooftopUnits", 3, "sign", "band", "signH", 1.6),
        "bigBox" => Ov("width", 60, "depth", 40, "floorHeight", 9,
            "foundation", 0.3, "parapetH", 1.5, "storefrontSill", 0.4,
            "storefrontH", 4.0, "doorW", 1.6, "doorH", 3.0,
            "awning", "canopy", "awningDepth", 3, "awningFull", false,
            "winLeft", false, "winRight", false, "winFront", false,
            "rooftopUnits", 8, "sign", "band", "signH", 3.0),
        "department" => Ov("floors", 3, "width", 30, "depth", 24, "floorHeight", 5,
            "cornice", true, "corniceH", 0.8, "corniceOut", 0.4,
            "bands", true, "bandOut", 0.15, "parapetH", 0.9,
            "window", "grid", "windowW", 1.8, "windowH", 2.4, "bayW", 4,
            "storefrontSill", 0.4, "storefrontH", 3.2, "doorW", 1.2,
            "awning", "canopy", "awningDepth", 2.5, "awningFull", false),
        "pharmacy" => Ov("shape", "cutCorner", "cut", 4, "width", 24, "depth", 16,
            "floorHeight", 4.5, "parapetH", 1.3, "entrance", "corner",
            "doubleDoor", false, "awning", "canopy", "awningDepth", 2,
            "driveThru", true, "rooftopUnits", 2, "sign", "band", "signH", 1.5),
        "roadsideMarket" => Ov("width", 14, "depth", 8, "floorHeight", 3.6,
            "foundation", 0.15, "roof", "shed", "pitch", 12,
            "overhang", 1.2, "parapet", false, "window", "plain",
            "storefrontSill", 0.9, "storefrontH", 1.8, "doorW", 1.4,
            "glassDoor", false, "doubleDoor", false, "awning", "awning",
            "awningDepth", 2.5, "glazing", false, "winLeft", false,
            "winRight", false, "backDoor", false),
        "autoParts" => Ov("width", 22, "depth", 14, "floorHeight", 4.5,
            "parapetH", 1.2, "storefrontH", 2.6, "doorW", 1.1,
            "winLeft", false, "winRight", false, "rooftopUnits", 2,
            "sign", "band", "signH", 1.4),
        "diner" => Ov("width", 20, "depth", 6, "floorHeight", 3.6,
            "foundation", 0.6, "roof", "barrel", "overhang", 0.3,
            "parapet", false, "window", "ribbon", "windowH", 1.2,
            "ribbonSpacing", 1.2, "storefrontSill", 0.9, "storefrontH", 1.4,
            "doorPos", "right", "doubleDoor", false, "winBack", true),
        "googieCoffee" => Ov("shape", "cutFront", "cut", 2.5,
            "width", 20, "depth", 12, "floorHeight", 3.6,
            "roof", "butterfly", "pitch", 25,
            "overhang", 1.2, "parapet", false, "window", "ribbon",
            "windowH", 1.2, "storefrontSill", 0.3, "storefrontH", 2.8,
            "sign", "pylon", "signH", 1.6),
        "fastFood" => Ov("width", 20, "depth", 14, "floorHeight", 4,
            "parapetH", 1.0, "storefrontSill", 0.4, "storefrontH", 2.8,
            "doubleDoor", false, "doorW", 1.1, "driveThru", true,
            "awning", "awning", "awningDepth", 1.5, "awningFull", false,
            "winLeft", false, "rooftopUnits", 2, "sign", "pylon", "signH", 1.5),
        "fastFoodMansard" => Ov("width", 18, "depth", 14, "floorHeight", 3.4,
            "roof", "mansard", "overhang", 0.2, "storefrontH", 2.4,
            "doubleDoor", false, "doorW", 1.1, "driveThru", true,
            "sign", "pylon", "signH", 1.5),
        "driveIn" => Ov("width", 10, "depth", 8, "floorHeight", 3.4,
            "roof", "shed", "pitch", 10, "overhang", 1.0,
            "parapet", false, "storefrontSill", 0.9, "storefrontH", 1.5,
            "doorW", 0.9, "doubleDoor", false, "glassDoor", false,
            "backDoor", false, "winLeft", false, "winRight", false,
            "canopy", "front", "canopyW", 14, "canopyD", 4, "canopyH", 3.0,
            "canopyT", 0.35, "canopyCols", 4, "sign", "pylon", "signH", 1.5),
        "coffeeKiosk" => Ov("width", 5, "depth", 4, "floorHeight", 3.2,
            "roof", "pyramid", "pitch", 18, "overhang", 0.6,
            "parapet", false, "window", "plain", "storefront", "all",
            "storefrontSill", 1.0, "storefrontH", 1.5, "doorW", 0.8,
            "doubleDoor", false, "glassDoor", false, "awning", "awning",
            "awningDepth", 1.2, "driveThru", true, "backDoor", false),
        "iceCream" => Ov("width", 6, "depth", 5, "floorHeight", 3.2,
            "roof", "hip", "pitch", 22, "overhang", 0.8, "parapet", false,
            "window", "plain", "storefront", "none", "doorW", 0.9,
            "doubleDoor", false, "glassDoor", false, "awning", "awning",
            "awningDepth", 1.5, "driveThru", true, "backDoor", false),
        "cafe" => Ov("shape", "cutCorner", "cut", 2.2, "width", 9, "depth", 10,
            "floorHeight", 3.8, "parapetH", 0.8, "entrance", "corner",
            "doubleDoor", false, "awning", "awning", "awningDepth", 1.2,
            "rooftopUnits", 1, "window", "arched", "windowW", 1.0,
            "windowH", 1.8, "sillH", 0.7),
        "pizzeria" => Ov("width", 10, "depth", 14, "floorHeight", 4,
            "roof", "hip", "overhang", 0.8, "parapet", false, "window", "arched",
            "windowW", 1.1, "windowH", 2.0, "sillH", 0.8,
            "storefrontH", 2.3, "doubleDoor", false, "awning", "awning",
            "sign", "band", "signH", 1.0),
        "familyRestaurant" => Ov("width", 24, "depth", 16, "floorHeight", 4,
            "roof", "hip", "pitch", 22, "overhang", 1.2, "parapet", false,
            "windowW", 2.0, "sillH", 0.8, "bayW", 3.5,
            "storefrontSill", 0.7, "storefrontH", 2.2, "awning", "canopy",
            "awningDepth", 3, "awningFull", false, "sign", "pylon", "signH", 1.5),
        "tRestaurant" => Ov("shape", "T", "width", 26, "depth", 22,
            "armW", 12, "armD", 10, "floorHeight", 4, "roof", "gable",
            "pitch", 25, "overhang", 0.8, "parapet", false,
            "storefrontSill", 0.6, "storefrontH", 2.2, "awning", "canopy",
            "awningDepth", 2.5, "awningFull", false, "sign", "pylon", "signH", 1.5),
        "roadhouse" => Ov("width", 18, "depth", 10, "floorHeight", 3.8,
            "foundation", 0.4, "roof", "gable", "pitch", 22, "overhang", 0.9,
            "parapet", false, "chimney", "right", "windowW", 1.2,
            "sillH", 1.0, "storefront", "none", "doorW", 1.1,
            "doubleDoor", false, "glassDoor", false, "awning", "walkway",
            "awningDepth", 2.4, "sign", "pylon", "signH", 1.4),
        "steakhouse" => Ov("width", 24, "depth", 14, "floorHeight", 4.5,
            "foundation", 0.5, "roof", "gable", "ridge", "width",
            "pitch", 35, "overhang", 1.0, "parapet", false, "chimney", "left",
            "windowW", 1.4, "windowH", 1.6, "sillH", 1.0, "storefront", "none",
            "doorH", 2.4, "glassDoor", false, "awning", "canopy",
            "awningDepth", 3, "awningFull", false, "sign", "pylon",
            "signH", 1.4),
        "pub" => Ov("floors", 2, "width", 10, "depth", 16, "floorHeight", 3.4,
            "foundation", 0.3, "roof", "gable", "ridge", "depth",
            "pitch", 38, "overhang", 0.5, "parapet", false, "chimney", "left",
            "chimneyW", 0.7, "window", "doubleHung", "windowW", 0.9,
            "windowH", 1.5, "storefront", "none", "doorW", 1.1,
            "doubleDoor", false, "glassDoor", false, "awning", "awning",
            "awningDepth", 1.0),
        "gasConvenience" => Ov("canopy", "island", "canopyW", 16, "canopyD", 11,
            "canopyH", 4.8, "canopyGap", 5, "canopyCols", 4, "pumps", 2,
            "sign", "pylon", "signH", 1.4),
        "gasKiosk" => Ov("width", 3.5, "depth", 3.5, "floorHeight", 3.0,
            "overhang", 0.6, "parapet", false, "storefront", "all",
            "storefrontSill", 0.9, "storefrontH", 1.6, "doorW", 0.8,
            "doubleDoor", false, "glassDoor", false, "backDoor", false,
            "canopy", "island", "canopyW", 10, "canopyD", 11, "canopyH", 4.6,
            "canopyGap", 3, "canopyCols", 4, "pumps", 2),
        "gasHouseCanopy" => Ov("width", 7, "depth", 7, "floorHeight", 3.0,
            "roof", "gable", "ridge", "depth", "pitch", 32, "overhang", 0.5,
            "parapet", false, "chimney", "back", "chimneyW", 0.5,
            "window", "doubleHung", "windowW", 0.9, "windowH", 1.3,
            "sillH", 0.8, "storefront", "none", "doorW", 0.9,
            "doubleDoor", false, "glassDoor", false, "backDoor", false,
            "winBack", true, "canopy", "side", "canopyW", 7, "canopyD", 7,
            "canopyH", 3.0, "canopyT", 0.35, "canopyCols", 2, "pumps", 1),
        "gasCottage" => Ov("width", 7, "depth", 8.5, "floorHeight", 3.0,
            "roof", "gable", "ridge", "depth",
            "pitch", 45, "overhang", 0.4, "parapet", false, "chimney", "left",
            "window", "casement", "windowW", 0.8, "windowH", 1.2,
            "sillH", 0.9, "storefront", "none", "doorW", 0.9,
            "doubleDoor", false, "glassDoor", false, "backDoor", false,
            "canopy", "side", "canopyW", 8, "canopyD", 7, "canopyH", 3.0,
            "canopyT", 0.3, "canopyCols", 2, "pumps", 1),
        "gasColonial" => Ov("width", 8, "depth", 7, "floorHeight", 3.2,
            "roof", "hip", "pitch", 28, "overhang", 0.6, "parapet", false,
            "cornice", true, "corniceH", 0.3, "corniceOut", BarnFrameW,
            "chimney", "right", "window", "doubleHung", "windowW", 0.9,
            "windowH", 1.5, "bayW", 2.4, "storefront", "none",
            "doubleDoor", false, "glassDoor", false, "backDoor", false,
            "canopy", "side", "canopyW", 7, "canopyD", 7, "canopyH", 3.0,
            "canopyT", 0.35, "canopyCols", 2, "pumps", 1),
        "gasMission" => Ov("width", 9, "depth", 8, "floorHeight", 3.6,
            "foundation", 0.3, "falseFront", true, "falseFrontStyle",
            "peaked", "falseFrontH", 1.2, "window", "arched", "windowW", 0.9,
            "windowH", 1.6, "storefront", "none", "doubleDoor", false,
            "glassDoor", false, "backDoor", false, "canopy", "side",
            "canopyW", 8, "canopyD", 7, "canopyH", 3.4, "canopyT", 0.4,
            "canopyCols", 2, "pumps", 1),
        "gasBox" => Ov("width", 10, "depth", 6, "floorHeight", 3.6,
            "overhang", 0.4, "parapet", false, "doorPos", "left",
            "doubleDoor", false, "garageBays", 1, "garageWall", "front",
            "canopy", "front", "canopyW", 10, "canopyD", 7, "canopyH", 3.6,
            "canopyT", 0.4, "canopyCols", 2, "pumps", 1, "backDoor", false),
        "gasStreamline" => Ov("shape", "cutFront", "cut", 2.0,
            "width", 12, "depth", 11, "floorHeight", 3.6, "overhang", 0.5,
            "slab", 0.35, "parapet", false, "window", "ribbon",
            "windowH", 1.2, "sillH", 1.0, "entrance", "corner",
            "doubleDoor", false, "garageBays", 2, "garageWall", "right",
            "garageW", 3.0, "canopy", "front", "canopyW", 12, "canopyD", 7,
            "canopyH", 3.6, "canopyT", 0.35, "canopyCols", 2, "pumps", 1,
            "backDoor", false),
        "gasPagoda" => Ov("shape", "octagon", "cut", 2.05, "width", 7,
            "depth", 7, "floorHeight", 3.0, "roof", "pyramid", "pitch", 28,
            "overhang", 0.8, "parapet", false, "windowW", 0.9,
            "windowH", 1.2, "bayW", 2.0, "storefront", "none",
            "doorW", 0.9, "doubleDoor", false, "winBack", true,
            "backDoor", false, "canopy", "front", "canopyW", 7, "canopyD", 7,
            "canopyH", 3.0, "canopyT", 0.35, "canopyCols", 2, "pumps", 1),
        "gasGoogie" => Ov("width", 12, "depth", 7, "floorHeight", 3.4,
            "roof", "butterfly", "pitch", 22, "overhang", 1.2, "parapet", false,
            "storefrontSill", 0.3, "storefrontH", 2.8, "canopy", "front",
            "canopyW", 16, "canopyD", 11, "canopyH", 4.0, "canopyT", 0.5,
            "canopyCols", 2, "pumps", 2, "sign", "pylon", "signH", 1.6),
        "gasFullService" => Ov("width", 16, "depth", 10, "garageBays", 2,
            "garageWall", "right", "garageStyle", "glass", "canopy", "island",
            "canopyW", 14, "canopyD", 11, "canopyH", 4.6, "canopyGap", 4,
            "canopyCols", 4, "pumps", 2, "sign", "pylon", "signH", 1.4),
        "gasCornerMart" => Ov("shape", "cutCorner", "cut", 3, "width", 16,
            "depth", 12, "entrance", "corner", "storefrontH", 2.6,
            "doubleDoor", false, "doorW", 1.2, "canopy", "island",
            "canopyW", 18, "canopyD", 11, "canopyH", 4.8, "canopyGap", 5,
            "canopyCols", 4, "pumps", 2, "sign", "pylon", "signH", 1.4),
        "gasTruckStop" => Ov("width", 36, "depth", 18, "floorHeight", 6,
            "parapetH", 1.4, "storefrontSill", 0.4, "storefrontH", 3.4,
            "doorW", 1.4, "doorH", 2.6, "awning", "canopy", "awningDepth", 3,
            "awningFull", false, "garageBays", 4, "garageWall", "back",
            "garageW", 4.2, "garageH", 4.8, "garagePier", 1.2,
            "canopy", "island", "canopyW", 30, "canopyD", 19, "canopyH", 5.8,
            "canopyT", 0.6, "canopyGap", 6, "canopyCols", 6, "pumps", 4,
            "sign", "pylon", "signH", 2.0, "rooftopUnits", 6, "backDoor", false),
        "autoRepair" => Ov("width", 18, "depth", 14, "floorHeight", 5,
            "roof", "gable", "ridge", "width", "pitch", 14, "overhang", 0.4,
            "parapet", false, "windowH", 0.8, "sillH", 1.6, "storefront", "none",
            "doorPos", "left", "doubleDoor", false, "garageBays", 3,
            "garageWall", "front", "garageStyle", "glass", "garagePier", 0.8,
            "sign", "band", "signH", 1.0),
        "quickLube" => Ov("width", 18, "depth", 10, "floorHeight", 5,
            "parapetH", 1.0, "storefront", "none", "entrance", "left",
            "doubleDoor", false, "garageBays", 3, "garageWall", "frontBack",
            "garageStyle", "open", "garageW", 3.4, "garageH", 3.8,
            "winFront", false, "backDoor", false, "rooftopUnits", 1,
            "sign", "band", "signH", 1.2),
        "carWash" => Ov("width", 8, "depth", 30, "floorHeight", 5,
            "overhang", 0.5, "parapet", false, "windowH", 1.2, "sillH", 1.2,
            "bayW", 5, "storefront", "none", "entrance", "left",
            "doubleDoor", false, "glassDoor", false, "garageBays", 1,
            "garageWall", "frontBack", "garageStyle", "open", "garageW", 4.5,
            "garageH", 3.8, "winFront", false, "backDoor", false, "rooftopUnits", 2),
        "tireShop" => Ov("width", 16, "depth", 12, "floorHeight", 4.5,
            "parapetH", 1.0, "doorPos", "left", "doubleDoor", false,
            "garageBays", 2, "garageWall", "front", "garagePier", 0.8,
            "rooftopUnits", 1, "sign", "band", "signH", 1.0),
        "autoDealer" => Ov("width", 24, "depth", 14, "floorHeight", 5,
            "overhang", 1.5, "slab", 0.4, "parapet", false, "storefront", "all",
            "storefrontSill", 0.3, "storefrontH", 3.8, "doorW", 1.2,
            "doorH", 2.6, "sign", "pylon", "signH", 1.8),
        _ => null
    };

    // Raises thin parameters to a printable minimum (minFeature is in mm,
    // parameters are in model units, K converts).
    private static GenValues StorePrinted(GenValues v)
    {
        // K comes from a spec built on the unfloored values; dividing a millimetre size by K gives
        // model units, so the floors below are compared in the parameters' own units.
        double K = new BuildSpec(v).K;
        // minFeature stays in millimetres here; every floor below is a multiple of it, converted
        // per call.
        double minFeature = v.N("minFeature");
        // Collects only the raised values; v itself is never changed, so a later check that needs
        // an already raised value must look in over as well as v.
        var over = new Dictionary<string, double>();
        // Only keys that exist are floored, and a key is written only when it is below the floor.
        // For example, with minFeature 0.4 and K 2 the floor is 0.2 units, so a frameW of 0.15
        // becomes 0.2 and a frameW of 0.3 is left out of over.
        void AtLeast(string key, double mm) { if (v.Has(key) && v.N(key) < mm / K) over[key] = mm / K; }
        // Flag-gated floor: the offset is raised only when its feature is switched on, so an
        // unused sill, band or cornice offset is left as it is.
        void IfOn(string flag, string key, double mm) { if (v.B(flag)) AtLeast(key, mm); }

        // Frame and glazing sizes get a single minimum feature, the thinnest allowed.
        AtLeast("frameW", minFeature); AtLeast("glazeW", minFeature);
        AtLeast("glazeD", minFeature);
        // Sill and band offsets are floored only when their flags are on.
        IfOn("sills", "sillOut", minFeature); IfOn("bands", "bandOut", minFeature);
        IfOn("cornice", "corniceOut", minFeature);
        // plinthOut and overhang are floored only when they are already positive, so a zero value
        // stays zero instead of being raised to the minimum.
        if (v.N("plinthOut") > 0) AtLeast("plinthOut", minFeature);
        if (v.N("overhang") > 0) AtLeast("overhang", minFeature);
        AtLeast("pegH", minFeature);
        // solid parts must be >= ~1.5 layer laps thick to print
        AtLeast("wallT", 1.5 * minFeature);
        // Floor thickness needs only one minimum feature, less than the walls, slab and canopy
        // get.
        AtLeast("floorT", minFeature);
        AtLeast("slab", 1.5 * minFeature);
        AtLeast("pegSize", 1.5 * minFeature);
        // Pylon width gets twice the minimum and chimney width three times, the largest floors in
        // this pass.
        AtLeast("pylonW", 2 * minFeature);
        AtLeast("canopyT", 1.5 * minFeature);
        AtLeast("chimneyW", 3 * minFeature);
        // The foundation must be at least as thick as the frame. The larger of the original and
        // raised frameW is multiplied by K so that AtLeast's division by K returns it to model
        // units. For example, if frameW was raised from 0.1 to 0.2, the foundation ends up at
        // least 0.2.
        if (v.N("foundation") > 0 && v.Has("frameW"))
            AtLeast("foundation", Math.Max(v.N("frameW"), over.GetValueOrDefault("frameW")) * K);
        // The peg check runs only for a detachable, pegged roof that is not flat; otherwise wallT
        // keeps only its general floor.
        if (v.B("detachRoof") && v.B("pegs") && v.S("roof") != "flat")
        {
            // a detachable roof's pegs need the wall to hold the peg, its
            // fit clearance on both sides and one minimum feature
            double pegSize = Math.Max(v.N("pegSize"), over.GetValueOrDefault("pegSize"));
            // Same merge for wallT, so the check below starts from the 1.5 × minFeature floor when
            // that already applied.
            double wallT = Math.Max(v.N("wallT"), over.GetValueOrDefault("wallT"));
            // The peg and pegFit are used as model units, and only minFeature is converted. For
            // example, pegSize 0.5, pegFit 0.05 and minFeature/K 0.2 give a need of 0.8.
            double need = pegSize + 2 * v.N("pegFit") + minFeature / K;
            // This only ever raises wallT: need is larger than the merged value, so it replaces
            // any earlier floor rather than lowering it.
            if (wallT < need) over["wallT"] = need;
        }
        // Values are returned unchanged when nothing needed raising; otherwise the raised entries
        // are applied through v.With.
        return over.Count > 0 ? v.With(over) : v;
    }

    /// <summary>
    /// Every store spec goes through the printability pass, so callers never build from unfloored
    /// thin values.
    /// </summary>
    private static BuildSpec StoreSpec(GenValues v)
    {
        // Min is read from the floored values, but minFeature is never in over, so it matches the
        // input's minFeature.
        GenValues p = StorePrinted(v);
        // Min holds the floor in millimetres for StoreThick; it is set here after construction.
        return new BuildSpec(p) { Min = p.N("minFeature") };
    }

    /// <summary>
    /// Builds a spec for one union member, with the same values except for width and depth.
    /// </summary>
    private static BuildSpec StoreWingSpec(BuildSpec b, double w, double d)
    {
        // w and d arrive in the same units as b.W and b.D and are divided by K back to model
        // units. H and Min are carried over, so a wing shares the parent's height and thickness
        // floor.
        return new BuildSpec(b.V.With(new Dictionary<string, double>
            { ["width"] = w / b.K, ["depth"] = d / b.K }), b.H) { Min = b.Min };
    }

    // printability floor: thin parts inflate to layer x ~1.5
    private static double StoreThick(BuildSpec b, double naturalMm) =>
        Math.Max(naturalMm, 1.5 * b.Min);

    // footprint outline, counter-clockwise from the front-left corner
    private static List<Vector2> StoreFootprint(BuildSpec b)
    {
        // armW, armD and cut are read through b.M, in the same units as W and D, so every vertex
        // below shares one scale.
        double W = b.W, D = b.D, aw = b.M("armW"), ad = b.M("armD"), cut = b.M("cut");
        // cx is the centre of the front, which T uses to centre its stem.
        double cx = W / 2;
        // Outlines start at the front-left (y = 0 is the front) and run counter-clockwise. For
        // lShopping, 36 × 28 with 12 × 12 arms, L gives (0,0) (36,0) (36,12) (12,12) (12,28)
        // (0,28): a full-width front bar with an arm up the left. For uShopping, 40 × 30, arm
        // width 10 and back depth 12, U leaves a front notch from x 10 to 30 and y 0 to 18. Cut
        // shapes clip corners by cut on both axes; gasPagoda, 7 wide with cut 2.05, has straight
        // sides of 2.9 and diagonals of about 2.9. Unknown shapes fall back to the rectangle.
        var q = b.S("shape") switch
        {
            "L" => new List<(double x, double y)> { (0, 0), (W, 0), (W, ad), (aw, ad), (aw, D), (0, D) },
            "T" => new List<(double x, double y)> { (0, 0), (W, 0), (W, ad), (cx + aw / 2, ad), (cx + aw / 2, D), (cx - aw / 2, D), (cx - aw / 2, ad), (0, ad) },
            "U" => new List<(double x, double y)> { (0, 0), (aw, 0), (aw, D - ad), (W - aw, D - ad), (W - aw, 0), (W, 0), (W, D), (0, D) },
            "cutCorner" => new List<(double x, double y)> { (cut, 0), (W, 0), (W, D), (0, D), (0, cut) },
            "cutFront" => new List<(double x, double y)> { (cut, 0), (W - cut, 0), (W, cut), (W, D), (0, D), (0, cut) },
            "octagon" => new List<(double x, double y)> { (cut, 0), (W - cut, 0), (W, cut), (W, D - cut), (W - cut, D), (cut, D), (0, D - cut), (0, cut) },
            _ => new List<(double x, double y)> { (0, 0), (W, 0), (W, D), (0, D) }
        };
        // Point order is kept, which preserves the counter-clockwise winding StoreFaces relies on.
        return q.Select(t => P2(t.x, t.y)).ToList();
    }

    // footprints with clipped (diagonal) corners
    private static bool StoreAngled(BuildSpec b) =>
        b.S("shape") is "cutCorner" or "cutFront" or "octagon";

    // the union members (x, y, w x d); single member = the bbox rectangle
    private static List<(double x, double y, double w, double d)> StoreWings(BuildSpec b)
    {
        // These are the same scaled dimensions StoreFootprint uses, so the wings' union matches
        // the outline for L, T and U.
        double W = b.W, D = b.D, aw = b.M("armW"), ad = b.M("armD");
        // Each entry is x, y, width and depth of one box whose union forms the building mass.
        var w = new List<(double, double, double, double)>();
        // Only L, T and U split into boxes; all other shapes, including clipped-corner ones, get
        // the full bounding rectangle.
        switch (b.S("shape"))
        {
            // The arm starts at ad / 2, halfway into the front bar, so the two boxes overlap
            // instead of only touching at a face; together they still cover exactly the L outline.
            case "L": w.Add((0, 0, W, ad)); w.Add((0, ad / 2, aw, D - ad / 2)); break;
            // Same overlap as L, but the stem is centred at (W - aw) / 2, matching the cx ± aw / 2
            // edges of the T outline.
            case "T": w.Add((0, 0, W, ad)); w.Add(((W - aw) / 2, ad / 2, aw, D - ad / 2)); break;
            // Two full-depth side arms plus a full-width back bar; the bar overlaps each arm
            // across an aw × ad corner, and the front notch between the arms stays open.
            case "U": w.Add((0, 0, aw, D)); w.Add((W - aw, 0, aw, D)); w.Add((0, D - ad, W, ad)); break;
            // A single W × D box from the origin, which for the cut shapes also covers the clipped
            // corners.
            default: w.Add((0, 0, W, D)); break;
        }
        // Box order follows the cases above.
        return w;
    }

    // one face per footprint edge (degenerate edges skipped), named by its
    // outward normal: front (-y), back (+y), left (-x), right (+x) or corner
    private static List<StoreFace> StoreFaces(List<Vector2> fp)
    {
        // Face indices come from this list's count, so they stay consecutive even when edges are
        // skipped.
        var faces = new List<StoreFace>();
        // The modulo closes the loop: the last vertex pairs with the first, so a closed outline
        // yields its closing edge too.
        for (int i = 0; i < fp.Count; i++)
        {
            // e runs from this vertex to the next; its direction sets the face's along-wall axis.
            var p0 = fp[i]; var e = fp[(i + 1) % fp.Count] - p0;
            // The edge length is kept as the face length, so it is computed once here.
            float len = e.Length();
            // Zero-length edges are skipped; a cut of 0 on a cutCorner outline, for example,
            // repeats (0,0) and would give a face with no direction.
            if (len < 1e-4f) continue;
            // into is the left normal of the edge, which points inside for a counter-clockwise
            // outline, and outN is its reverse. For example, the front edge (0,0)→(W,0) has t
            // (1,0), into (0,1) and outN (0,-1).
            var t = e / len; var into = new Vector2(-t.Y, t.X); var outN = -into;
            // The 0.999 tolerance lets axis-aligned edges with float noise still count as front,
            // back, left or right. Diagonals get corner; for instance, the clipped edge
            // (0,cut)→(cut,0) has outN of about (-0.71,-0.71).
            string dir = Math.Abs(outN.Y) > 0.999f ? (outN.Y < 0 ? "front" : "back")
                       : Math.Abs(outN.X) > 0.999f ? (outN.X < 0 ? "left" : "right") : "corner";
            // The frame sits at the edge's start point at ground level, with its first axis along
            // the wall and its second pointing into the building.
            var wf = new WallFrame(new Vector3(p0.X, p0.Y, 0), new Vector3(t.X, t.Y, 0), new Vector3(into.X, into.Y, 0));
            // Each face keeps its index, frame, length, outward normal and direction name.
            faces.Add(new StoreFace(faces.Count, wf, len, outN, dir));
        }
        // Faces come back in outline order, starting from the front-left corner.
        return faces;
    }

    // One outward-facing wall of the footprint: its place in the face list, frame, length, outward
    // normal and side name
    private sealed record StoreFace(int Index, WallFrame F, double Length, Vector2 Out, string Side);

    // The openings StoreLayoutOf places, and the first problem it met
    private sealed class StoreLayout
    {
        public List<StoreFace> Faces = [];
        public StoreFace? Entrance;
        public WallHole? Service;
        public string? Problem;
        public readonly List<WallHole> Doors = [], Windows = [], Garage = [], GarageOpen = [];
    }
}
