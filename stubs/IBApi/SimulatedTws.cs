// Stand-in only (no such type in IB's TWS API): the in-process registry of simulated TWS instances that
// EClientSocket connects to. Tests register one on host:port with the contracts it knows.
using System;
using System.Collections.Generic;
using System.Linq;

namespace IBApi
{
    /// <summary>
    /// Stand-in only. The simulated TWS instances listening in this process, by host and port.
    /// "" , null and "localhost" stand for 127.0.0.1; other host names compare ignoring case.
    /// </summary>
    public static class SimulatedTws
    {
        private static readonly Dictionary<string, SimulatedTwsEndpoint> Endpoints = new();
        private static readonly object Lock = new();

        /// <summary>
        /// Starts a simulated TWS on host:port that knows the given contracts. Throws
        /// InvalidOperationException when one already listens there.
        /// </summary>
        public static SimulatedTwsEndpoint Register(string host, int port, params ContractDetails[] contracts)
        {
            var endpoint = new SimulatedTwsEndpoint(NormalizeHost(host), port);
            foreach (var details in contracts ?? [])
            {
                endpoint.AddContract(details);
            }

            lock (Lock)
            {
                var key = Key(host, port);
                if (Endpoints.ContainsKey(key))
                {
                    throw new InvalidOperationException($"A simulated TWS already listens on {key}.");
                }

                Endpoints.Add(key, endpoint);
            }

            return endpoint;
        }

        /// <summary>
        /// Stops the simulated TWS on host:port: later connects fail with error 502, and every
        /// client connected to it is disconnected and gets connectionClosed. Does nothing when none
        /// listens there.
        /// </summary>
        public static void Unregister(string host, int port)
        {
            SimulatedTwsEndpoint endpoint;
            lock (Lock)
            {
                var key = Key(host, port);
                if (!Endpoints.TryGetValue(key, out endpoint))
                {
                    return;
                }

                Endpoints.Remove(key);
            }

            foreach (var client in endpoint.ConnectedClients())
            {
                client.DropByServer();
            }
        }

        internal static SimulatedTwsEndpoint Find(string host, int port)
        {
            lock (Lock)
            {
                return Endpoints.TryGetValue(Key(host, port), out var endpoint) ? endpoint : null;
            }
        }

        private static string Key(string host, int port)
        {
            return NormalizeHost(host) + ":" + port;
        }

        private static string NormalizeHost(string host)
        {
            var normalized = (host ?? "").Trim().ToLowerInvariant();
            return normalized is "" or "localhost" ? "127.0.0.1" : normalized;
        }
    }

    /// <summary>
    /// Stand-in only. One simulated TWS: the account it reports, the next order id it hands out,
    /// the contracts it answers about and the clients connected to it. Disposing it unregisters it.
    /// </summary>
    public sealed class SimulatedTwsEndpoint : IDisposable
    {
        private static readonly HashSet<string> DerivativeSecTypes = new(StringComparer.OrdinalIgnoreCase)
        {
            "OPT", "FUT", "FOP", "WAR", "IOPT", "CFD"
        };

        private readonly List<ContractDetails> _contracts = new();
        private readonly Dictionary<EClientSocket, int> _clients = new();
        private readonly object _lock = new();

        internal SimulatedTwsEndpoint(string host, int port)
        {
            Host = host;
            Port = port;
        }

        public string Host { get; }
        public int Port { get; }

        /// <summary>
        /// Sent to managedAccounts on connect: comma-separated account codes.
        /// </summary>
        public string ManagedAccounts { get; set; } = "DU1234567";

        /// <summary>
        /// Sent to nextValidId on connect.
        /// </summary>
        public int NextValidOrderId { get; set; } = 1;

        public int ConnectedClientCount
        {
            get
            {
                lock (_lock)
                {
                    return _clients.Count;
                }
            }
        }

        /// <summary>
        /// Adds a contract this TWS answers about. The instance is kept; answers carry copies.
        /// </summary>
        public void AddContract(ContractDetails details)
        {
            ArgumentNullException.ThrowIfNull(details);
            lock (_lock)
            {
                _contracts.Add(details);
            }
        }

        public void Dispose()
        {
            SimulatedTws.Unregister(Host, Port);
        }

        internal bool Accept(EClientSocket client, int clientId)
        {
            lock (_lock)
            {
                if (_clients.ContainsValue(clientId))
                {
                    return false;
                }

                _clients[client] = clientId;
                return true;
            }
        }

        internal void Release(EClientSocket client)
        {
            lock (_lock)
            {
                _clients.Remove(client);
            }
        }

