using System.Text.Json.Serialization;

namespace Boost.Deployment;

[JsonSourceGenerationOptions(PropertyNameCaseInsensitive = true, PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase)]
[JsonSerializable(typeof(ApiEnvelope<UpdateCheckResult>), TypeInfoPropertyName = "ApiEnvelopeUpdateCheckResult")]
[JsonSerializable(typeof(ApiEnvelope<UpdateCheckDto>), TypeInfoPropertyName = "ApiEnvelopeUpdateCheckDto")]
[JsonSerializable(typeof(UpdateCheckRequest))]
[JsonSerializable(typeof(CompleteMarker))]
public partial class DeploymentJsonContext : JsonSerializerContext;
