using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace BelvaDor.Models;

// Compile-time JSON metadata for every message exchanged with the server, the service and the
// viewer; a type missing here has no metadata in this context. Each closed generic such as
// FfiRequest<T>, and List<DisplayInfo>, needs its own entry. Property names are camelCase both
// ways, and null properties are left out when writing, so readers must treat an absent field as
// null.
[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase, DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull)]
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
[JsonSerializable(typeof(SignRegistrationParams))]
[JsonSerializable(typeof(CompleteRegistrationParams))]
[JsonSerializable(typeof(SetPinParams))]
[JsonSerializable(typeof(SetLanDirectParams))]
[JsonSerializable(typeof(ElevatedSetupPayload))]
[JsonSerializable(typeof(RelhubManifest))]
[JsonSerializable(typeof(RelhubCheckResponse))]
[JsonSerializable(typeof(FfiRequest<RelhubManifest>))]
// Embedded-client session FFI.
[JsonSerializable(typeof(FfiRequest<FfiConnectParams>))]
[JsonSerializable(typeof(ViewerIdentity))]
[JsonSerializable(typeof(HostPairing))]
[JsonSerializable(typeof(FfiRequest<SignViewerRegistration>))]
[JsonSerializable(typeof(ViewerOverlay))]
[JsonSerializable(typeof(FfiRequest<FfiSubmitPinParams>))]
[JsonSerializable(typeof(FfiRequest<FfiPointerParams>))]
[JsonSerializable(typeof(FfiRequest<FfiKeyParams>))]
[JsonSerializable(typeof(FfiRequest<FfiSelectDisplayParams>))]
public partial class AppJsonContext : JsonSerializerContext;
