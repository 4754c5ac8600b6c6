using System.Security.Cryptography;
using BeldeDor.Core.Calibration;
using Xunit;

namespace BeldeDor.Tests.Calibration;

public class CalibrationFileTests
{
    static readonly RSA Key = RSA.Create(2048), OtherKey = RSA.Create(2048);

    static OvcalFile Sample() => new()
    {
        Header = { ProductKey = "P1", Algorithm = "4pl", FitWeight = "InvY", RSquared = 0.998, VersionSeq = 3, ProducerId = 7 },
        CurveParams = { Algorithm = "4pl", Parameters = new[] { 0.1, 1.5, 10, 2.0 }, SignalRange = new() { Min = 0.1, Max = 2 } },
        CurveParamsList = { new() { Algorithm = "linear", Parameters = new[] { 0.1, 0.02 } } },
        StandardsData = { new() { Concentration = 10, Signal = 1.05 } },
        DotMapping = { new() { GridRow = 1, GridCol = 2, AnalyteCode = "IgE", CurveParamsIndex = 0 } },
    };

    [Fact]
    public void Ovcal_json_round_trip_keeps_fields_and_leaves_out_nulls()
    {
        var json = Sample().ToJson();
        Assert.DoesNotContain("device_serial", json);
        var back = OvcalFile.FromJson(json);
        Assert.Equal(("P1", 3, 7, 0.998), (back.Header.ProductKey, back.Header.VersionSeq, back.Header.ProducerId, back.Header.RSquared));
        Assert.Equal(new[] { 0.1, 1.5, 10, 2.0 }, back.CurveParams.Parameters);
        Assert.Equal(2, back.CurveParams.SignalRange!.Max);
        Assert.Equal("linear", back.CurveParamsList.Single().Algorithm);
        Assert.Equal((10.0, 1, 1.05), (back.StandardsData[0].Concentration, back.StandardsData[0].Replicate, back.StandardsData[0].Signal));
        Assert.Equal(("IgE", 2), (back.DotMapping[0].AnalyteCode, back.DotMapping[0].GridCol));
        Assert.Equal(json, back.ToJson());
        Assert.Throws<InvalidDataException>(() => OvcalFile.FromJson("null"));
    }

    [Fact]
    public void OvcalSigner_signs_verifies_and_refuses_tampering_or_a_wrong_key()
    {
        var signed = OvcalSigner.Sign(Sample(), Key);
        var (file, ok) = OvcalSigner.Verify(signed, Key);
        Assert.True(ok);
        Assert.Equal("P1", file.Header.ProductKey);

        Assert.False(OvcalSigner.Verify(signed, OtherKey).signatureValid);
        var tampered = signed.Replace("\\u0022P1\\u0022", "\\u0022P2\\u0022");
        Assert.NotEqual(signed, tampered);
        Assert.False(OvcalSigner.Verify(tampered, Key).signatureValid);
    }

    [Fact]
    public void OvcalSigner_Load_tells_signed_from_plain_and_needs_a_key_and_a_valid_signature_for_signed()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        string plain = Path.Combine(dir, "a.ovcal"), signed = Path.Combine(dir, "b.ovcal");
        File.WriteAllText(plain, Sample().ToJson());
        File.WriteAllText(signed, OvcalSigner.Sign(Sample(), Key));

        Assert.False(OvcalSigner.Load(plain).wasSigned);
        Assert.True(OvcalSigner.Load(signed, Key).wasSigned);
        Assert.Throws<InvalidOperationException>(() => OvcalSigner.Load(signed));
        File.WriteAllText(signed, OvcalSigner.Sign(Sample(), Key).Replace("\\u0022P1\\u0022", "\\u0022P2\\u0022"));
        Assert.Throws<InvalidDataException>(() => OvcalSigner.Load(signed, Key));
    }

    [Fact]
    public void EnvelopeSigner_signs_verifies_and_refuses_tampering_a_wrong_key_or_garbage()
    {
        const string payload = "{\"lot\":\"L1\",\"n\":5}";
        var env = EnvelopeSigner.Sign(payload, Key);
        Assert.Equal((payload, true), EnvelopeSigner.Verify(env, Key));
        Assert.Equal(payload, EnvelopeSigner.ExtractPayload(env));

        Assert.False(EnvelopeSigner.Verify(env, OtherKey).SignatureValid);
        Assert.False(EnvelopeSigner.Verify(env.Replace("L1", "L2"), Key).SignatureValid);
        Assert.Equal(("", false), EnvelopeSigner.Verify("not json", Key));
        Assert.Null(EnvelopeSigner.ExtractPayload("{}"));
    }

    [Fact]
    public void SignalFileHasher_computes_and_verifies_and_detects_changes()
    {
        var file = new SignalFile { ProductKey = "P1", Samples = { new() { SlotId = "s1", Signals = { 0.1, 0.2 } } } };
        Assert.False(SignalFileHasher.VerifyHash(file));
        file.ContentHash = SignalFileHasher.ComputeHash(file);
        Assert.StartsWith("sha256:", file.ContentHash);

        var back = SignalFile.FromJson(file.ToJson());
        back.ValidateOrThrow();
        Assert.True(SignalFileHasher.VerifyHash(back));
        back.Samples[0].Signals[1] = 0.3;
        Assert.False(SignalFileHasher.VerifyHash(back));
    }

    [Theory]
    [InlineData("other", 1, 1)]
    [InlineData(SignalFile.FormatIdentifier, 2, 1)]
    [InlineData(SignalFile.FormatIdentifier, 1, 0)]
    public void SignalFile_validation_refuses_wrong_format_version_or_no_samples(string format, int version, int samples)
    {
        var file = new SignalFile { Format = format, FormatVersion = version };
        for (int i = 0; i < samples; i++) file.Samples.Add(new SignalSample());
        Assert.Throws<InvalidDataException>(file.ValidateOrThrow);
    }
}
