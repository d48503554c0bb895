/*
 * Where motion detection comes from: ONVIF events, frame differencing, or either.
 */
namespace NVR.Core.Enums;

public enum MotionSource
{
    OnvifEvents,
    FrameDiff,
    Either
}
