/*
 * Streams market data to a single display client over a named pipe from a dedicated background
 * thread. Producers call PublishInstrument and PublishRaw from any thread. Both lock on sync and
 * append to a bounded queue, which the worker drains in batches through a buffered binary writer,
 * flushing once per batch. Each new client first gets the latest instrument and tick size, then
 * ClientConnected is raised. Raw events published while no client is connected are dropped, and a
 * queue overflow forces the client off so it reconnects to a fresh snapshot. Start must run before
 * anything is delivered, and Dispose stops the worker.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;

namespace BrasaZo;

internal sealed class BrasaZoPipePublisher : IDisposable
{
    /// <summary>
    /// Once the queue reaches this size, resyncRequired is set instead of the queue growing, so
    /// memory stays bounded while a client reads slowly.
    /// </summary>
    private const int MaxQueuedMessages = 262_144;
    private const int MaxBatchMessages = 1024;
    private const int PipeBufferBytes = 65_536;
    private const ushort InstrumentMessage = 1;
    private const ushort RawEventMessage = 2;
    private readonly string pipeName;

    private readonly object sync = new();
    private readonly AutoResetEvent queued = new(false);
    private readonly Queue<OutboundMessage> messages = new(MaxBatchMessages);
    /// <summary>
    /// While set, every enqueue is ignored and the next DequeueBatch throws, which ends the current
    /// connection; it is cleared only when a new client connects.
    /// </summary>
    private bool resyncRequired;
    private Thread? worker;
    private NamedPipeServerStream? activePipe;
    private string instrument = "IBKR";
    private volatile bool running;
    private bool connected;
    private double tickSize;
    /// <summary>
    /// Becomes true after the first positive tick size, and raw events are dropped until then, so a
    /// client never sees events before an instrument.
    /// </summary>
    private bool instrumentReady;

    internal BrasaZoPipePublisher(string pipeName = BrasaZoBridgeProtocol.PipeName)
    {
        this.pipeName = pipeName;
    }

    internal event Action? ClientConnected;

    internal bool IsConnected
    {
        get
        {
            lock (sync)
                return connected;
        }
    }

    private int QueueDepth
    {
        get
        {
            lock (sync)
                return messages.Count;
        }
    }

    internal void Start()
    {
        if (running)
            return;

        running = true;
        worker = new Thread(WorkerLoop)
        {
            IsBackground = true,
            Name = "BrasaZo IBKR Pipe Publisher",
        };
        worker.Start();
    }

    /// <summary>
    /// Non-positive tick sizes are ignored and the last good one is kept. The values are always
    /// stored for the next client, but a message is queued only if a client is connected now,
    /// because a new client gets the stored values straight from the worker.
    /// </summary>
    internal void PublishInstrument(string nextInstrument, double nextTickSize)
    {
        if (nextTickSize <= 0d)
            return;

        lock (sync)
        {
            instrument = string.IsNullOrWhiteSpace(nextInstrument)
                ? "IBKR"
                : nextInstrument;
            tickSize = nextTickSize;
            instrumentReady = true;
            if (connected)
                EnqueueLocked(new OutboundMessage
                {
                    Type = InstrumentMessage,
                    Instrument = instrument,
                    TickSize = tickSize,
                });
        }
    }

    /// <summary>
    /// A record with zero or negative UnixMs is dropped, and so is every record while no client is
    /// connected or no instrument is known; nothing is buffered for a later client.
    /// </summary>
    internal void PublishRaw(RawEventRecord record)
    {
        if (record.UnixMs <= 0L)
            return;

        lock (sync)
        {
            if (!connected || !instrumentReady)
                return;
            EnqueueLocked(new OutboundMessage
            {
                Type = RawEventMessage,
                Record = record,
            });
        }
    }

    /// <summary>
    /// Caller must hold sync; the signal wakes the worker from its 50 ms wait early.
    /// </summary>
    private void EnqueueLocked(OutboundMessage message)
    {
        if (resyncRequired)
            return;

        if (messages.Count >= MaxQueuedMessages)
        {
            // Historical depth is cumulative. Never drop individual depth
            // updates and continue; that would leave the ladder silently
            // incomplete. Force a fresh, complete snapshot instead.
            resyncRequired = true;
            Console.Error.WriteLine("BrasaZo pipe queue overflow. Reconnecting to send a fresh depth snapshot; trades during the gap cannot be recovered.");
            queued.Set();
            return;
        }

        messages.Enqueue(message);
        queued.Set();
    }

    private void WorkerLoop()
    {
        var batch = new OutboundMessage[MaxBatchMessages];
        string? lastError = null;
        while (running)
        {
            var reportDisconnect = false;
            NamedPipeServerStream? pipe = null;
            BinaryWriter? writer = null;
            try
            {
                // Allows only one server instance, so creating a second one under the same name
                // fails; that exception lands in the catch blocks below, and the loop retries
                // after the pause.
                pipe = new NamedPipeServerStream(
                    pipeName,
                    PipeDirection.Out,
                    1,
                    PipeTransmissionMode.Byte,
                    PipeOptions.None);
                lock (sync)
                    activePipe = pipe;
                // Blocks until a client connects or Dispose closes the pipe; the close surfaces as
                // ObjectDisposedException below.
                pipe.WaitForConnection();
                writer = new BinaryWriter(new BufferedStream(pipe, PipeBufferBytes), Encoding.UTF8, leaveOpen: true);
                bool ready;
                string readyInstrument;
                double readyTickSize;
                lock (sync)
                {
                    connected = true;
                    // Anything queued for an earlier client is discarded, and the new one starts
                    // from the instrument message plus fresh events. The instrument and its tick
                    // size are read together, so the first message never mixes two instruments.
                    messages.Clear();
                    ready = instrumentReady;
                    readyInstrument = instrument;
                    readyTickSize = tickSize;
                    resyncRequired = false;
                }
                lastError = null;
                Console.WriteLine("BrasaZo pipe connected.");

                // With no instrument known yet, nothing is written and ClientConnected is not
                // raised for this client; raw events stay blocked until PublishInstrument supplies
                // a tick size.
                if (ready)
                {
                    BrasaZoBridgeProtocol.WriteInstrument(writer, readyInstrument, readyTickSize);
                    writer.Flush();
                    ClientConnected?.Invoke();
                }
                while (running && pipe.IsConnected)
                {
                    var count = DequeueBatch(batch, MaxBatchMessages);
                    if (count > 0)
                    {
                        for (var i = 0; i < count; i++)
                            WriteMessage(writer, batch[i]);
                        writer.Flush();
                    }
                    else if (QueueDepth <= 0)
                    {
                        // Reached only when the lock-guarded recheck still finds the queue empty,
                        // so a message that arrived after DequeueBatch is not held back; the 50 ms
                        // bound lets running and IsConnected be rechecked even without a signal.
                        queued.WaitOne(50);
                    }
                }
            }
            catch (IOException ex)
            {
                reportDisconnect = running;
                if (running && lastError != ex.Message)
                {
                    lastError = ex.Message;
                    // The low 16 bits of HResult hold the Win32 error code; code 231 gets the
                    // message pointing at another bridge holding the same pipe.
                    if ((ex.HResult & 0xFFFF) == 231)
                        Console.Error.WriteLine("BrasaZo pipe unavailable: " + ex.Message +
                                                " Close any other IBKR or NT8 bridge using this pipe.");
                    else
                        Console.Error.WriteLine("BrasaZo pipe disconnected: " + ex.Message +
                                                " Waiting for BrasaZo to reconnect.");
                }
            }
            catch (ObjectDisposedException)
            {
                // Shutdown closes the server pipe while it is waiting for a
                // client; that expected unblock is not reported as an error.
            }
            catch (Exception ex)
            {
                if (running && lastError != ex.Message)
                {
                    lastError = ex.Message;
                    Console.Error.WriteLine("BrasaZo pipe error: " + ex.Message);
                }
                reportDisconnect = running;
            }
            finally
            {
                // Runs on every exit path: messages queued for this client are dropped, and
                // producers stop queuing until the next client connects.
                lock (sync)
                {
                    if (ReferenceEquals(activePipe, pipe))
                        activePipe = null;
                    connected = false;
                    messages.Clear();
                }
                if (writer is not null)
                {
                    try
                    {
                        writer.Dispose();
                    }
                    catch
                    {
                    }
                }
                if (pipe is not null)
                {
                    try
                    {
                        pipe.Dispose();
                    }
                    catch
                    {
                    }
                }
            }

            // Half-second pause after a failure before the next server pipe is created, so a
            // persistent error does not spin the loop; shutdown skips it.
            if (reportDisconnect && running)
                Thread.Sleep(500);
        }
    }

    private static void WriteMessage(BinaryWriter writer, OutboundMessage message)
    {
        if (message.Type == InstrumentMessage)
        {
            BrasaZoBridgeProtocol.WriteInstrument(writer, message.Instrument, message.TickSize);
        }
        else if (message.Type == RawEventMessage)
        {
            BrasaZoBridgeProtocol.WriteRawEvent(writer, message.Record);
        }
    }

    /// <summary>
    /// Takes up to maximum messages in FIFO order under one lock; for example, with 3000 queued and
    /// maximum 1024, successive calls return 1024, 1024, 952, then 0. Throwing on a pending resync
    /// reuses the worker's disconnect path, so the pipe is closed and the next connection starts
    /// clean.
    /// </summary>
    private int DequeueBatch(OutboundMessage[] batch, int maximum)
    {
        lock (sync)
        {
            if (resyncRequired)
                throw new IOException("Depth snapshot resynchronization requested.");

            var count = Math.Min(messages.Count, maximum);
            for (var i = 0; i < count; i++)
                batch[i] = messages.Dequeue();
            return count;
        }
    }

    /// <summary>
    /// running is cleared first, so the worker treats the pipe close and the wake-up as shutdown
    /// rather than errors. The pipe is closed to end a blocking WaitForConnection, and the event is
    /// set to end a 50 ms wait. The worker then gets one second to exit before it is interrupted.
    /// </summary>
    public void Dispose()
    {
        running = false;
        lock (sync)
        {
            if (activePipe is not null)
            {
                try
                {
                    activePipe.Dispose();
                }
                catch
                {
                }
            }
            activePipe = null;
        }
        queued.Set();
        var workerSnapshot = worker;
        worker = null;
        if (workerSnapshot is not null)
        {
            try
            {
                if (!workerSnapshot.Join(1000))
                    workerSnapshot.Interrupt();
            }
            catch
            {
            }
        }
        queued.Dispose();
    }

    private struct OutboundMessage
    {
        internal ushort Type;
        internal string Instrument;
        internal double TickSize;
        internal RawEventRecord Record;
    }
}
