namespace DraneRa;

/// Reminder bookkeeping for update notices.
internal sealed class UpdatePolicy
{
    public long LastAttempt { get; set; }
    public long RemindedAt { get; set; }

    /// A reminder is allowed for a different version, when none was given yet,
    /// when the clock went backwards, or once 24 hours have passed.
    public bool MayRemind(long now, string version) =>
        version != RemindedVersion || RemindedAt <= 0 || now < RemindedAt || now - RemindedAt >= 86_400_000L;

    public string RemindedVersion { get; set; } = "";
}
