/*
 * With no arguments the program opens the WinForms window. With arguments it runs a console
 * session: it parses options, takes a single-session lock, starts the pipe publisher, then runs
 * either the simulated feed or the IBKR gateway until cancelled. Cancellation comes from Ctrl+C
 * or, when BRASAZO_GUI_CHILD is 1, from a STOP line or the end of standard input. Exit codes are 2
 * for bad arguments, 3 when the lock is held, and -1 for an unhandled error.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace BrasaZo;

internal static class Program
{
    /// <summary>
    /// WinForms requires the UI thread to be a single-threaded apartment.
    /// </summary>
    [STAThread]
    private static int Main(string[] args)
    {
        if (args is null || args.Length == 0)
        {
            ApplicationConfiguration.Initialize();
            Application.Run(new BridgeMainForm());
            return 0;
        }

        // A console is attached or allocated only when neither BRASAZO_GUI_CHILD nor
        // BRASAZO_HEADLESS is 1; otherwise the process keeps the standard streams it was given.
        if (!string.Equals(Environment.GetEnvironmentVariable("BRASAZO_GUI_CHILD"), "1", StringComparison.Ordinal) &&
            !string.Equals(Environment.GetEnvironmentVariable("BRASAZO_HEADLESS"), "1", StringComparison.Ordinal))
        {
            EnsureCommandLineConsole();
        }

        try
        {
            Console.Title = "BrasaZo IBKR Bridge";
        }
        catch
        {
        }

        // Starts nonzero so that a throw out of Run still counts as a failure for the pause check
        // in the finally block.
        var exitCode = 1;
        try
        {
            exitCode = Run(args);
            return exitCode;
        }
        catch (Exception ex)
        {
            var root = ReflectionUtil.RootException(ex) ?? ex;
            Console.Error.WriteLine("Fatal startup error: " + root.Message);
            Console.Error.WriteLine(root.ToString());
            return -1;
        }
        finally
        {
            PauseForVisualStudio(exitCode, args);
        }
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool AttachConsole(uint processId);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool AllocConsole();

    private const uint AttachParentConsole = 0xFFFFFFFF;

    /// <summary>
    /// Reuses the launching process's console when there is one, otherwise opens a new one. The
    /// standard streams are then reopened as UTF-8 with AutoFlush, so output appears on that
    /// console at once. Each rebind fails quietly on its own.
    /// </summary>
    private static void EnsureCommandLineConsole()
    {
        if (!AttachConsole(AttachParentConsole))
            AllocConsole();

        try
        {
            Console.SetOut(new StreamWriter(Console.OpenStandardOutput(), System.Text.Encoding.UTF8)
            {
                AutoFlush = true
            });
        }
        catch
        {
        }

        try
        {
            Console.SetError(new StreamWriter(Console.OpenStandardError(), System.Text.Encoding.UTF8)
            {
                AutoFlush = true
            });
        }
        catch
        {
        }

        try
        {
            Console.SetIn(new StreamReader(Console.OpenStandardInput(), System.Text.Encoding.UTF8));
        }
        catch
        {
        }
    }

    private static int Run(string[] args)
    {
        if (!IbkrBridgeOptions.TryParse(args, out var options, out var errorMessage))
        {
            Console.Error.WriteLine(errorMessage);
            Console.WriteLine(IbkrBridgeOptions.Usage());
            return 2;
        }

        if (options.Help)
        {
            Console.WriteLine(IbkrBridgeOptions.Usage());
            return 0;
        }

        // The lock is held for the whole session and released by the using declaration when Run
        // returns.
        using var sessionLock = new BridgeSessionLock();
        if (!sessionLock.TryAcquire())
        {
            Console.Error.WriteLine("An IBKR bridge session is already running. Stop it before starting another.");
            return 3;
        }

        return RunSession(options);
    }

    private static int RunSession(IbkrBridgeOptions options)
    {
        try
        {
            using var publisher = new BrasaZoPipePublisher();
            var ticks = new PriceTickConverter(options.TickSize, options.PriceMultiplier);
            publisher.Start();

            using var cts = new CancellationTokenSource();
            // Setting Cancel keeps the process alive, so the token ends the feed loop and the
            // using declarations dispose the gateway and publisher.
            Console.CancelKeyPress += (_, e) =>
            {
                e.Cancel = true;
                cts.Cancel();
            };
            if (string.Equals(Environment.GetEnvironmentVariable("BRASAZO_GUI_CHILD"), "1", StringComparison.Ordinal))
                WatchGuiStopCommand(cts);

            if (options.Simulate)
            {
                Console.WriteLine("Starting simulated BrasaZo feed. Press Ctrl+C to stop.");
                return new SimulatedFeed(options, publisher, ticks).Run(cts.Token);
            }

            using var gateway = new IbkrReflectionGateway(options, publisher, ticks);
            Console.WriteLine("Starting IBKR bridge. Press Ctrl+C to stop.");
            return gateway.Run(cts.Token);
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("Bridge startup/runtime error: " + ReflectionUtil.RootMessage(ex));
            return -1;
        }
    }

    /// <summary>
    /// Reads standard input on a thread pool task. A trimmed, case-insensitive STOP line cancels
    /// the session, and so do end of input and read errors, through the finally block.
    /// ObjectDisposedException is swallowed because the session may already have disposed the token
    /// source.
    /// </summary>
    private static void WatchGuiStopCommand(CancellationTokenSource cancellation)
    {
        Task.Run(() =>
        {
            try
            {
                string line;
                while (!cancellation.IsCancellationRequested && (line = Console.ReadLine()) is not null)
                {
                    if (string.Equals(line.Trim(), "STOP", StringComparison.OrdinalIgnoreCase))
                    {
                        cancellation.Cancel();
                        return;
                    }
                }
            }
            catch
            {
            }
            finally
            {
                try
                {
                    cancellation.Cancel();
                }
                catch (ObjectDisposedException)
                {
                }
            }
        });
    }

    /// <summary>
    /// Skipped when BRASAZO_WAIT_ON_EXIT is 0 or input is redirected. Otherwise the process waits
    /// for Enter after a nonzero exit, or after any exit when the variable is 1 or true.
    /// </summary>
    private static void PauseForVisualStudio(int exitCode, string[] args)
    {
        var environmentPause = Environment.GetEnvironmentVariable("BRASAZO_WAIT_ON_EXIT");
        var pauseRequested = string.Equals(environmentPause, "1", StringComparison.Ordinal) ||
                             string.Equals(environmentPause, "true", StringComparison.OrdinalIgnoreCase);
        if (string.Equals(environmentPause, "0", StringComparison.Ordinal) ||
            Console.IsInputRedirected)
        {
            return;
        }

        if (!pauseRequested && exitCode == 0)
            return;

        Console.WriteLine();
        Console.WriteLine("BrasaZo.IbkrBridge exited with code " + exitCode + ".");
        Console.WriteLine("Press Enter to close this window.");
        try
        {
            Console.ReadLine();
        }
        catch
        {
        }
    }
}
