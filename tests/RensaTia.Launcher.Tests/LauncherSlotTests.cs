/*
 * Checks that LauncherSlot.Acquire hands out slots numbered 1 to Max, returns null once all are
 * held, and gives a freed number to the next caller. Each Holder keeps its slot on a thread of its
 * own until it is disposed. Paths.WebViewDataDir gives slot 1 the plain WebView2 folder and other
 * slots a subfolder.
 */
using RensaTia.Launcher;

namespace RensaTia.Launcher.Tests;

public sealed class LauncherSlotTests
{
    /// <summary>
    /// Holds a slot on its own thread, as a separate launcher would, until released.
    /// </summary>
    sealed class Holder : IDisposable
    {
        readonly ManualResetEventSlim _acquired = new(), _release = new();
        readonly Thread _thread;
        public LauncherSlot? Slot;

        public Holder()
        {
            _thread = new Thread(() =>
            {
                using (Slot = LauncherSlot.Acquire())
                {
                    _acquired.Set();
                    _release.Wait();
                }
            });
            _thread.Start();
            // Waits until Acquire has returned. A null slot still sets the signal, because using
            // accepts null.
            _acquired.Wait();
        }

        public void Dispose()
        {
            _release.Set();
            _thread.Join();
        }
    }

    [Fact]
    public void FiveSlotsAreGivenThenNullAndAFreedSlotIsReused()
    {
        var holders = new List<Holder>();
        try
        {
            for (int i = 0; i < LauncherSlot.Max; i++) holders.Add(new Holder());
            Assert.Equal(new[] { 1, 2, 3, 4, 5 }, holders.Select(h => h.Slot!.Index));
            using (var sixth = new Holder()) Assert.Null(sixth.Slot);

            // holders[2] holds index 3, so the next Acquire, with 1, 2, 4 and 5 still held, gets
            // 3.
            holders[2].Dispose();
            holders.RemoveAt(2);
            holders.Add(new Holder());
            Assert.Equal(3, holders.Last().Slot!.Index);
        }
        finally
        {
            holders.ForEach(h => h.Dispose());
        }
    }

    [Fact]
    public void EachSlotHasItsOwnBrowserProfile()
    {
        string root = Path.Combine(Paths.UserDir, "WebView2");
        Assert.Equal(root, Paths.WebViewDataDir(1));
        Assert.Equal(Path.Combine(root, "session3"), Paths.WebViewDataDir(3));
    }
}
