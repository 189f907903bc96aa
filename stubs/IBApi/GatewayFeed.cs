// Stand-in for the TWS / IB Gateway (see EClientSocket.cs): the feed file that plays it. Each line
// names the request it answers and one EWrapper callback with its arguments:
//
//   # request[:argument]      callback            arguments
//   eConnect                  nextValidId         1
//   reqMarketDepth            updateMktDepthL2    $id 0 ARCA 0 1 100.25 5 true
//   reqTickByTickData:BidAsk  tickByTickBidAsk    $id 0 100.25 100.5 5 7
//   reqMarketRule:26          marketRule          $id 0:0.01;1000:0.05
//   reqMarketDepth            sleep               500
//
// A request name with :argument answers only a request that has that argument (the tick type, the
// market rule id). $id stands for the request's first argument, the request id the bridge used
// (eConnect's first argument is the host).
// Arguments are split at spaces; "double quotes" hold one with spaces, and "" is an empty one.
// The callback overload is the one with as many arguments as the line gives. sleep pauses the
// later lines of the same request for that many milliseconds. A request with no lines gets no
// answer.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;

namespace IBApi;

internal sealed class FeedMessage
{
    internal MethodInfo Callback;
    internal object[] Arguments;
    internal int PauseMs;
}

internal sealed class GatewayFeed
{
    internal const string PathSetting = "IBAPI_STUB_FEED";
    private readonly List<(string Request, string Match, MethodInfo Callback, string[] Arguments)> lines = new();

    internal static GatewayFeed Load(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            throw new FileNotFoundException("The IBApi stand-in plays the gateway from a feed file; set " + PathSetting + " to its path.", path);

        var feed = new GatewayFeed();
        var number = 0;
        foreach (var text in File.ReadAllLines(path))
        {
            number++;
            var tokens = Tokenize(text);
            if (tokens.Count == 0 || tokens[0].StartsWith("#", StringComparison.Ordinal))
                continue;
            if (tokens.Count < 2)
                throw new FormatException(path + "(" + number + "): a line needs a request and a callback.");

            var request = tokens[0].Split(new[] { ':' }, 2);
            var arguments = tokens.Skip(2).ToArray();
            MethodInfo callback = null;
            if (tokens[1] != "sleep")
            {
                callback = typeof(EWrapper).GetMethods().FirstOrDefault(m => m.Name == tokens[1] && m.GetParameters().Length == arguments.Length);
                if (callback == null)
                    throw new FormatException(path + "(" + number + "): EWrapper has no " + tokens[1] + " with " + arguments.Length + " arguments.");
            }
            var line = (request[0], request.Length > 1 ? request[1] : null, callback, arguments);
            try
            {
                // $id is checked with a value of the type of the request's first argument, as it is
                // played: eConnect's is its host, which no number takes.
                var first = typeof(EClientSocket).GetMethod(request[0])?.GetParameters().FirstOrDefault()?.ParameterType;
                ToMessage(line, first == null ? 0 : first == typeof(string) ? string.Empty : Activator.CreateInstance(first));
            }
            catch (Exception ex) when (ex is FormatException || ex is InvalidCastException || ex is OverflowException)
            {
                throw new FormatException(path + "(" + number + "): " + ex.Message, ex);
            }
            feed.lines.Add(line);
        }
        return feed;
    }

    internal IEnumerable<FeedMessage> Answers(string request, object[] arguments)
    {
        var id = arguments.Length > 0 ? arguments[0] : null;
        return lines
            .Where(l => l.Request == request && (l.Match == null || arguments.Any(a => Convert.ToString(a, CultureInfo.InvariantCulture) == l.Match)))
            .Select(l => ToMessage(l, id))
            .ToList();
    }

    private static FeedMessage ToMessage((string Request, string Match, MethodInfo Callback, string[] Arguments) line, object id)
    {
        if (line.Callback == null)
            return new FeedMessage { PauseMs = int.Parse(line.Arguments.Single(), CultureInfo.InvariantCulture) };

        var parameters = line.Callback.GetParameters();
        var values = new object[parameters.Length];
        for (var i = 0; i < values.Length; i++)
            values[i] = line.Arguments[i] == "$id" ? Convert.ChangeType(id, parameters[i].ParameterType, CultureInfo.InvariantCulture) : Parse(line.Arguments[i], parameters[i].ParameterType);
        return new FeedMessage { Callback = line.Callback, Arguments = values };
    }

    /// <summary>
    /// ContractDetails are written as Property=value pairs split by ';', PriceIncrement[] as
    /// lowEdge:increment pairs split by ';'; everything else as its invariant text.
    /// </summary>
    private static object Parse(string token, Type type)
    {
        var parts = token.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
        if (type == typeof(ContractDetails))
        {
            var details = new ContractDetails();
            foreach (var pair in parts.Select(p => p.Split(new[] { '=' }, 2)))
            {
                var property = typeof(ContractDetails).GetProperty(pair[0]) ?? throw new FormatException("ContractDetails has no " + pair[0] + ".");
                property.SetValue(details, Convert.ChangeType(pair.Length > 1 ? pair[1] : "", property.PropertyType, CultureInfo.InvariantCulture));
            }
            return details;
        }
        if (type == typeof(PriceIncrement[]))
        {
            return parts.Select(p => p.Split(':')).Select(band => new PriceIncrement
            {
                LowEdge = double.Parse(band[0], CultureInfo.InvariantCulture),
                Increment = double.Parse(band[band.Length - 1], CultureInfo.InvariantCulture),
            }).ToArray();
        }
        return Convert.ChangeType(token, type, CultureInfo.InvariantCulture);
    }

    private static List<string> Tokenize(string text)
    {
        var tokens = new List<string>();
        var current = new StringBuilder();
        bool inToken = false, quoted = false;
        foreach (var c in text)
        {
            if (c == '"')
            {
                quoted = !quoted;
                inToken = true;
            }
            else if (char.IsWhiteSpace(c) && !quoted)
            {
                if (inToken)
                    tokens.Add(current.ToString());
                current.Clear();
                inToken = false;
            }
            else
            {
                current.Append(c);
                inToken = true;
            }
        }
        if (inToken)
            tokens.Add(current.ToString());
        return tokens;
    }
}
