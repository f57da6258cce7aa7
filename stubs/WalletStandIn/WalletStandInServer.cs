// Stand-in for WalletConnect (the relay that HyperliquidWalletConnectFlow reaches at its relay
// setting) together with the user's wallet app on the other end, neither of which can be had here.
// Written from the flow's calls: POST /pair takes the wc: URI the flow shows as a QR code and
// answers with the wallet's address, or refuses a malformed URI or a chain the wallet is not on;
// POST /request answers a paired topic's eth_signTypedData_v4 with the EIP-712 signature made with
// the key it was given (Nethereum.Signer.EIP712), and its eth_sendTransaction of an ERC-20
// transfer(address,uint256) with a transaction hash, handing a USDC transfer to the Hyperliquid
// address it was given (POST /bridge2 there), as the chain and Bridge2 would.
using System.Globalization;
using System.Numerics;
using System.Text;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Nethereum.Signer;
using Nethereum.Signer.EIP712;
using Nethereum.Util;

namespace WalletStandIn;

public sealed class WalletStandInServer : IAsyncDisposable
{
    private const string TransferSelector = "a9059cbb";

    private static readonly HttpClient Http = new();
    private readonly object _sync = new();
    private readonly HashSet<string> _topics = new();
    private readonly EthECKey _key;
    private readonly string _chainId;
    private readonly Uri _hyperliquid;
    private int _transactions;
    private WebApplication _app = null!;

    private WalletStandInServer(string privateKey, Uri hyperliquid, string chainId)
    {
        _key = new EthECKey(privateKey);
        _hyperliquid = hyperliquid;
        _chainId = chainId;
    }

    public Uri BaseAddress { get; private set; } = null!;

    /// <summary>The wallet's address, from the key it was given.</summary>
    public string Address => _key.GetPublicAddress();

    public static async Task<WalletStandInServer> StartAsync(string privateKey, Uri hyperliquid, int port = 0, string chainId = "eip155:42161")
    {
        var server = new WalletStandInServer(privateKey, hyperliquid, chainId);
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
        server._app = builder.Build();
        server._app.MapPost("/pair", async (HttpRequest request) => Answer(server.Pair(await Body(request))));
        server._app.MapPost("/request", async (HttpRequest request) => Answer(await server.Request(await Body(request))));
        await server._app.StartAsync();

        var address = server._app.Services.GetRequiredService<IServer>()
            .Features.Get<IServerAddressesFeature>()!.Addresses.First();
        server.BaseAddress = new Uri(address);
        return server;
    }

    public Task WaitForShutdownAsync() => _app.WaitForShutdownAsync();

    public async ValueTask DisposeAsync()
    {
        await _app.StopAsync();
        await _app.DisposeAsync();
    }

    /// <summary>
    /// A wc: URI (version 2, with its symKey) for the chain the wallet is on pairs its topic; the
    /// session's account is the wallet's address.
    /// </summary>
    private JsonObject Pair(JsonObject body)
    {
        var uri = (string?)body["uri"] ?? "";
        var at = uri.IndexOf('@');
        if (!uri.StartsWith("wc:", StringComparison.Ordinal) || at < 4 || !uri.Substring(at).StartsWith("@2?", StringComparison.Ordinal) || !uri.Contains("symKey=", StringComparison.Ordinal))
        {
            return Error("Invalid WalletConnect URI.");
        }

        var chainId = (string?)body["chainId"];
        if (chainId != _chainId)
        {
            return Error($"The wallet does not support chain {chainId}.");
        }

        lock (_sync) _topics.Add(uri.Substring(3, at - 3));
        return new JsonObject { ["address"] = Address };
    }

    private async Task<JsonObject> Request(JsonObject body)
    {
        lock (_sync)
        {
            if (!_topics.Contains((string?)body["topic"] ?? ""))
            {
                return Error("No session for this topic.");
            }
        }

        var parameters = body["params"] as JsonArray ?? new JsonArray();
        switch ((string?)body["method"])
        {
            case "eth_signTypedData_v4":
                if (!string.Equals((string?)parameters[0], Address, StringComparison.OrdinalIgnoreCase))
                {
                    return Error("The wallet does not hold that account.");
                }

                return new JsonObject { ["result"] = new Eip712TypedDataSigner().SignTypedDataV4((string)parameters[1]!, _key) };
            case "eth_sendTransaction":
                return await SendTransaction(parameters[0] as JsonObject ?? new JsonObject());
            default:
                return Error("Unsupported method " + (string?)body["method"]);
        }
    }

    /// <summary>
    /// An ERC-20 transfer from the wallet's account: the hash of the signed transaction, and the
    /// transfer handed to the Hyperliquid bridge, which credits it when it is USDC sent to Bridge2.
    /// </summary>
    private async Task<JsonObject> SendTransaction(JsonObject transaction)
    {
        var data = ((string?)transaction["data"] ?? "").Replace("0x", "");
        if (!string.Equals((string?)transaction["from"], Address, StringComparison.OrdinalIgnoreCase))
        {
            return Error("The wallet does not hold that account.");
        }

        if (data.Length != 8 + 64 + 64 || !data.StartsWith(TransferSelector, StringComparison.Ordinal))
        {
            return Error("Only token transfers are supported.");
        }

        var recipient = "0x" + data.Substring(8 + 24, 40);
        var units = BigInteger.Parse("0" + data.Substring(8 + 64), NumberStyles.HexNumber);
        int nonce;
        lock (_sync) nonce = _transactions++;
        var hash = "0x" + Convert.ToHexString(new Sha3Keccack().CalculateHash(Encoding.UTF8.GetBytes($"{Address}:{nonce}:{transaction.ToJsonString()}"))).ToLowerInvariant();

        var deposit = new JsonObject
        {
            ["user"] = Address, ["token"] = (string?)transaction["to"], ["destination"] = recipient,
            ["usdc"] = ((decimal)units / 1_000_000m).ToString(CultureInfo.InvariantCulture), ["hash"] = hash
        };
        var response = await Http.PostAsync(new Uri(_hyperliquid, "/bridge2"), new StringContent(deposit.ToJsonString(), Encoding.UTF8, "application/json"));
        return response.IsSuccessStatusCode ? new JsonObject { ["result"] = hash } : Error(await response.Content.ReadAsStringAsync());
    }

    private static JsonObject Error(string message) => new() { ["error"] = message };

    private static IResult Answer(JsonObject answer)
        => Results.Text(answer.ToJsonString(), "application/json", statusCode: answer.ContainsKey("error") ? 400 : 200);

    private static async Task<JsonObject> Body(HttpRequest request)
    {
        using var reader = new StreamReader(request.Body);
        return JsonNode.Parse(await reader.ReadToEndAsync()) as JsonObject ?? new JsonObject();
    }
}
