namespace ReactFast;

public static class Constants
{
    /// <summary>
    /// Wait before the next register after a SESSION_ALREADY_ACTIVE refusal: 5 s, doubled per
    /// attempt (1 → 5 s, 2 → 10 s, 3 → 20 s, 4 → 40 s).
    /// </summary>
    public static int GetWsSessionConflictBackoffSeconds(int attempt)
    {
        return 5 << (attempt - 1);
    }
}
