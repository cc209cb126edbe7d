/*
 * Reads revit-profile.json from a package folder into Profile, with nested Appearance and Patterns
 * objects. JsonPropertyName maps each snake_case key to its property, and any key missing from the
 * file keeps the default set here. Load throws FileNotFoundException when the file is absent and
 * InvalidDataException when deserialisation yields null.
 */
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace JALLAVAN.Revit;

/// <summary>The platform-owned contract a package folder ships with.</summary>
public sealed class Profile
{
    [JsonPropertyName("adapter")] 
    public string Adapter { get; set; } = "";

    [JsonPropertyName("adapter_version")] 
    public string AdapterVersion { get; set; } = "";

    [JsonPropertyName("material_id")] 
    public string MaterialId { get; set; } = "";

    [JsonPropertyName("appearance")] 
    public Appearance Appearance { get; set; } = new();

    [JsonPropertyName("patterns")] 
    public Patterns Patterns { get; set; } = new();

    /// <summary>
    /// Keys are parameter names on the material and values are text; MaterialImporter skips blank
    /// values.
    /// </summary>
    [JsonPropertyName("parameters")] 
    public Dictionary<string, string> Parameters { get; set; } = new();

    [JsonPropertyName("texture_path_policy")] 
    public string TexturePathPolicy { get; set; } = "";

    public static Profile Load(string packageFolder)
    {
        string path = Path.Combine(packageFolder, "revit-profile.json");
        if (!File.Exists(path))
        {
            throw new FileNotFoundException(
                "This folder has no revit-profile.json, so it is not an JALLAVAN material package.",
                path);
        }

        // A file containing only JSON null deserialises to null and is rejected below; malformed
        // JSON throws from the serializer itself.
        Profile? profile = JsonSerializer.Deserialize<Profile>(File.ReadAllText(path));
        return profile ?? throw new InvalidDataException("revit-profile.json could not be read.");
    }
}

public sealed class Appearance
{
    [JsonPropertyName("type")] 
    public string Type { get; set; } = "generic";

    [JsonPropertyName("base_color")] 
    public string? BaseColor { get; set; }

    [JsonPropertyName("roughness")] 
    public string? Roughness { get; set; }

    [JsonPropertyName("normal")] 
    public string? Normal { get; set; }

    [JsonPropertyName("normal_convention")] 
    public string NormalConvention { get; set; } = "opengl";

    [JsonPropertyName("height")] 
    public string? Height { get; set; }

    [JsonPropertyName("height_range_mm")] 
    public double HeightRangeMm { get; set; } = 1.0;

    [JsonPropertyName("metallic")] 
    public string? Metallic { get; set; }

    /// <summary>
    /// Width then height in millimetres, used as the bitmap's real-world scale.
    /// </summary>
    [JsonPropertyName("sample_size_mm")] 
    public double[] SampleSizeMm { get; set; } = new[] { 1000.0, 1000.0 };

    [JsonPropertyName("coverage")] 
    public string Coverage { get; set; } = "repeat-cell";
}

public sealed class Patterns
{
    /// <summary>
    /// Path relative to the package folder, written with forward slashes.
    /// </summary>
    [JsonPropertyName("surface")] 
    public string? Surface { get; set; }

    [JsonPropertyName("cut")] 
    public string? Cut { get; set; }

    /// <summary>
    /// Keys are drafting scales such as "1:50"; values are package-relative pattern paths.
    /// </summary>
    [JsonPropertyName("drafting")] 
    public Dictionary<string, string> Drafting { get; set; } = new();

    [JsonPropertyName("units")] 
    public string Units { get; set; } = "mm";
}
