using System.Text.Json.Serialization;

namespace S3Explorer.Models;

/// <summary>Una cuenta: credenciales, región o endpoint propio y buckets fijos.</summary>
public sealed class ConnectionProfile
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "";
    public string AccessKeyId { get; set; } = "";

    /// <summary>Solo en memoria: en disco va cifrada en SecretProtected.</summary>
    [JsonIgnore]
    public string SecretAccessKey { get; set; } = "";

    public string SecretProtected { get; set; } = "";
    public string SessionToken { get; set; } = "";
    public string Region { get; set; } = "";
    public string ServiceUrl { get; set; } = "";
    public bool ForcePathStyle { get; set; }

    /// <summary>El campo «Buckets fijos»: una entrada por línea, `bucket` o `bucket/carpeta`.</summary>
    public string FixedBuckets { get; set; } = "";

    public DateTime LastUsed { get; set; }

    [JsonIgnore]
    public List<string> FixedBucketList =>
        FixedBuckets.Split(['\n', '\r', ',', ';'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();

    [JsonIgnore]
    public string DisplayName => string.IsNullOrWhiteSpace(Name) ? EndpointText : Name;

    [JsonIgnore]
    public string EndpointText => string.IsNullOrWhiteSpace(ServiceUrl) ? Region : ServiceUrl;
}
