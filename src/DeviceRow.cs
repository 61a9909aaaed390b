/*
 * One device's id, alias, detail, state and state color, as an immutable record.
 */
namespace DraneRa;

public record DeviceRow(string Id, string Alias, string Detail, string State, string StateColor);
