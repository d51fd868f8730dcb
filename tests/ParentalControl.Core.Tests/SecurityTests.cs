/*
 * Tests the code-hashing, code-format and lockout rules. Hashing is checked three ways: the right
 * code verifies, each call gets a new salt, and any altered field is refused. The format test pins
 * the accepted lengths and characters, and the message Hash throws on a bad code. The lockout test
 * drives one limiter and one state object through rounds of failures on a clock that only moves
 * when the test moves it.
 */
using ParentalControl.Core.Security;

namespace ParentalControl.Core.Tests;

public sealed class SecurityTests
{
    [Fact]
    public void HashedCodeVerifiesOnlyTheRightCode()
    {
        var hash = PinHasher.Hash("123456", iterations: 1000);

        Assert.True(PinHasher.Verify("123456", hash));
        Assert.False(PinHasher.Verify("654321", hash));
        Assert.Equal((PinHasher.AlgorithmName, 1000), (hash.Algorithm, hash.Iterations));
        // Hashing the same code twice must give different salts, so equal codes never produce
        // equal stored values.
        Assert.NotEqual(hash.Salt, PinHasher.Hash("123456", iterations: 1000).Salt);
    }

    [Fact]
    public void TamperedOrMalformedHashIsRefused()
    {
        // Each call builds a fresh valid hash and changes one field, so each assertion below tests
        // one kind of damage: wrong digest, salt that is not base64, unknown algorithm, zero
        // iterations. Verify must return false for each rather than throw.
        PinHash Tampered(Action<PinHash> change)
        {
            var hash = PinHasher.Hash("123456", iterations: 1000);
            change(hash);
            return hash;
        }

        Assert.False(PinHasher.Verify("123456", Tampered(h => h.Hash = Convert.ToBase64String(new byte[32]))));
        Assert.False(PinHasher.Verify("123456", Tampered(h => h.Salt = "pas du base64 !")));
        Assert.False(PinHasher.Verify("123456", Tampered(h => h.Algorithm = "MD5")));
        Assert.False(PinHasher.Verify("123456", Tampered(h => h.Iterations = 0)));
    }

    [Fact]
    public void CodeFormatIsSixToTwelveDigits()
    {
        Assert.True(PinFormat.IsValid("123456"));
        Assert.True(PinFormat.IsValid("123456789012"));
        // The refused inputs are five digits, thirteen digits, a trailing letter, full-width
        // digits (Unicode digits that are not ASCII) and null.
        Assert.All(new[] { "12345", "1234567890123", "12345a", "１２３４５６", null }, pin => Assert.False(PinFormat.IsValid(pin)));
        // Hash throws ArgumentException for the pin parameter, with the format description as its
        // message.
        Assert.Equal(PinFormat.Description + " (Parameter 'pin')", Assert.Throws<ArgumentException>(() => PinHasher.Hash("1234")).Message);
    }

    [Fact]
    public void LockoutStartsAfterTheAllowedFailuresGrowsIsCappedAndClearsOnSuccess()
    {
        var limiter = new PinAttemptLimiter(new PinLockoutPolicy { MaxAttempts = 3, BaseLockout = TimeSpan.FromMinutes(1), MaxLockout = TimeSpan.FromMinutes(3) });
        var state = new PinLockoutState();
        var now = new DateTimeOffset(2026, 12, 7, 12, 0, 0, TimeSpan.Zero);
        var lockouts = new List<TimeSpan>();

        // Each round makes three failures at the same instant, and none may lock before the third.
        // The clock then jumps by exactly the remaining lock, so the next round starts unlocked.
        // The expected lockouts are 1, 2 and 3 minutes, then 3 again because of the cap.
        for (var round = 0; round < 4; round++)
        {
            for (var attempt = 0; attempt < 3; attempt++)
            {
                Assert.False(limiter.IsLocked(state, now, out _));
                limiter.RegisterFailure(state, now);
            }
            Assert.True(limiter.IsLocked(state, now, out var remaining));
            lockouts.Add(remaining);
            now += remaining;
        }

        Assert.Equal([TimeSpan.FromMinutes(1), TimeSpan.FromMinutes(2), TimeSpan.FromMinutes(3), TimeSpan.FromMinutes(3)], lockouts);
        // One success clears the failure count, the lockout count and the lock end.
        limiter.RegisterSuccess(state);
        Assert.Equal((0, 0, null), (state.FailedAttempts, state.LockoutCount, state.LockedUntilUtc));
    }
}
