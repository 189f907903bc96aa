/*
 * Parses the bridge's command line into one options object that starts from defaults, then checks
 * the combination before returning. Each argument is either a help switch, which returns at once,
 * the --simulate flag, or a name that takes a value, given after '=' or as the next argument.
 * Names are matched after Normalize strips dashes, underscores and case. Validation runs only
 * after every argument is read. The last steps fill in blank SecType, Exchange and Currency and a
 * missing API DLL path. Usage holds the help text.
 */
using System;
using System.Globalization;
using System.IO;

namespace BrasaZo
{
    internal sealed class IbkrBridgeOptions
    {
        internal string Host = "127.0.0.1";
        internal int Port = 7497;
        internal int ClientId = 73;
        /// <summary>
        /// May stay null when LocalSymbol is given. Simulation fills it with SIM.
        /// </summary>
        internal string Symbol;
        internal string SecType = "STK";
        internal string Exchange = "SMART";
        internal string Currency = "USD";
        internal string PrimaryExchange;
        internal string Expiry;
        internal string LocalSymbol;
        internal string TradingClass;
        internal double PriceMultiplier = 1.0;
        internal double TickSize;
        /// <summary>
        /// Set only by a parsed --tick-size, which tells an explicit value apart from the zero
        /// default.
        /// </summary>
        internal bool TickSizeExplicit;
        internal int DepthRows = 60;
        internal bool RequestL1 = true;
        internal bool RequestDepth = true;
        internal bool RequestTrades = true;
        internal bool RequestBidAskTickByTick = true;
        internal bool RequestContractDetails = true;
        /// <summary>
        /// TryParse accepts only values from 1 to 4.
        /// </summary>
        internal int MarketDataType = 1;
        internal string TradeTickType = "Last";
        /// <summary>
        /// Filled by FindDefaultIbApiPath when not given, and stays null if no candidate file
        /// exists.
        /// </summary>
        internal string IbApiPath;
        internal bool Simulate;
        internal bool Help;

