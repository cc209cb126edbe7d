/*
 * Describes a material package's revit-profile.json, deserialized with System.Text.Json using the
 * JSON names given on each property. Keys missing from the file keep the defaults set here. Load
 * throws FileNotFoundException when the file is absent, and InvalidDataException when the content
 * deserializes to null, such as a literal null. Malformed JSON surfaces as the serializer's own
 * JsonException.
 */
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace JALLAVAN.Revit
{
    /// <summary>
    /// The per-package Revit profile, read from the package's revit-profile.json.
    /// </summary>
    public sealed class Profile
    {
        public static Profile Load(string packageFolder)
        {
            var path = Path.Combine(packageFolder, "revit-profile.json");
            return File.Exists(path)
                ? JsonSerializer.Deserialize<Profile>(File.ReadAllText(path))
                  ?? throw new InvalidDataException("revit-profile.json could not be read.")
                : throw new FileNotFoundException("This folder has no revit-profile.json, so it is not an JALLAVAN material package.", path);
        }

        [JsonPropertyName("adapter")] public string Adapter { get; set; } = "";
        [JsonPropertyName("adapter_version")] public string AdapterVersion { get; set; } = "";
        [JsonPropertyName("material_id")] public string MaterialId { get; set; } = "";
        /// <summary>
        /// Defaults to an empty object when the key is absent; an explicit JSON null would still
        /// set it to null.
        /// </summary>
        [JsonPropertyName("appearance")] public Appearance Appearance { get; set; } = new();
        [JsonPropertyName("patterns")] public Patterns Patterns { get; set; } = new();
        /// <summary>
        /// Free-form string-to-string parameter values from the file.
        /// </summary>
        [JsonPropertyName("parameters")] public Dictionary<string, string> Parameters { get; set; } = new();
        [JsonPropertyName("texture_path_policy")] public string TexturePathPolicy { get; set; } = "";
    }

    public sealed class Appearance
    {
        /// <summary>
        /// Type defaults to "generic". The map paths are nullable, so an absent key leaves them
        /// null rather than empty.
        /// </summary>
        [JsonPropertyName("type")] public string Type { get; set; } = "generic";
        [JsonPropertyName("base_color")] public string? BaseColor { get; set; }
        [JsonPropertyName("roughness")] public string? Roughness { get; set; }
        [JsonPropertyName("normal")] public string? Normal { get; set; }
        [JsonPropertyName("normal_convention")] public string NormalConvention { get; set; } = "opengl";
        [JsonPropertyName("height")] public string? Height { get; set; }
        /// <summary>
        /// Defaults: height range 1 mm, a 1000 by 1000 mm sample size, "opengl" normal convention
        /// and "repeat-cell" coverage.
        /// </summary>
        [JsonPropertyName("height_range_mm")] public double HeightRangeMm { get; set; } = 1;
        [JsonPropertyName("metallic")] public string? Metallic { get; set; }
        [JsonPropertyName("sample_size_mm")] public double[] SampleSizeMm { get; set; } = { 1000, 1000 };
        [JsonPropertyName("coverage")] public string Coverage { get; set; } = "repeat-cell";
    }

    public sealed class Patterns
    {
        /// <summary>
        /// Surface and Cut are nullable and stay null when absent; Drafting defaults to an empty
        /// map and Units to "mm".
        /// </summary>
        [JsonPropertyName("surface")] public string? Surface { get; set; }
        [JsonPropertyName("cut")] public string? Cut { get; set; }
        [JsonPropertyName("drafting")] public Dictionary<string, string> Drafting { get; set; } = new();
        [JsonPropertyName("units")] public string Units { get; set; } = "mm";
    }
}
