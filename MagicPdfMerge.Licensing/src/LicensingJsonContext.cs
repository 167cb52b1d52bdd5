using MagicPdfMerge.Licensing.Api;
using System.Text.Json.Serialization;

namespace MagicPdfMerge.Licensing
{
    [JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase)]
    [JsonSerializable(typeof(CertificateData))]
    [JsonSerializable(typeof(OfflineActivationRequest))]
    [JsonSerializable(typeof(OfflineActivationResponse))]
    [JsonSerializable(typeof(RegisterRequest))]
    [JsonSerializable(typeof(ActivateRequest))]
    [JsonSerializable(typeof(CheckRequest))]
    [JsonSerializable(typeof(DeactivateRequest))]
    [JsonSerializable(typeof(LicenceResponse))]
    public sealed partial class LicensingJsonContext : JsonSerializerContext
    {
    }

    /// <summary>The same camelCase names, indented for the offline files a person may open.</summary>
    [JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase, WriteIndented = true)]
    [JsonSerializable(typeof(OfflineActivationRequest))]
    [JsonSerializable(typeof(OfflineActivationResponse))]
    public sealed partial class LicensingJsonIndentedContext : JsonSerializerContext
    {
    }
}