        /// <summary>
        /// Name used for the instrument. LocalSymbol comes first, then "Symbol Expiry" for futures
        /// with an expiry (such as ES 202609), then Symbol, and IBKR when none of these is set.
        /// </summary>
        internal string InstrumentName
        {
            get
            {
                if (!string.IsNullOrWhiteSpace(LocalSymbol)) return LocalSymbol;
                if (string.Equals(SecType, "FUT", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(Expiry)) return Symbol + " " + Expiry;
                if (!string.IsNullOrWhiteSpace(Symbol)) return Symbol;
                return "IBKR";
            }
        }

        /// <summary>
        /// Returns true with options filled in, or false with a message in error. On help it
        /// returns true at once with Help set, skipping the remaining arguments and all validation.
        /// </summary>
        internal static bool TryParse(string[] args, out IbkrBridgeOptions options, out string error)
        {
            options = new IbkrBridgeOptions();
            error = null;
            // A null array is treated as empty, which then fails the missing-symbol check.
            for (int i = 0; i < (args == null ? 0 : args.Length); i++)
            {
                string raw = args[i] ?? string.Empty;
                // Help is recognised only in these exact spellings, before any normalisation.
                if (raw == "--help" || raw == "-h" || raw == "/?")
                {
                    options.Help = true;
                    return true;
                }
                // --simulate is the only flag that takes no value, and it is recognised only in
                // this exact spelling.
                if (raw == "--simulate")
                {
                    options.Simulate = true;
                    continue;
                }

                string value;
                // The value is consumed before the name is looked up, so every other name takes a
                // value, including unknown ones.
                if (!TryReadValue(args, ref i, raw, out value, out error)) return false;
                switch (Normalize(raw))
                {
                    case "host": options.Host = value; break;
                    case "port":
                        if (!int.TryParse(value, out options.Port)) return Fail("Invalid --port.", out error);
                        break;
                    case "clientid":
                        if (!int.TryParse(value, out options.ClientId)) return Fail("Invalid --client-id.", out error);
                        break;
                    case "symbol": options.Symbol = value; break;
                    case "sectype": options.SecType = value; break;
                    case "exchange": options.Exchange = value; break;
                    case "currency": options.Currency = value; break;
                    case "primaryexchange": options.PrimaryExchange = value; break;
                    case "expiry": options.Expiry = value; break;
                    case "localsymbol": options.LocalSymbol = value; break;
                    case "tradingclass": options.TradingClass = value; break;
                    case "pricemultiplier":
                        if (!double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out options.PriceMultiplier) ||
                            double.IsNaN(options.PriceMultiplier) || double.IsInfinity(options.PriceMultiplier) || options.PriceMultiplier <= 0.0)
                            return Fail("Invalid --price-multiplier.", out error);
                        break;
                    case "ticksize":
                        if (!double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out options.TickSize) ||
                            double.IsNaN(options.TickSize) || double.IsInfinity(options.TickSize) || options.TickSize <= 0.0)
                            return Fail("Invalid --tick-size.", out error);
                        // Only a valid tick size marks it explicit, and the simulation and
                        // contract-details checks below rely on that.
                        options.TickSizeExplicit = true; break;
                    case "depthrows":
                        if (!int.TryParse(value, out options.DepthRows) || options.DepthRows < 1)
                            return Fail("Invalid --depth-rows.", out error);
                        break;
                    // Only a true value is accepted; false fails with the Smart-Depth-only
                    // message.
                    case "smartdepth":
                        bool smartDepth;
                        if (!TryBool(value, out smartDepth)) return Fail("Invalid --smart-depth.", out error);
                        if (!smartDepth)
                            return Fail("Non-Smart depth has been removed. This bridge uses IBKR Smart Depth only.", out error);
                        break;
                    // Only a false value is accepted; true fails with the same message as any
                    // max-depth-exchanges value.
                    case "alldepthexchanges":
                        bool allDepthExchanges;
                        if (!TryBool(value, out allDepthExchanges)) return Fail("Invalid --all-depth-exchanges.", out error);
                        if (allDepthExchanges)
                            return Fail("Direct venue depth has been removed. This bridge uses IBKR Smart Depth only.", out error);
                        break;
                    case "maxdepthexchanges":
                        return Fail("Direct venue depth has been removed. This bridge uses IBKR Smart Depth only.", out error);
                    case "l1":
                        if (!TryBool(value, out options.RequestL1)) return Fail("Invalid --l1.", out error);
                        break;
                    case "depth":
                        if (!TryBool(value, out options.RequestDepth)) return Fail("Invalid --depth.", out error);
                        break;
                    case "trades":
                        if (!TryBool(value, out options.RequestTrades)) return Fail("Invalid --trades.", out error);
                        break;
                    case "bidask":
                        if (!TryBool(value, out options.RequestBidAskTickByTick)) return Fail("Invalid --bid-ask.", out error);
                        break;
                    case "contractdetails":
                        if (!TryBool(value, out options.RequestContractDetails)) return Fail("Invalid --contract-details.", out error);
                        break;
                    case "marketdatatype":
                        if (!int.TryParse(value, out options.MarketDataType)) return Fail("Invalid --market-data-type.", out error);
                        break;
                    // Stored as given. Only the exact, case-sensitive spellings Last and AllLast
                    // pass validation.
                    case "tradeticktype": options.TradeTickType = value; break;
                    case "ibapi": options.IbApiPath = value; break;
                    default: return Fail("Unknown argument: " + raw, out error);
                }
            }

