// Stand-in for WalletConnect and the user's wallet app, run by itself:
//   dotnet run --project stubs/WalletStandIn -- 5070 <wallet private key> http://127.0.0.1:5060 [eip155:42161]
// with the Hyperliquid stand-in's address (its Bridge2 takes the wallet's USDC deposits) and the
// chain the wallet is on. Then set GALTEVAN_WALLETCONNECT_RELAY to the address printed below.
using WalletStandIn;

var port = args.Length > 0 && int.TryParse(args[0], out var p) ? p : 0;
await using var server = await WalletStandInServer.StartAsync(args[1], new Uri(args[2]), port, args.Length > 3 ? args[3] : "eip155:42161");
Console.WriteLine($"Wallet stand-in for {server.Address} listening on {server.BaseAddress}");
await server.WaitForShutdownAsync();
