/*
 * Holds one device's identity and network endpoint, plus its HTTP base address.
 */
namespace DraneRa;

public record Device(string DeviceId, string Alias, string Model, string Address, int Port)
{
    public Uri BaseUri => new($"http://{Address}:{Port}");

    public override string ToString() => $"{Alias}\n{Model} · {Address}";
}
