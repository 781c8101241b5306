/*
 * BeginInvoke runs the Func<bool>, and EndInvoke is expected to return its result, with the
 * IAsyncResult completed by then.
 */
using TwinCAT.Core;
using Xunit;

namespace TF3520.Tests.Core;

public class AsynchronizerTests
{
    [Fact]
    public void EndInvokeReturnsTheValueOfTheDelegateRunOnThePool()
    {
        var asynchronizer = new Asynchronizer(null, null, null);
        IAsyncResult pending = asynchronizer.BeginInvoke(new Func<bool>(() => true), null);

        Assert.Equal(true, asynchronizer.EndInvoke(pending));
        Assert.True(pending.IsCompleted);
    }
}
