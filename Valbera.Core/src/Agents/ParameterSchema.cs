using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace Valbera.Core.Agents;

/// <summary>
/// A machine-readable description of one of an agent's parameters, ready for a form to
/// render and for a caller to validate a payload against.
/// </summary>
public sealed record ParameterSchema
{
    /// <summary>A JSON string.</summary>
    public const string TypeString = "string";
    /// <summary>A JSON number, floating point or not.</summary>
    public const string TypeNumber = "number";
    /// <summary>A JSON number with no fractional part.</summary>
    public const string TypeInteger = "integer";
    /// <summary>A JSON <c>true</c> or <c>false</c>.</summary>
    public const string TypeBoolean = "boolean";

    /// <summary>The parameter's name within its <c>kind</c>.</summary>
    [JsonPropertyOrder(0)]
    public string Name { get; init; }

    /// <summary>The kind of parameter this is.</summary>
    [JsonPropertyOrder(1)]
    public string Kind { get; init; }

    /// <summary>One of the <c>Type*</c> constants on this class.</summary>
    [JsonPropertyOrder(2)]
    public string Type { get; init; }

    /// <summary>A short human-readable name for the parameter.</summary>
    [JsonPropertyOrder(3)]
    public string Label { get; init; }

    /// <summary>The full description, <c>null</c> when the agent gave none.</summary>
    [JsonPropertyOrder(4)]
    public string? Description { get; init; }

    /// <summary>The parameter's default, or <c>null</c> for none.</summary>
    [JsonPropertyOrder(5)]
    public JsonNode? Default { get; init; }

    /// <summary>The lower bound, or <c>null</c> for none.</summary>
    [JsonPropertyOrder(6)]
    public double? Minimum { get; init; }

    /// <summary>The upper bound, or <c>null</c> for none.</summary>
    [JsonPropertyOrder(7)]
    public double? Maximum { get; init; }

    /// <summary>The step the value moves in, or <c>null</c> for none.</summary>
    [JsonPropertyOrder(8)]
    public double? Step { get; init; }

    /// <summary>
    /// The values a parameter may take, when they are enumerated.
    /// </summary>
    [JsonPropertyOrder(9)]
    public ParameterChoice[]? Enum { get; init; }

    /// <summary>Whether the parameter must be supplied.</summary>
    [JsonPropertyOrder(10)]
    public bool Required { get; init; }
}

/// <summary>
/// One of the values a parameter may take, as it is written into an agent payload.
/// </summary>
public sealed record ParameterChoice(string Value, string Label);
