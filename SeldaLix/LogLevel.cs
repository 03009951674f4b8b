namespace SeldaLix
{
    /// <summary>
    /// How important a log entry is, from the least to the most.
    /// A Log skips entries below the level it was made with.
    /// </summary>
    public enum LogLevel
    {
        Utility, Warning, Error, Exception
    }
}