        internal EClientSocket[] ConnectedClients()
        {
            lock (_lock)
            {
                return _clients.Keys.ToArray();
            }
        }

        /// <summary>
        /// One description per known contract whose symbol starts with the pattern, then those whose
        /// symbol contains it elsewhere, ignoring case, each group in the order the contracts were
        /// added. DerivativeSecTypes lists the security types of the known derivatives (OPT, FUT,
        /// FOP, WAR, IOPT, CFD) whose UnderConId is that contract's ConId; such a derivative has no
        /// description of its own.
        /// </summary>
        internal ContractDescription[] MatchSymbols(string pattern)
        {
            if (string.IsNullOrWhiteSpace(pattern))
            {
                return [];
            }

            pattern = pattern.Trim();
            lock (_lock)
            {
                var knownConIds = _contracts.Where(x => x.Contract != null && x.Contract.ConId > 0)
                    .Select(x => x.Contract.ConId)
                    .ToHashSet();
                var withSymbol = _contracts
                    .Where(x => !string.IsNullOrEmpty(x.Contract?.Symbol) && !IsListedUnderUnderlying(x, knownConIds))
                    .ToList();
                var startsWith = withSymbol
                    .Where(x => x.Contract.Symbol.StartsWith(pattern, StringComparison.OrdinalIgnoreCase));
                var contains = withSymbol
                    .Where(x => !x.Contract.Symbol.StartsWith(pattern, StringComparison.OrdinalIgnoreCase) &&
                                x.Contract.Symbol.Contains(pattern, StringComparison.OrdinalIgnoreCase));

                return startsWith.Concat(contains)
                    .Select(x => new ContractDescription(x.Contract.Copy(), DerivativesOf(x.Contract.ConId)))
                    .ToArray();
            }
        }

        /// <summary>
        /// Copies of the known contracts matching every field set (non-empty, or ConId above 0) in
        /// the request: ConId, Symbol, SecType, Currency and LocalSymbol compare ignoring case;
        /// Exchange matches the contract's Exchange, its PrimaryExch or one of its ValidExchanges. A
        /// request with none of these fields set matches nothing.
        /// </summary>
        internal List<ContractDetails> FindContractDetails(Contract request)
        {
            if (request == null ||
                (request.ConId <= 0 && string.IsNullOrEmpty(request.Symbol) && string.IsNullOrEmpty(request.SecType) &&
                 string.IsNullOrEmpty(request.Exchange) && string.IsNullOrEmpty(request.Currency) &&
                 string.IsNullOrEmpty(request.LocalSymbol)))
            {
                return [];
            }

            lock (_lock)
            {
                return _contracts.Where(x => x.Contract != null && Matches(request, x))
                    .Select(x => x.Copy())
                    .ToList();
            }
        }

        private static bool Matches(Contract request, ContractDetails details)
        {
            var contract = details.Contract;
            if (request.ConId > 0 && request.ConId != contract.ConId)
                return false;
            if (!FieldMatches(request.Symbol, contract.Symbol))
                return false;
            if (!FieldMatches(request.SecType, contract.SecType))
                return false;
            if (!FieldMatches(request.Currency, contract.Currency))
                return false;
            if (!FieldMatches(request.LocalSymbol, contract.LocalSymbol))
                return false;
            if (!string.IsNullOrEmpty(request.Exchange))
            {
                var exchanges = (details.ValidExchanges ?? "")
                    .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                    .Append(contract.Exchange ?? "")
                    .Append(contract.PrimaryExch ?? "");
                if (!exchanges.Contains(request.Exchange, StringComparer.OrdinalIgnoreCase))
                    return false;
            }

            return true;
        }

        private static bool FieldMatches(string requested, string actual)
        {
            return string.IsNullOrEmpty(requested) || string.Equals(requested, actual, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// A derivative whose underlying is known shows in that underlying's DerivativeSecTypes
        /// instead of as a description of its own.
        /// </summary>
        private static bool IsListedUnderUnderlying(ContractDetails details, HashSet<int> knownConIds)
        {
            return details.UnderConId > 0 && knownConIds.Contains(details.UnderConId) &&
                   details.Contract.SecType != null && DerivativeSecTypes.Contains(details.Contract.SecType);
        }

        private string[] DerivativesOf(int conId)
        {
            if (conId <= 0)
            {
                return [];
            }

            return _contracts
                .Where(x => x.UnderConId == conId && x.Contract?.SecType != null && DerivativeSecTypes.Contains(x.Contract.SecType))
                .Select(x => x.Contract.SecType.ToUpperInvariant())
                .Distinct()
                .ToArray();
        }
    }
}
