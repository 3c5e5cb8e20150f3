/*
 * Checks how KioskStateNormalizer turns raw kiosk states and error texts into one canonical name
 * each. Aliases must collapse to a single state, and an optional message may only upgrade a state
 * to a blocking one. Error texts are matched in a fixed priority. The last test ties these names
 * to ErrorMapper's user messages, so rewording either class can break it.
 */
using ReactFast.Services;
using Xunit;

namespace ReactFast.Tests;

public class KioskStateNormalizerTests
{
    /// <summary>
    /// Each row pairs a raw value with the name it must yield, so case, hyphens, underscores,
    /// spaces and alternate wordings must not create separate states.
    /// </summary>
    [Theory]
    [InlineData("double-badge", "DOUBLEBADGE")]
    [InlineData("Not_Paid", "REQUIRESFULLPAYMENT")]
    [InlineData("lead captured", "LEAD_CREATED")]
    [InlineData("ATTENDANCE_RECORDED", "ATTENDANCE")]
    [InlineData("PARTICIPANT_TYPE_BLACKLIST", "BLACKLIST")]
    public void AliasesCollapseToOneState(string raw, string expected)
    {
        Assert.Equal(expected, KioskStateNormalizer.NormalizeKioskState(raw));
    }

    [Fact]
    public void MessageUpgradesUnknownStateOnlyToBlockingStates()
    {
        Assert.Equal("DOUBLEBADGE", KioskStateNormalizer.NormalizeKioskState("DENY", "Badge already printed"));
        Assert.Equal("REQUIRESFULLPAYMENT", KioskStateNormalizer.NormalizeKioskState("DENY", "Amount due: 20 EUR"));
        Assert.Equal("BLACKLIST", KioskStateNormalizer.NormalizeKioskState("DENY", "participant type not allowed"));
        // A message that maps to nothing known leaves the unknown state as it is, not DENIED.
        Assert.Equal("SOME STATE", KioskStateNormalizer.NormalizeKioskState("some state", "whatever"));
    }

    [Fact]
    public void EmptyStateMeansWaiting()
    {
        Assert.Equal("WAITING", KioskStateNormalizer.NormalizeKioskState(""));
        // null! slips null past nullable checks to show that a null state is handled like an empty
        // one.
        Assert.Equal("WAITING", KioskStateNormalizer.NormalizeKioskState(null!));
        // The lower-level NormalizeState turns "--" into an empty string rather than WAITING.
        Assert.Equal("", KioskStateNormalizer.NormalizeState("--"));
    }

    [Fact]
    public void ErrorMessagesMapInOrder()
    {
        // Duplicate is checked before payment, payment before blacklist; the rest is DENIED.
        Assert.Equal("DOUBLEBADGE", KioskStateNormalizer.MapErrorToKioskState("duplicate: not paid"));
        // "Unpaid, blacklist" matches both payment and blacklist, and the earlier payment check
        // wins.
        Assert.Equal("REQUIRESFULLPAYMENT", KioskStateNormalizer.MapErrorToKioskState("Unpaid, blacklist"));
        Assert.Equal("BLACKLIST", KioskStateNormalizer.MapErrorToKioskState("Teilnehmerart ist hier nicht erlaubt"));
        Assert.Equal("DOUBLEBADGE", KioskStateNormalizer.MapErrorToKioskState(ErrorMapper.MapErrorToUserMessage("BADGE_EXISTS")));
        Assert.Equal("DENIED", KioskStateNormalizer.MapErrorToKioskState(ErrorMapper.MapErrorToUserMessage("NETWORK_ERROR")));
    }
}
