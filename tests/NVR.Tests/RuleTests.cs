/*
 * Unit tests that need no camera or database. They cover MotionDetector's threshold and cooldown
 * on synthetic frames, JwtTokenService's sign-and-validate round trip, and RtspUriHelper's
 * escaping of credentials.
 */
using System.IdentityModel.Tokens.Jwt;
using NVR.Core.Enums;
using NVR.Remote.Api.Auth;
using NVR.Video;
using NVR.Video.Services;

namespace NVR.Tests;

public class RuleTests
{
    /// <summary>
    /// A 320×240 frame at 4 bytes per pixel with every byte the same level: one flat shade.
    /// </summary>
    private static VideoFrame Frame(byte level) =>
        new(Enumerable.Repeat(level, 320 * 240 * 4).ToArray(), 320, 240);

    [Fact]
    public void MotionDetector_StillSceneNeverFires_LargeChangeFiresOnceThenCooldownHolds()
    {
        var detector = new MotionDetector { SensitivityPercent = 50 };
        var fired = 0;
        detector.MotionDetected += (_, _) => fired++;

        // Identical frames have no difference, so nothing may fire.
        for (var i = 0; i < 5; i++) detector.ProcessFrame(Frame(40));
        Assert.Equal(0, fired);

        detector.ProcessFrame(Frame(200));
        Assert.Equal(1, fired);

        // The change back to 40 and another jump to 200 come right after the first event, inside
        // the cooldown, so the count stays 1.
        detector.ProcessFrame(Frame(40));
        detector.ProcessFrame(Frame(200));
        Assert.Equal(1, fired);
    }

    [Fact]
    public void JwtToken_PassesItsOwnValidation_FailsUnderAnotherKey()
    {
        var service = new JwtTokenService(Enumerable.Repeat((byte)7, 32).ToArray());
        var token = service.CreateToken(5, "viewer", Role.Remote);
        var handler = new JwtSecurityTokenHandler();

        var principal = handler.ValidateToken(token, service.GetValidationParameters(), out _);
        Assert.Equal("viewer", principal.Identity!.Name);

        var other = new JwtTokenService(Enumerable.Repeat((byte)9, 32).ToArray());
        // A token signed under one key must fail validation with another key's parameters.
        Assert.ThrowsAny<Exception>(() => handler.ValidateToken(token, other.GetValidationParameters(), out _));
    }

    [Fact]
    public void RtspUri_CredentialsWithReservedCharactersSurvive_NoUsernameLeavesUriAsItWas()
    {
        // The @, : and / in the credentials have to be escaped, or they would move the parsed host
        // or path.
        var uri = RtspUriHelper.WithCredentials("rtsp://cam.local:554/stream1", "ad@min", "p:ss@w/rd");
        Assert.Equal("cam.local", uri.Host);
        Assert.Equal("/stream1", uri.AbsolutePath);
        var parts = uri.UserInfo.Split(':');
        Assert.Equal("ad@min", Uri.UnescapeDataString(parts[0]));
        Assert.Equal("p:ss@w/rd", Uri.UnescapeDataString(parts[1]));

        // With no username the URI is returned as given, and the password is dropped.
        var plain = RtspUriHelper.WithCredentials("rtsp://cam.local/stream1", null, "secret");
        Assert.Equal(new Uri("rtsp://cam.local/stream1"), plain);
        Assert.Equal(string.Empty, plain.UserInfo);
    }
}
