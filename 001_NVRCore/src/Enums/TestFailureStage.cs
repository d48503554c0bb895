/*
 * Stage where a camera test failed; None is the default value.
 */
namespace NVR.Core.Enums;

public enum TestFailureStage
{
    None,
    TcpUnreachable,
    OnvifUnreachable,
    AuthenticationFailed,
    NoStreamProfile,
    RtspNegotiationFailed
}
