/*
 * Data model of the .ovcal calibration file, stored as snake_case JSON. ToJson writes indented
 * text without null properties. That exact string is what OvcalSigner.Sign signs, so these options
 * fix the signed bytes. FromJson reads property names case-insensitively. A file carries one
 * header, a single curve parameter set plus a list of them, the standard points, and dot mappings
 * that each hold a curve_params_index.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BeldeDor.Core.Calibration;

public class OvcalFile
{
    [JsonPropertyName("header")]
    public OvcalHeader Header { get; set; } = new();

    [JsonPropertyName("curve_params")]
    public OvcalCurveParams CurveParams { get; set; } = new();

    [JsonPropertyName("curve_params_list")]
    public List<OvcalCurveParams> CurveParamsList { get; set; } = new();

    [JsonPropertyName("standards_data")]
    public List<OvcalStandard> StandardsData { get; set; } = new();

    [JsonPropertyName("dot_mapping")]
    public List<OvcalDotMapping> DotMapping { get; set; } = new();

    /// <summary>
    /// The options are built on each call; nullable header and range fields that are null are left
    /// out of the output.
    /// </summary>
    public string ToJson() => JsonSerializer.Serialize(this, new JsonSerializerOptions
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    });

    /// <summary>
    /// Properties missing from the JSON keep their initializers, so collections come back empty
    /// rather than null; a literal null document throws.
    /// </summary>
    public static OvcalFile FromJson(string json)
        => JsonSerializer.Deserialize<OvcalFile>(json, new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true,
        }) ?? throw new InvalidDataException("Invalid .ovcal file format");
}

public class OvcalHeader
{
    [JsonPropertyName("format_version")]
    public string FormatVersion { get; set; } = "1.0";

    [JsonPropertyName("product_key")]
    public string ProductKey { get; set; } = "";

    [JsonPropertyName("product_name")]
    public string ProductName { get; set; } = "";

    [JsonPropertyName("device_serial")]
    public string? DeviceSerial { get; set; }

    [JsonPropertyName("oem_id")]
    public string OemId { get; set; } = "";

    /// <summary>
    /// Defaults to the UTC time the object is created, in round-trip 'O' format; a value read from
    /// JSON replaces it.
    /// </summary>
    [JsonPropertyName("calibration_date")]
    public string CalibrationDate { get; set; } = DateTime.UtcNow.ToString("O");

    [JsonPropertyName("operator")]
    public string Operator { get; set; } = "";

    [JsonPropertyName("algorithm")]
    public string Algorithm { get; set; } = "";

    [JsonPropertyName("fit_weight")]
    public string? FitWeight { get; set; }

    /// <summary>
    /// Non-nullable, so it is always written, as 0 when never set.
    /// </summary>
    [JsonPropertyName("r_squared")]
    public double RSquared { get; set; }

    [JsonPropertyName("valid_until")]
    public string? ValidUntil { get; set; }

    [JsonPropertyName("calibration_id")]
    public string? CalibrationId { get; set; }

    [JsonPropertyName("version")]
    public string? Version { get; set; }

    [JsonPropertyName("version_seq")]
    public int? VersionSeq { get; set; }

    [JsonPropertyName("issued_at")]
    public string? IssuedAt { get; set; }

    [JsonPropertyName("producer_id")]
    public int? ProducerId { get; set; }

    [JsonPropertyName("producer_name")]
    public string? ProducerName { get; set; }
}

public class OvcalCurveParams
{
    [JsonPropertyName("algorithm")]
    public string Algorithm { get; set; } = "";

    /// <summary>
    /// Nullable, and left out of ToJson output when unset.
    /// </summary>
    [JsonPropertyName("signal_range")]
    public OvcalRange? SignalRange { get; set; }

    [JsonPropertyName("concentration_range")]
    public OvcalRange? ConcentrationRange { get; set; }

    /// <summary>
    /// Empty by default; an explicit JSON null still sets it to null.
    /// </summary>
    [JsonPropertyName("parameters")]
    public double[] Parameters { get; set; } = Array.Empty<double>();

    [JsonPropertyName("concentration_unit")]
    public string ConcentrationUnit { get; set; } = "ng/mL";
}

public class OvcalRange
{
    [JsonPropertyName("min")]
    public double Min { get; set; }

    [JsonPropertyName("max")]
    public double Max { get; set; }
}

public class OvcalStandard
{
    [JsonPropertyName("concentration")]
    public double Concentration { get; set; }

    /// <summary>
    /// Defaults to 1 when the JSON omits it.
    /// </summary>
    [JsonPropertyName("replicate")]
    public int Replicate { get; set; } = 1;

    [JsonPropertyName("signal")]
    public double Signal { get; set; }

    [JsonPropertyName("notes")]
    public string? Notes { get; set; }
}

public class OvcalDotMapping
{
    [JsonPropertyName("grid_row")]
    public int GridRow { get; set; }

    [JsonPropertyName("grid_col")]
    public int GridCol { get; set; }

    [JsonPropertyName("analyte_name")]
    public string AnalyteName { get; set; } = "";

    [JsonPropertyName("analyte_code")]
    public string AnalyteCode { get; set; } = "";

    /// <summary>
    /// Defaults to 0 when the JSON omits it.
    /// </summary>
    [JsonPropertyName("curve_params_index")]
    public int CurveParamsIndex { get; set; } = 0;
}
