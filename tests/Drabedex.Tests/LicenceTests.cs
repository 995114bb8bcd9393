/*
 * Walks the licence through its states against the clock: a new install is in trial with full use,
 * and a refused activation leaves it there. Once the trial days pass it turns read-only, and
 * moving the clock back does not lift that. While read-only, finalising throws and recurring
 * preparation makes nothing, but listing documents still works.
 */
using Drabedex.Core;
using Mint.Client;

namespace Drabedex.Tests;

public sealed class LicenceTests : Book
{
    [Fact]
    public async Task TrialThenReadOnlyAndActivationIsRefused()
    {
        Assert.Equal(LicenceState.Trial, Licensing.Status.State);
        Assert.True(Licensing.Full && !Licensing.ReadOnly);

        var tried = await Licensing.Client.ActivateAsync("ABCD-EFGH-IJKL");
        Assert.False(tried.Success);
        Assert.Equal(LicenceState.Trial, Licensing.Status.State);

        var inv = Draft(Buyer());
        Now = Now.AddDays(Licensing.TrialDays);
        Licensing.Reload();
        Assert.Equal(LicenceState.ReadOnly, Licensing.Status.State);
        Assert.True(Licensing.ReadOnly && !Licensing.Full);
        Now = Now.AddDays(-Licensing.TrialDays);
        Licensing.Reload();
        Assert.True(Licensing.ReadOnly);
        Assert.Throws<ReadOnlyException>(() => Data.Finalise(inv.Id));
        Assert.Equal(0, Data.PrepareRecurring(B.Id));
        Assert.Equal(inv.Id, Data.ListDocs(B.Id, new DocFilter()).Single().Id);
    }
}
