/*
 * One test drives start, query and stop through a single link and checks the fixture's counters.
 * The other sets the fixture's Error and checks the exception kinds: 401 gives
 * UnauthorizedAccessException, 503 gives NotSupportedException, and a disposed link gives
 * InvalidOperationException.
 */
namespace DraneRa.Tests;

/// Find-my-phone through FinderFixture and RelayConnection, joined as FinderSmoke joins them.
public class FinderTests
{
    /// <summary>
    /// The link is returned already connected, and the caller must dispose it.
    /// </summary>
    private static async Task<RelayConnection> LinkAsync(FinderFixture phone)
    {
        var link = new RelayConnection(phone.Device, phone.Token);
        await link.ConnectAsync(CancellationToken.None);
        return link;
    }

    [Fact]
    public async Task StartRingsQueryReportsStopEnds()
    {
        using var phone = new FinderFixture("finder-a", "工作手机");
        using var link = await LinkAsync(phone);
        Assert.True((await link.FindPhoneAsync("start", CancellationToken.None)).Ringing);
        Assert.Equal(1, phone.Starts);
        // A null action only queries the state and does not change whether the phone rings.
        FinderState state = await link.FindPhoneAsync(null, CancellationToken.None);
        // ExpiresAt is in Unix milliseconds, so an active ring must expire after the current time.
        Assert.True(state.Ringing && state.Sound && state.ExpiresAt > DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        Assert.False((await link.FindPhoneAsync("stop", CancellationToken.None)).Ringing);
        Assert.Equal(1, phone.Stops);
    }

    [Fact]
    public async Task RefusalsUnsupportedRelaysAndClosedLinksKeepTheirKinds()
    {
        using var phone = new FinderFixture("finder-b", "个人手机");
        // There is no using here because the link is disposed by hand before the last call.
        var link = await LinkAsync(phone);
        phone.Error = 401;
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => link.FindPhoneAsync("start", CancellationToken.None));
        phone.Error = 503;
        await Assert.ThrowsAsync<NotSupportedException>(() => link.FindPhoneAsync(null, CancellationToken.None));
        link.Dispose();
        await Assert.ThrowsAsync<InvalidOperationException>(() => link.FindPhoneAsync("stop", CancellationToken.None));
        // None of the refused calls reached the phone's ringer.
        Assert.Equal(0, phone.Starts + phone.Stops);
    }
}
