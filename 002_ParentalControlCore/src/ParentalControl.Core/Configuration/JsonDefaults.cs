/*
 * Shared JSON settings for the stored configuration and messages: camelCase names, indented
 * output, comments and trailing commas accepted on read, enums as names.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ParentalControl.Core.Configuration;

/// <summary>JSON de la configuration enregistrée et des messages échangés.</summary>
public static class JsonDefaults
{
    /// <summary>
    /// Reading and writing with this same instance keeps property names and enum text matching in
    /// both directions.
    /// </summary>
    public static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true,
        ReadCommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true,
        Converters = { new JsonStringEnumConverter() },
    };
}
