/*
 * Tests the bridge as a program. RunBridge starts the built executable as a child process for the
 * help and command-line cases. One test runs SimulatedFeed into a pipe publisher and reads the
 * frames a client gets. One calls the private Program.Run while another thread holds the session
 * lock, and one drives BridgeMainForm through starting and stopping its child bridge, pumping its
 * messages with PumpUntil.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using BrasaZo;
using Xunit;

// The window test's child and the session-lock test both take the one bridge session.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BrasaZo.IbkrBridge.Tests;

public sealed class BridgeProgramTests
{
    /// <summary>
    /// The child runs the assembly that holds BridgeMainForm, so these tests start the same build
    /// they reference.
    /// </summary>
    private static readonly string BridgeExe = typeof(BridgeMainForm).Assembly.Location;

    internal static (int ExitCode, string Output, string Error) RunBridge(string arguments)
    {
        var info = new ProcessStartInfo(BridgeExe, arguments)
        {
            UseShellExecute = false,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        // A variable set in ProcessStartInfo reaches only the child, not the test process's own
        // environment.
        info.EnvironmentVariables["BRASAZO_HEADLESS"] = "1";
        using var process = Process.Start(info)!;
        // Both streams are drained asynchronously before waiting, so a child that fills a pipe
        // buffer is not left blocked and can still exit.
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEndAsync();
        Assert.True(process.WaitForExit(60000));
        return (process.ExitCode, output.Result, error.Result);
    }

    [Fact]
    public void HelpPrintsUsageAndExitsZero()
    {
        var run = RunBridge("-h");

        Assert.Equal(0, run.ExitCode);
        Assert.Contains("BrasaZo.IbkrBridge.exe --simulate --symbol SIM --tick-size 0.25", run.Output);
    }

    [Fact]
    public void BadCommandLinePrintsErrorAndUsageAndExitsTwo()
    {
        // Without --tick-size, --simulate is an error: exit code 2, the reason on standard error
        // and the usage on standard output.
        var run = RunBridge("--simulate");

        Assert.Equal(2, run.ExitCode);
        Assert.Contains("--tick-size is required for simulated data.", run.Error);
        Assert.Contains("Common options:", run.Output);
    }

    [Fact]
    public void SimulatedFeedReachesPipeClientInstrumentFirst()
    {
        var pipeName = "BrasaZo.Tests." + Guid.NewGuid().ToString("N");
        Assert.True(IbkrBridgeOptions.TryParse(new[] { "--simulate", "--tick-size", "0.25", "--depth-rows", "2" }, out var options, out _));
        using var publisher = new BrasaZoPipePublisher(pipeName);
        publisher.Start();
        using var cts = new CancellationTokenSource();
        // Run keeps feeding until the token is cancelled, then returns the exit code checked below
        // as 0.
        var feed = Task.Run(() => new SimulatedFeed(options, publisher, new PriceTickConverter(options.TickSize)).Run(cts.Token));
        // The client connects to a feed already under way, as a viewer does.
        Thread.Sleep(300);

        using (var reader = PipeFrames.Connect(pipeName))
        {
            var instrument = PipeFrames.Read(reader);
            Assert.Equal(BrasaZoBridgeProtocol.MessageInstrument, instrument.Type);
            Assert.Equal("SIM", instrument.Instrument);
            Assert.Equal(0.25, instrument.TickSize);

            // The rest of a step under way when the client connected may come before the reset.
            var bidReset = PipeFrames.Read(reader).Record;
            // With two depth rows a step is one BBO, two rows per side and at most one trade, so
            // at most six records can come before the bid reset.
            for (var i = 0; i < 6 && bidReset.Operation != (byte)DepthOperation.Reset; i++)
                bidReset = PipeFrames.Read(reader).Record;
            var askReset = PipeFrames.Read(reader).Record;
            Assert.Equal((byte)DepthOperation.Reset, bidReset.Operation);
            Assert.Equal((byte)DepthOperation.Reset, askReset.Operation);
            Assert.Equal((byte)DepthSide.Bid, bidReset.Side);
            Assert.Equal((byte)DepthSide.Ask, askReset.Side);

            // Each step is one BBO, two depth rows per side, and a trade on every fourth step.
            int bbo = 0, depth = 0, trades = 0;
            long sequence = askReset.Sequence;
            while (trades < 2)
            {
                var r = PipeFrames.Read(reader).Record;
                Assert.True(r.Sequence > sequence);
                sequence = r.Sequence;
                // The ask is two ticks above the bid, 0.5 at tick 0.25, and depth prices stay
                // above 390 ticks, that is 97.5.
                if (r.Kind == RawEventKind.Bbo) { bbo++; Assert.Equal(r.BidTicks + 2, r.AskTicks); }
                else if (r.Kind == RawEventKind.Depth) { depth++; Assert.True(r.PriceTicks > 390 && r.Size > 0); }
                else { trades++; Assert.Equal(RawEventKind.Trade, r.Kind); }
            }
            // Depth rows come four per BBO, two per side, and two trades four steps apart mean at
            // least four BBOs were read.
            Assert.True(bbo >= 4 && depth == 4 * bbo);
        }

        cts.Cancel();
        Assert.True(feed.Wait(10000));
        Assert.Equal(0, feed.Result);
    }

    [Fact]
    public void SecondSessionIsRefusedWithExitThree()
    {
        // Run is private and static, so it is called by reflection inside this process, where
        // another thread can hold the lock.
        var run = typeof(BridgeMainForm).Assembly.GetType("BrasaZo.Program")!.GetMethod("Run", BindingFlags.NonPublic | BindingFlags.Static)!;
        using var held = new ManualResetEventSlim();
        using var release = new ManualResetEventSlim();
        // The first session's lock is owned by another thread, as another process would own it.
        var owner = new Thread(() =>
        {
            using var sessionLock = new BridgeSessionLock();
            Assert.True(sessionLock.TryAcquire());
            held.Set();
            release.Wait();
        });
        owner.Start();
        Assert.True(held.Wait(10000));
        try
        {
            Assert.Equal(3, run.Invoke(null, new object[] { new[] { "--simulate", "--tick-size", "0.25" } }));
        }
        finally
        {
            // Releasing in finally lets the owner dispose its lock and end even if the assertion
            // fails, so Join cannot hang.
            release.Set();
            owner.Join();
        }
    }

    [Fact]
    public void WindowStartsAndStopsItsChildBridge()
    {
        using var form = new BridgeMainForm();
        form.SymbolBox.Text = "SIM";
        form.TickSizeBox.Text = "0.25";
        form.SimulateBox.Checked = true;
        form.Show();

        // Readiness is read from LogBox, and the pipe read below runs on a pool thread so this
        // thread can keep pumping the window.
        form.StartBridge();
        PumpUntil(() => form.LogBox.Text.Contains("Simulated BrasaZo feed is running for SIM."));
        var reader = Task.Run(() =>
        {
            using var client = PipeFrames.Connect(BrasaZoBridgeProtocol.PipeName);
            return PipeFrames.Read(client).Instrument;
        });
        PumpUntil(() => reader.IsCompleted);
        Assert.Equal("SIM", reader.Result);

        form.StopBridge();
        PumpUntil(() => form.LogBox.Text.Contains("Bridge exited with code 0."));
        Assert.Null(form.ChildProcess);

        // The first run's lines are cleared so the wait below sees the second child running.
        form.LogBox.Clear();
        form.StartBridge();
        // The second child's id is kept so the process list can show that Close ended it.
        var childId = form.ChildProcess!.Id;
        PumpUntil(() => form.LogBox.Text.Contains("Simulated BrasaZo feed is running for SIM."));
        form.Close();
        // The process list is read from the system, which drops the child once Mono has reaped it.
        PumpUntil(() => Process.GetProcesses().All(p => p.Id != childId));
    }

    /// <summary>
    /// Checks every 20 ms for up to 30 seconds, calling Application.DoEvents between checks so the
    /// window on this thread keeps handling its messages.
    /// </summary>
    private static void PumpUntil(Func<bool> condition)
    {
        var deadline = DateTime.UtcNow.AddSeconds(30);
        while (!condition())
        {
            Assert.True(DateTime.UtcNow < deadline, "Timed out waiting for the window.");
            Application.DoEvents();
            Thread.Sleep(20);
        }
    }
}
