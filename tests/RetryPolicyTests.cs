/*
 * Pins down RetryPolicy.ExecuteAsync: maxRetries counts all attempts, not extra ones, and only
 * HttpRequestException leads to another attempt.
 */
using ReactFast.Services;
using Xunit;

namespace ReactFast.Tests;

public class RetryPolicyTests
{
    [Fact]
    public async Task HttpRequestExceptionIsRetriedUpToMaxAttemptsInAll()
    {
        var calls = 0;
        await Assert.ThrowsAsync<HttpRequestException>(() =>
            RetryPolicy.ExecuteAsync<int>(() => { calls++; throw new HttpRequestException("down"); }, maxRetries: 3, delayMilliseconds: 1));
        // With maxRetries 3 the action runs three times in total before the exception escapes.
        Assert.Equal(3, calls);

        calls = 0;
        // The first call sets calls to 1 and throws, and the second sets it to 2 and returns 42,
        // so one retry is enough.
        var result = await RetryPolicy.ExecuteAsync(() => ++calls < 2 ? throw new HttpRequestException("once") : Task.FromResult(42), 3, 1);
        Assert.Equal(42, result);
        Assert.Equal(2, calls);
    }

    [Fact]
    public async Task OtherExceptionsAreNotRetried()
    {
        var calls = 0;
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            RetryPolicy.ExecuteAsync<int>(() => { calls++; throw new InvalidOperationException("bad answer"); }, 3, 1));
        Assert.Equal(1, calls);
    }
}
