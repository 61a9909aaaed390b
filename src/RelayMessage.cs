/*
 * Data records for relay messages and finder ringing state.
 */
namespace DraneRa;

public record RelayMessage(string Id, string Kind, string Text, string Source, long CreatedAt);
public record FinderState(bool Ringing, bool Sound, bool Vibrating, long ExpiresAt);