            // Simulation supplies SIM as a default symbol but still needs an explicit tick size.
            if (options.Simulate && string.IsNullOrWhiteSpace(options.Symbol)) options.Symbol = "SIM";
            if (options.Simulate && !options.TickSizeExplicit)
                return Fail("--tick-size is required for simulated data.", out error);
            // Live data needs either an explicit tick size or contract details that can supply the
            // minimum tick.
            if (!options.Simulate && !options.TickSizeExplicit && !options.RequestContractDetails)
                return Fail("Provide --tick-size or enable --contract-details so IBKR can supply the contract minimum tick.", out error);
            if (string.IsNullOrWhiteSpace(options.Symbol) && string.IsNullOrWhiteSpace(options.LocalSymbol))
                return Fail("Missing --symbol. Use --help for examples.", out error);
            // Port and client id are range-checked only here, so any integer passes the parsing
            // loop.
            if (options.Port < 1 || options.Port > 65535) return Fail("--port must be between 1 and 65535.", out error);
            if (options.ClientId < 0) return Fail("--client-id must be nonnegative.", out error);
            if (string.IsNullOrWhiteSpace(options.Host)) return Fail("--host cannot be empty.", out error);
            if (options.MarketDataType < 1 || options.MarketDataType > 4) return Fail("--market-data-type must be between 1 and 4.", out error);
            if (options.TradeTickType != "Last" && options.TradeTickType != "AllLast")
                return Fail("--trade-tick-type must be Last or AllLast.", out error);
            // Contract details alone do not count as a feed, and simulation skips this check.
            if (!options.Simulate && !options.RequestDepth && !options.RequestTrades && !options.RequestL1 && !options.RequestBidAskTickByTick)
                return Fail("Enable at least one feed.", out error);
            // Blank values given on the command line fall back to the defaults here. Non-blank
            // values are trimmed, which Host and Symbol never are.
            options.SecType = Default(options.SecType, "STK");
            options.Exchange = Default(options.Exchange, "SMART");
            options.Currency = Default(options.Currency, "USD");
            if (string.IsNullOrWhiteSpace(options.IbApiPath)) options.IbApiPath = FindDefaultIbApiPath();
            return true;
        }

        /// <summary>
        /// Reduces an argument to its lookup key. It drops the text from '=' on, then the leading
        /// dashes, then every dash and underscore, then lowercases the rest. Example: --Client_Id=5
        /// becomes clientid, as do -client-id and a bare clientid.
        /// </summary>
        static string Normalize(string arg)
        {
            if (arg == null) return string.Empty;
            int eq = arg.IndexOf('=');
            if (eq >= 0) arg = arg.Substring(0, eq);
            while (arg.StartsWith("-", StringComparison.Ordinal)) arg = arg.Substring(1);
            return arg.Replace("-", string.Empty).Replace("_", string.Empty).ToLowerInvariant();
        }

        /// <summary>
        /// With '=', the value is the rest of the same argument, which may be empty. Otherwise the
        /// next argument is taken and index moves past it, so the loop skips it. A name with no
        /// following argument fails.
        /// </summary>
        static bool TryReadValue(string[] args, ref int index, string arg, out string value, out string error)
        {
            value = null; error = null;
            int eq = arg.IndexOf('=');
            if (eq >= 0) { value = arg.Substring(eq + 1); return true; }
            if (index + 1 >= args.Length) return Fail("Missing value for " + arg + ".", out error);
            value = args[++index];
            return true;
        }

        /// <summary>
        /// Accepts true and false in any case through bool.TryParse, plus 1, yes and on for true
        /// and 0, no and off for false. The words yes, on, no and off also ignore case.
        /// </summary>
        static bool TryBool(string value, out bool result)
        {
            if (bool.TryParse(value, out result)) return true;
            if (string.Equals(value, "1", StringComparison.Ordinal) || string.Equals(value, "yes", StringComparison.OrdinalIgnoreCase) || string.Equals(value, "on", StringComparison.OrdinalIgnoreCase)) { result = true; return true; }
            if (string.Equals(value, "0", StringComparison.Ordinal) || string.Equals(value, "no", StringComparison.OrdinalIgnoreCase) || string.Equals(value, "off", StringComparison.OrdinalIgnoreCase)) { result = false; return true; }
            return false;
        }
        /// <summary>
        /// Lets each check set the message and return false in one statement.
        /// </summary>
        static bool Fail(string message, out string error) { error = message; return false; }
        static string Default(string value, string fallback) { return string.IsNullOrWhiteSpace(value) ? fallback : value.Trim(); }

