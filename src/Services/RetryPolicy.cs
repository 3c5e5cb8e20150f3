/*
 * Runs an async operation and retries it after a fixed delay when it throws HttpRequestException
 * or TaskCanceledException; any other exception passes straight through. With the defaults that
 * means three attempts, two seconds apart, and the third failure is rethrown.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;

namespace ReactFast.Services;

public class RetryPolicy
{
    public static async Task<T> ExecuteAsync<T>(Func<Task<T>> action, int maxRetries = 3, int delayMilliseconds = 2000)
    {
        int attempt = 0;
        while (attempt < maxRetries)
        {
            try
            {
                return await action();
            }
            catch (HttpRequestException) when (attempt < maxRetries)
            {
                attempt++;
                if (attempt == maxRetries)
                    throw;

                await Task.Delay(delayMilliseconds);
            }
            catch (TaskCanceledException) when (attempt < maxRetries)
            {
                attempt++;
                if (attempt == maxRetries)
                    throw;

                await Task.Delay(delayMilliseconds);
            }
        }

        // Reached only when maxRetries is not positive
        throw new Exception("Maximum retry attempts exceeded.");
    }
}
