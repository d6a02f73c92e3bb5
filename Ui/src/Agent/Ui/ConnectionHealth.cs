internal static class ConnectionHealth
{
    public static bool IsRecent(DateTimeOffset now, DateTimeOffset synchronizedAt)
    {
        var age = now - synchronizedAt;
        // At most 180 s old, or 5 s ahead to allow for clock drift.
        return age.TotalSeconds is >= -5 and <= 180;
    }
}