        /// <summary>
        /// Looks for the API DLL. The IBAPI_DLL environment variable wins when it names an existing
        /// file. Otherwise the candidates are tried in order, starting beside the program, and the
        /// first existing file is returned. Returns null when none exists.
        /// </summary>
        static string FindDefaultIbApiPath()
        {
            string env = Environment.GetEnvironmentVariable("IBAPI_DLL");
            if (!string.IsNullOrWhiteSpace(env) && File.Exists(env)) return env;
            string baseDir = AppContext.BaseDirectory;
            string[] candidates = new[]
            {
                Path.Combine(baseDir, "CSharpAPI.dll"),
                Path.Combine(baseDir, "IBApi.dll"),
                Path.Combine(baseDir, "IBApi", "CSharpAPI.dll"),
                Path.Combine(baseDir, "IBApi", "IBApi.dll"),
                @"C:\TWS API\source\CSharpClient\client\bin\Release\net8.0\CSharpAPI.dll",
                @"C:\TWS API\source\CSharpClient\client\bin\Release\net8.0\IBApi.dll",
                @"C:\TWS API\source\CSharpClient\client\bin\Release\net6.0\CSharpAPI.dll",
                @"C:\TWS API\source\CSharpClient\client\bin\Release\net6.0\IBApi.dll",
                @"C:\TWS API\source\CSharpClient\client\bin\Release\netcoreapp3.1\IBApi.dll",
                @"C:\TWS API\source\CSharpClient\client\bin\Release\CSharpAPI.dll",
                @"C:\TWS API\source\CSharpClient\client\bin\Release\IBApi.dll"
            };
            for (int i = 0; i < candidates.Length; i++) if (File.Exists(candidates[i])) return candidates[i];
            return null;
        }

        /// <summary>
        /// Help text returned for display. It lists the common options rather than every name
        /// TryParse accepts.
        /// </summary>
        internal static string Usage()
        {
            return
@"BrasaZo.IbkrBridge

Publishes IBKR TWS / IB Gateway data into the existing BrasaZo raw-event named pipe.

Examples:
  BrasaZo.IbkrBridge.exe --symbol AAPL --sec-type STK --exchange SMART --currency USD --tick-size 0.01
  BrasaZo.IbkrBridge.exe --symbol ES --sec-type FUT --exchange CME --currency USD --expiry 202609 --tick-size 0.25 --depth-rows 20
  BrasaZo.IbkrBridge.exe --simulate --symbol SIM --tick-size 0.25

Common options:
  --host 127.0.0.1           TWS / Gateway host
  --port 7497                7497 paper TWS, 7496 live TWS, 4002 paper Gateway, 4001 live Gateway
  --client-id 73             API client id
  --symbol AAPL              IBKR symbol
  --sec-type STK             STK, FUT, CASH, etc.
  --exchange SMART           SMART, CME, GLOBEX, NASDAQ, etc.
  --primary-exchange NASDAQ  Optional stock disambiguation
  --expiry 202609            Futures contract month
  --tick-size 0.01           BrasaZo tick resolution; required for simulation, otherwise read from IBKR contract details
  --price-multiplier 1       Multiplies IBKR raw prices before tick conversion; use only if IBKR reports scaled prices
  --depth-rows 20            Requested rows per side; actual coverage depends on IBKR
  --smart-depth true         Use IBKR Smart Depth (the only supported depth source)
  --ibapi C:\path\CSharpAPI.dll  Optional explicit official IBKR C# API DLL path

TWS must have API socket clients enabled. This adapter is feed-only; it does not place orders.";
        }
    }
}
