/*
 * Runs a connection test for a camera request and returns its outcome.
 */
namespace NVR.Core.Interfaces;

public interface ICameraTestService
{
    Task<CameraTestResultInfo> TestConnectionAsync(
        CameraTestRequest request,
        CancellationToken ct = default);
}
