namespace DraneRa.Tests;

public class UpdateTests
{
    [Fact]
    public void UpdateSmokePassesOnTheSignedManifest() =>
        Assert.Equal(0, UpdateSmoke.Run(Path.Combine(AppContext.BaseDirectory, "data", "update-manifest.json")));
}
