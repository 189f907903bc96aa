using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Windows.Forms;

namespace BrasaZo;

/// <summary>
/// The window shown when the program starts with no arguments. Start runs this same program as a
/// child bridge with the options filled in here, and the child's output and error lines are shown
/// as they arrive. Stop and closing the window send the child the STOP line it watches for.
/// </summary>
internal sealed class BridgeMainForm : Form
{
    internal readonly TextBox SymbolBox = new();
    internal readonly TextBox SecTypeBox = new();
    internal readonly TextBox ExchangeBox = new();
    internal readonly TextBox CurrencyBox = new();
    internal readonly TextBox ExpiryBox = new();
    internal readonly TextBox TickSizeBox = new();
    internal readonly TextBox DepthRowsBox = new();
    internal readonly TextBox HostBox = new();
    internal readonly TextBox PortBox = new();
    internal readonly TextBox ClientIdBox = new();
    internal readonly CheckBox SimulateBox = new() { Text = "Simulate", AutoSize = true };
    internal readonly TextBox LogBox = new() { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill };
    private readonly Button startButton = new() { Text = "Start", AutoSize = true };
    private readonly Button stopButton = new() { Text = "Stop", AutoSize = true, Enabled = false };
    private Process? child;

    internal BridgeMainForm()
    {
        Text = "BrasaZo IBKR Bridge";
        Width = 720;
        Height = 560;

        // The fields start from the console defaults, so an untouched field means what leaving the
        // argument out means.
        var defaults = new IbkrBridgeOptions();
        SecTypeBox.Text = defaults.SecType;
        ExchangeBox.Text = defaults.Exchange;
        CurrencyBox.Text = defaults.Currency;
        DepthRowsBox.Text = defaults.DepthRows.ToString(CultureInfo.InvariantCulture);
        HostBox.Text = defaults.Host;
        PortBox.Text = defaults.Port.ToString(CultureInfo.InvariantCulture);
        ClientIdBox.Text = defaults.ClientId.ToString(CultureInfo.InvariantCulture);

        var fields = new TableLayoutPanel { ColumnCount = 4, AutoSize = true, Dock = DockStyle.Top };
        AddField(fields, "Symbol", SymbolBox);
        AddField(fields, "Sec type", SecTypeBox);
        AddField(fields, "Exchange", ExchangeBox);
        AddField(fields, "Currency", CurrencyBox);
        AddField(fields, "Expiry", ExpiryBox);
        AddField(fields, "Tick size", TickSizeBox);
        AddField(fields, "Depth rows", DepthRowsBox);
        AddField(fields, "Host", HostBox);
        AddField(fields, "Port", PortBox);
        AddField(fields, "Client id", ClientIdBox);

        var buttons = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Top };
        buttons.Controls.Add(SimulateBox);
        buttons.Controls.Add(startButton);
        buttons.Controls.Add(stopButton);
        startButton.Click += (_, _) => StartBridge();
        stopButton.Click += (_, _) => StopBridge();

        // Docked controls are laid out last-added first, so the log fills what the rows leave.
        Controls.Add(LogBox);
        Controls.Add(buttons);
        Controls.Add(fields);
    }

    internal Process? ChildProcess => child;

    /// <summary>
    /// The child is started from this assembly's own file, with its streams redirected and
    /// BRASAZO_GUI_CHILD set so it neither attaches a console nor ignores the STOP line.
    /// </summary>
    internal void StartBridge()
    {
        if (child is not null)
            return;

        var info = new ProcessStartInfo(typeof(BridgeMainForm).Assembly.Location, JoinArguments(BuildArguments()))
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        info.EnvironmentVariables["BRASAZO_GUI_CHILD"] = "1";
        var process = new Process { StartInfo = info, EnableRaisingEvents = true };
        process.OutputDataReceived += (_, e) => AppendLine(e.Data);
        process.ErrorDataReceived += (_, e) => AppendLine(e.Data);
        process.Exited += (_, _) => OnUi(() => OnChildExited(process));
        AppendLine("Starting bridge " + info.Arguments);
        process.Start();
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        child = process;
        startButton.Enabled = false;
        stopButton.Enabled = true;
    }

    internal void StopBridge()
    {
        var process = child;
        if (process is null || process.HasExited)
            return;

        try
        {
            process.StandardInput.WriteLine("STOP");
            process.StandardInput.Flush();
        }
        catch (Exception ex)
        {
            AppendLine("Unable to stop the bridge: " + ex.Message);
        }
    }

    /// <summary>
    /// Only fields with a value become arguments; the child validates them and reports any error
    /// in the log.
    /// </summary>
    private string[] BuildArguments()
    {
        var args = new List<string>();
        AddArgument(args, "--symbol", SymbolBox.Text);
        AddArgument(args, "--sec-type", SecTypeBox.Text);
        AddArgument(args, "--exchange", ExchangeBox.Text);
        AddArgument(args, "--currency", CurrencyBox.Text);
        AddArgument(args, "--expiry", ExpiryBox.Text);
        AddArgument(args, "--tick-size", TickSizeBox.Text);
        AddArgument(args, "--depth-rows", DepthRowsBox.Text);
        AddArgument(args, "--host", HostBox.Text);
        AddArgument(args, "--port", PortBox.Text);
        AddArgument(args, "--client-id", ClientIdBox.Text);
        if (SimulateBox.Checked)
            args.Add("--simulate");
        return args.ToArray();
    }

    /// <summary>
    /// A running child is asked to stop and given a few seconds before it is killed, so it never
    /// outlives the window.
    /// </summary>
    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        var process = child;
        if (process is not null && !process.HasExited)
        {
            StopBridge();
            if (!process.WaitForExit(5000))
                process.Kill();
        }
        base.OnFormClosing(e);
    }

    private void OnChildExited(Process process)
    {
        if (!ReferenceEquals(child, process))
            return;

        // The parameterless wait lets the asynchronous readers deliver the last lines first.
        process.WaitForExit();
        AppendLine("Bridge exited with code " + process.ExitCode + ".");
        process.Dispose();
        child = null;
        startButton.Enabled = true;
        stopButton.Enabled = false;
    }

    private void AppendLine(string? line)
    {
        if (line is null)
            return;

        OnUi(() => LogBox.AppendText(line + Environment.NewLine));
    }

    private void OnUi(Action action)
    {
        if (IsDisposed)
            return;

        try
        {
            if (InvokeRequired)
                BeginInvoke(action);
            else
                action();
        }
        catch (InvalidOperationException)
        {
            // The window closed while the child's last lines or its exit were arriving.
        }
    }

    private static void AddField(TableLayoutPanel panel, string label, TextBox box)
    {
        panel.Controls.Add(new Label { Text = label, AutoSize = true, Anchor = AnchorStyles.Left });
        box.Width = 180;
        panel.Controls.Add(box);
    }

    private static void AddArgument(List<string> args, string name, string value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return;

        args.Add(name);
        args.Add(value.Trim());
    }

    private static string JoinArguments(string[] args)
    {
        var quoted = new string[args.Length];
        for (var i = 0; i < args.Length; i++)
            quoted[i] = "\"" + args[i].Replace("\"", "\\\"") + "\"";
        return string.Join(" ", quoted);
    }
}
