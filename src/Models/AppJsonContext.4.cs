using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BelvaDor.Models
{
    // Register the wire-format DTOs with the source-gen JSON context so
    // serialization does not fall back to reflection.
    [JsonSourceGenerationOptions(
        PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull)]
    [JsonSerializable(typeof(DeviceItem))]
    [JsonSerializable(typeof(DevicesResponse))]
    [JsonSerializable(typeof(ChallengeResponse))]
    [JsonSerializable(typeof(RegisterDeviceRequest))]
    [JsonSerializable(typeof(RegisterDeviceResponse))]
    [JsonSerializable(typeof(SupportCodeResponse))]
    [JsonSerializable(typeof(RedeemSupportRequest))]
    [JsonSerializable(typeof(RedeemSupportResponse))]
    [JsonSerializable(typeof(PipeRequest))]
    [JsonSerializable(typeof(PipeResponse))]
    [JsonSerializable(typeof(SsoSession))]
    [JsonSerializable(typeof(TokenResponse))]
    [JsonSerializable(typeof(UserInfoResponse))]
    [JsonSerializable(typeof(DisplayInfo))]
    [JsonSerializable(typeof(List<DisplayInfo>))]
    // Typed pipe params / setup payload.
    [JsonSerializable(typeof(SignRegistrationParams))]
    [JsonSerializable(typeof(CompleteRegistrationParams))]
    [JsonSerializable(typeof(SetPinParams))]
    [JsonSerializable(typeof(SetLanDirectParams))]
    [JsonSerializable(typeof(ElevatedSetupPayload))]
    // Relay hub management.
    [JsonSerializable(typeof(RelhubManifest))]
    [JsonSerializable(typeof(RelhubCheckResponse))]
    [JsonSerializable(typeof(FfiRequest<RelhubManifest>))]
    // Viewer identity / pairing files.
    [JsonSerializable(typeof(ViewerIdentity))]
    [JsonSerializable(typeof(HostPairing))]
    // Viewer-overlay and native bridge request shapes.
    [JsonSerializable(typeof(FfiRequest<FfiConnectParams>))]
    [JsonSerializable(typeof(FfiRequest<SignViewerRegistration>))]
    [JsonSerializable(typeof(ViewerOverlay))]
    [JsonSerializable(typeof(FfiRequest<FfiSubmitPinParams>))]
    [JsonSerializable(typeof(FfiRequest<FfiPointerParams>))]
    [JsonSerializable(typeof(FfiRequest<FfiKeyParams>))]
    [JsonSerializable(typeof(FfiRequest<FfiSelectDisplayParams>))]
    public partial class AppJsonContext : JsonSerializerContext
    {
    }
}
