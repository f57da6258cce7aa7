/*
 * End-to-end tests of the marketplace client against a local marketplace server started for each
 * test. They cover device sign-in with PKCE and token refresh, the library and device
 * registration, and signed package and guide downloads. They also cover the publisher that
 * journals and relays order events, the follower runtime that copies those events into a paper
 * account within the buyer's risk, and the local follower checkpoint and performance ledger. Each
 * test gets a fresh server and temp folder through IAsyncLifetime, but ServerEndpoints.BaseUrl,
 * Session.Instance and the trade-origin registry are process-wide. InitializeAsync therefore
 * redirects them and DisposeAsync restores or removes them. Asynchronous effects are observed by
 * polling with WaitFor.
 */
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using GalteVan.Chart.Classes;
using GalteVan.Chart.Interfaces;
using GalteVan.Core.Classes;
using GalteVan.Core.DataProviders.Common;
using GalteVan.Core.DataProviders.Interfaces;
using GalteVan.Core.DataProviders.ServerApi;
using GalteVan.Core.Interfaces;
using GalteVan.Core.Enums;
using GalteVan.Core.Market;
using GalteVan.Core.Marketplace;
using GalteVan.Core.Marketplace.Contracts;
using GalteVan.Core.Marketplace.Packages;
using GalteVan.Core.Marketplace.Security;
using GalteVan.Core.TradeCopier;
using GalteVan.Model.Model;
using MarketplaceStandIn;

namespace GalteVan.Tests
{
    /// <summary>
    /// The marketplace client as the program joins it: the platform address from the settings
    /// (ServerEndpoints.BaseUrl, pointed at the marketplace stand-in), sign-in through
    /// MarketplaceSignIn with a host that plays the browser, one connection file per device in a
    /// folder per test. In the Session collection: ServerEndpoints.BaseUrl and the origin registry
    /// are process-wide.
    /// </summary>
    [Collection("Session")]
    public class MarketplaceTests : IAsyncLifetime
    {
        /// <summary>
        /// The seller's signed risk ceiling used by every listing here. Follower tests depend on
        /// these values: signal age 30 s, entry block 45 s, flatten 90 s, order quantity 2,
        /// position 3, multiplier 2, daily loss 500, and ES and NQ only with Market and Limit
        /// orders.
        /// </summary>
        private const string RiskProfileJson = """
            {"displayName":"Trend agent","supportedInstruments":["ES","NQ"],"supportedOrderTypes":["Market","Limit"],
             "defaultQuantityMultiplier":1,"maximumQuantityMultiplier":2,"maximumOrderQuantity":2,"maximumAbsolutePosition":3,
             "maximumDailyLoss":500,"maximumSignalAgeSeconds":30,"publisherEntryBlockSeconds":45,"publisherFlattenSeconds":90,"flattenOnStop":true}
            """;

        /// <summary>
        /// xUnit makes a new class instance per test, so each test gets its own folder for
        /// connection files, checkpoints and ledgers.
        /// </summary>
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "GalteVanMarketplaceTests", Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Static so that connection Ids stay unique across the test instances sharing the
        /// process-wide session. PaperVenue increments it atomically.
        /// </summary>
        private static int _nextConnectionId = 97000;
        /// <summary>
        /// Every client created through NewDevice, disposed in DisposeAsync.
        /// </summary>
        private readonly List<MarketplacePlatformClient> _clients = new();
        /// <summary>
        /// Paper venues added to the process-wide session; DisposeAsync removes them so later tests
        /// do not see them.
        /// </summary>
        private readonly List<Venue> _venues = new();
        private MarketplaceStandInServer _server;
        private string _previousBaseUrl;

        /// <summary>
        /// Starts the server before redirecting ServerEndpoints.BaseUrl to it. The old address is
        /// kept so DisposeAsync can put it back.
        /// </summary>
        public async Task InitializeAsync()
        {
            Directory.CreateDirectory(_folder);
            _server = await MarketplaceStandInServer.StartAsync();
            _previousBaseUrl = ServerEndpoints.BaseUrl;
            // The trailing slash is trimmed so the client's own path joins do not produce a double
            // slash.
            ServerEndpoints.BaseUrl = _server.BaseAddress.ToString().TrimEnd('/');
        }

        /// <summary>
        /// Restores the global state first, then disconnects and removes the venues from the
        /// session. Clients and the server are disposed last.
        /// </summary>
        public async Task DisposeAsync()
        {
            ServerEndpoints.BaseUrl = _previousBaseUrl;
            foreach (var venue in _venues)
            {
                // Disconnects before removal so the connection stops feeding the session.
                venue.Connection.Disconnect();
                Session.Instance.ConfiguredConnections.Remove(venue.Connection);
                Session.Instance.Accounts.Remove(venue.Account);
                // The instrument key is built the same way PaperVenue adds it.
                Session.Instance.Instruments.TryRemove($"{venue.Connection.Id}:ES", out _);
            }

            foreach (var client in _clients)
                client.Dispose();
            await _server.DisposeAsync();
            try
            {
                // Leftover files still open elsewhere must not fail the test, so IOException is
                // swallowed.
                Directory.Delete(_folder, true);
            }
            catch (IOException)
            {
            }
        }

        // ---- connect, refresh, disconnect --------------------------------------------------------

        [Fact]
        public async Task Connect_SignsInWithPkce_BindsTheDevice_AndItsTokensAreKept()
        {
            // A device that is not yet signed in.
            var (client, store) = NewDevice("a");
            // The server's sign-in page will now act as this user when Browse follows it.
            _server.SignInBrowserAs("buyer");

            // Runs the whole flow: authorize with a code challenge, Browse for the callback, then
            // exchange the code with the verifier.
            await MarketplaceSignIn.ConnectAsync(client, MarketplaceSignIn.PlatformBaseUri, Browse);

            Assert.True(client.HasUsableAuthorization);
            Assert.Empty(await client.GetLibraryAsync());
            // The identity and tokens are on disk: the same file opens as the same device, connected.
            var reopened = new MarketplaceConnectionStore(Path.Combine(_folder, "a.json")).LoadOrCreate();
            Assert.Equal(client.ConnectionState.DeviceId, reopened.DeviceId);
            Assert.Equal(client.ConnectionState.DevicePublicKeySpki, reopened.DevicePublicKeySpki);
            Assert.Equal(store.GetRefreshToken(client.ConnectionState), store.GetRefreshToken(reopened));
        }

        /// <summary>
        /// Each way a sign-in can fail: no browser user, a tampered state, a callback for another
        /// address, a wrong verifier, and a code reused after a failed exchange.
        /// </summary>
        [Fact]
        public async Task Connect_IsRefused_WithoutASignedInUser_AForgedCallback_AWrongVerifier_OrASpentCode()
        {
            var (client, _) = NewDevice("a");
            // No user is signed in on the server, so the authorize step returns login_required and
            // the connect fails.
            var error = await Assert.ThrowsAsync<InvalidOperationException>(() =>
                MarketplaceSignIn.ConnectAsync(client, MarketplaceSignIn.PlatformBaseUri, Browse));
            Assert.Contains("login_required", error.Message);

            _server.SignInBrowserAs("buyer");
            // The flow is built by hand so the test can tamper with its callback.
            var flow = MarketplaceAuthorizationFlow.Create(MarketplaceSignIn.PlatformBaseUri, client.ConnectionState);
            var callback = await Browse(flow, CancellationToken.None);
            // Alters the state value while keeping the callback path.
            var forged = new Uri(callback.ToString().Replace("state=", "state=x", StringComparison.Ordinal));
            // The address is still recognised as a callback (true), but it yields no code and an
            // error, so a forged state is never exchanged.
            Assert.True(flow.TryReadCallback(forged, out var forgedCode, out var forgedError));
            Assert.Equal(string.Empty, forgedCode);
            Assert.Contains("state did not match", forgedError);
            // A callback on another origin is not recognised at all.
            Assert.False(flow.TryReadCallback(new Uri("https://elsewhere.example/marketplace/callback?code=1"), out _, out _));

            Assert.True(flow.TryReadCallback(callback, out var code, out _));
            // A wrong verifier makes the server answer 400.
            var refused = await Assert.ThrowsAsync<HttpRequestException>(() => client.ExchangeCodeAsync(code, flow.CodeVerifier + "x"));
            Assert.Equal(HttpStatusCode.BadRequest, refused.StatusCode);
            // A refused exchange spends the code, so even the right verifier cannot use it again.
            await Assert.ThrowsAsync<HttpRequestException>(() => client.ExchangeCodeAsync(code, flow.CodeVerifier));
            // No tokens were stored by any of the failed attempts.
            Assert.False(client.HasUsableAuthorization);
        }

        [Fact]
        public async Task Refresh_RenewsTheTokens_AnExpiredAccessTokenIsRefreshedOnce_AndAReplayedRefreshDisconnects()
        {
            // A short access-token lifetime for the first connect only.
            _server.AccessTokenLifetime = TimeSpan.FromSeconds(30);
            var (client, store) = await Connected("a");
            // Thirty seconds is inside the one-minute margin, so the token counts as unusable.
            Assert.False(client.HasUsableAuthorization);
            // Kept so they can be replayed at the end of the test.
            var firstAccess = store.GetAccessToken(client.ConnectionState);
            var firstRefresh = store.GetRefreshToken(client.ConnectionState);

            // A refresh rotates the refresh token.
            Assert.True(await client.TryRefreshAuthorizationAsync());
            Assert.NotEqual(firstRefresh, store.GetRefreshToken(client.ConnectionState));

            // The server ends the access token; the 401 makes the client refresh and resend.
            _server.AccessTokenLifetime = TimeSpan.FromMinutes(15);
            _server.ExpireAccessTokens();
            // The call succeeds despite the server-side expiry, because the client refreshed after
            // the 401 and resent.
            Assert.Empty(await client.GetLibraryAsync());
            Assert.True(client.HasUsableAuthorization);

            // Put the first, already spent, tokens back: the server refuses the access token, the
            // one forced refresh replays a spent refresh token, and the client disconnects.
            store.SaveAuthorization(client.ConnectionState, firstAccess, DateTimeOffset.UtcNow.AddMinutes(10), firstRefresh);
            // The forced refresh replays a spent refresh token, so the call fails with 401 instead
            // of retrying forever.
            var refused = await Assert.ThrowsAsync<HttpRequestException>(() => client.GetLibraryAsync());
            Assert.Equal(HttpStatusCode.Unauthorized, refused.StatusCode);
            // The failed refresh clears the stored refresh token, which leaves the device
            // disconnected.
            Assert.Null(store.GetRefreshToken(client.ConnectionState));
            // Nothing is left to refresh with.
            Assert.False(await client.TryRefreshAuthorizationAsync());
        }

        /// <summary>
        /// Disconnect removes the tokens but keeps the device identity, so reconnecting reuses the
        /// same device.
        /// </summary>
        [Fact]
        public async Task Disconnect_ForgetsTheTokens_AndKeepsTheDevice()
        {
            var (client, store) = await Connected("a");
            var deviceId = client.ConnectionState.DeviceId;

            client.Disconnect();

            Assert.False(client.HasUsableAuthorization);
            // Calls after a disconnect fail locally with a message telling the user to connect,
            // before any request is sent.
            var error = await Assert.ThrowsAsync<InvalidOperationException>(() => client.GetLibraryAsync());
            Assert.Contains("Connect GalteVan to the marketplace first", error.Message);
            var reopened = new MarketplaceConnectionStore(Path.Combine(_folder, "a.json")).LoadOrCreate();
            Assert.Equal(deviceId, reopened.DeviceId);
            // The cleared tokens are gone from the file as well.
            Assert.Null(store.GetAccessToken(reopened));
        }

        /// <summary>
        /// Tokens are bound to the device that obtained them.
        /// </summary>
        [Fact]
        public async Task TokensOfAnotherDevice_AreRefused()
        {
            // Two devices, each with its own connection file.
            var (first, firstStore) = await Connected("a");
            var (second, secondStore) = await Connected("b");
            Assert.NotEqual(first.ConnectionState.DeviceId, second.ConnectionState.DeviceId);

            // The second device presents the first device's tokens with its own id and proof.
            secondStore.SaveAuthorization(second.ConnectionState, firstStore.GetAccessToken(first.ConnectionState),
                first.ConnectionState.AccessTokenExpiresAtUtc, firstStore.GetRefreshToken(first.ConnectionState));
            // The server rejects the mismatch between the device proof and the tokens.
            var refused = await Assert.ThrowsAsync<HttpRequestException>(() => second.GetLibraryAsync());

            Assert.Equal(HttpStatusCode.Unauthorized, refused.StatusCode);
            // The refused device also drops its authorization.
            Assert.False(second.HasUsableAuthorization);
            // The first device's tokens still work.
            Assert.Empty(await first.GetLibraryAsync());
        }

        // ---- library and device registration -------------------------------------------------------

        [Fact]
        public async Task Library_ListsTheUsersLiveEntitlements_AndTheDeviceRegistersForAListing()
        {
            // Both listings use the same risk profile; only their entitlements differ.
            var listing = _server.AddListing("trend", "Trend agent", "1.0.0", RiskProfileJson);
            var other = _server.AddListing("other", "Other agent", "2.0.0", RiskProfileJson);
            var entitlement = _server.AddEntitlement("buyer", listing, canFollow: true, canPublish: false);
            // An entitlement that has already ended, which must not be listed.
            _server.AddEntitlement("buyer", other, canFollow: true, canPublish: false, until: DateTimeOffset.UtcNow.AddMinutes(-1));
            // Another user's entitlement, also not listed.
            _server.AddEntitlement("someone else", other, canFollow: true, canPublish: true);
            var (client, _) = await Connected("a");

            // Only the live entitlement of the signed-in user appears.
            var item = Assert.Single(await client.GetLibraryAsync());
            // A library item shows the runtime state Stopped until a follower runs.
            Assert.Equal((entitlement, listing, "Trend agent", "1.0.0", true, false, "Stopped"),
                (item.EntitlementPublicId, item.ListingPublicId, item.Title, item.ListingVersion, item.CanFollow, item.CanPublish, item.RuntimeState));
            Assert.Equal("Trend agent", item.ToString());

            // Registering twice is idempotent. The second answer reports AlreadyRegistered and
            // keeps the first-seen time.
            var registered = await client.RegisterDeviceAsync(listing);
            var again = await client.RegisterDeviceAsync(listing);
            // The device label is the machine name.
            Assert.Equal((listing, false, Environment.MachineName), (registered.ListingPublicId, registered.AlreadyRegistered, registered.Label));
            Assert.True(again.AlreadyRegistered);
            Assert.Equal(registered.FirstSeenAtUtc, again.FirstSeenAtUtc);

            // Registering for a listing whose entitlement has ended is refused with 403.
            var notEntitled = await Assert.ThrowsAsync<HttpRequestException>(() => client.RegisterDeviceAsync(other));
            Assert.Equal(HttpStatusCode.Forbidden, notEntitled.StatusCode);
        }

        // ---- package and guide downloads -----------------------------------------------------------

        [Fact]
        public async Task Download_TheSignedPackageInstalls_AndTheGuideIsKept()
        {
            // The guide text the seller attached, compared byte for byte after download.
            var guide = "# Trend agent\nWatch the 20-bar breakout.";
            var listing = _server.AddListing("trend", "Trend agent", "1.0.0", RiskProfileJson, guide);
            // The guide is downloadable only because the entitlement includes it.
            _server.AddEntitlement("buyer", listing, canFollow: true, canPublish: false, includesLlmGuide: true);
            var (client, _) = await Connected("a");
            var item = Assert.Single(await client.GetLibraryAsync());

            var packagePath = await client.DownloadAgentPackageAsync(item);
            // Install checks the package against the listing item and the server's published
            // signing keys.
            var installed = MarketplaceAgentPackageInstaller.Install(packagePath, item, await client.GetSigningKeysAsync());
            var guidePath = await client.DownloadLlmGuideAsync(item);

            Assert.Equal((listing, "1.0.0", _server.SigningKeyId), (installed.Manifest.ListingPublicId, installed.Manifest.ListingVersion, installed.Manifest.SigningKeyId));
            Assert.Equal(new[] { "ES", "NQ" }, installed.RiskProfile.SupportedInstruments);
            Assert.Equal(new[] { MarketplaceAgentOrderType.Market, MarketplaceAgentOrderType.Limit }, installed.RiskProfile.SupportedOrderTypes);
            Assert.Equal(guide, File.ReadAllText(guidePath));
            // The guide is saved in the same listing folder as the package.
            Assert.Equal(Path.GetDirectoryName(packagePath), Path.GetDirectoryName(guidePath));
        }

        /// <summary>
        /// Each download check: the hash, the hash format, the size limits, whether the guide is
        /// included, and the origin of the link.
        /// </summary>
        [Fact]
        public async Task Download_RefusesAWrongGuideHash_OversizedFiles_AndAGuideNotIncluded()
        {
            var listing = _server.AddListing("trend", "Trend agent", "1.0.0", RiskProfileJson, "guide");
            // One byte over 512 KiB, beyond the guide size limit.
            var big = _server.AddListing("big", "Big agent", "1.0.0", RiskProfileJson, new string('x', 512 * 1024 + 1));
            // An entitlement without the guide.
            var plain = _server.AddListing("plain", "Plain agent", "1.0.0", RiskProfileJson, "guide");
            _server.AddEntitlement("buyer", listing, canFollow: true, canPublish: false, includesLlmGuide: true);
            _server.AddEntitlement("buyer", big, canFollow: true, canPublish: false, includesLlmGuide: true);
            _server.AddEntitlement("buyer", plain, canFollow: true, canPublish: false);
            var (client, _) = await Connected("a");
            // Keyed by slug so each case picks its own item.
            var items = (await client.GetLibraryAsync()).ToDictionary(item => item.Slug);

            // A well-formed hash of different content.
            var wrongHash = items["trend"] with { LlmGuideSha256 = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("other"))) };
            await Assert.ThrowsAsync<CryptographicException>(() => client.DownloadLlmGuideAsync(wrongHash));
            // A failed hash check leaves no file behind, including temporary files matching the
            // pattern.
            Assert.Empty(FilesOf(listing, "*.llm.md*"));
            // A hash that is not valid hex of the right length is rejected as bad data, before any
            // hash comparison.
            await Assert.ThrowsAsync<InvalidDataException>(() => client.DownloadLlmGuideAsync(items["trend"] with { LlmGuideSha256 = "abc" }));

            var tooLarge = await Assert.ThrowsAsync<InvalidDataException>(() => client.DownloadLlmGuideAsync(items["big"]));
            Assert.Contains("exceeds the supported size", tooLarge.Message);
            // A package one byte over 2 MiB.
            _server.SetPackage(big, new byte[2 * 1024 * 1024 + 1]);
            await Assert.ThrowsAsync<InvalidDataException>(() => client.DownloadAgentPackageAsync(items["big"]));
            // No partial package is left behind.
            Assert.Empty(FilesOf(big, "*.hpxpkg*"));

            // Refused locally because the guide is not part of this entitlement.
            await Assert.ThrowsAsync<InvalidOperationException>(() => client.DownloadLlmGuideAsync(items["plain"]));
            // The link to another origin is refused before any token is attached.
            var elsewhere = items["trend"] with { PackageDownloadUrl = "http://localhost:1/package" };
            await Assert.ThrowsAsync<InvalidOperationException>(() => client.DownloadAgentPackageAsync(elsewhere));
        }

        /// <summary>
        /// Install checks the listing version, the signature against the published keys, and the
        /// risk-profile hash inside the signed manifest.
        /// </summary>
        [Fact]
        public async Task Install_RefusesATamperedRiskProfile_AnUnpublishedKey_AndAnotherListingVersion()
        {
            var listing = _server.AddListing("trend", "Trend agent", "1.0.0", RiskProfileJson);
            _server.AddEntitlement("buyer", listing, canFollow: true, canPublish: false);
            var (client, _) = await Connected("a");
            var item = Assert.Single(await client.GetLibraryAsync());
            var keys = await client.GetSigningKeysAsync();
            var path = await client.DownloadAgentPackageAsync(item);

            // The package is genuine but the item claims another version.
            Assert.Throws<InvalidDataException>(() => MarketplaceAgentPackageInstaller.Install(path, item with { ListingVersion = "1.0.1" }, keys));
            // A key with the server's key id but different key material.
            using (var other = ECDsa.Create(ECCurve.NamedCurves.nistP256))
            {
                var foreignKey = new[] { new MarketplaceSigningKeyDescriptor(_server.SigningKeyId, Convert.ToBase64String(other.ExportSubjectPublicKeyInfo())) };
                Assert.Throws<CryptographicException>(() => MarketplaceAgentPackageInstaller.Install(path, item, foreignKey));
            }

            // No published keys at all.
            Assert.Throws<CryptographicException>(() => MarketplaceAgentPackageInstaller.Install(path, item, Array.Empty<MarketplaceSigningKeyDescriptor>()));
            // Rewrites the risk profile in the package so it allows a larger order while the
            // manifest stays unchanged.
            using (var zip = ZipFile.Open(path, ZipArchiveMode.Update))
            {
                zip.GetEntry("risk-profile.json")!.Delete();
                using var writer = new StreamWriter(zip.CreateEntry("risk-profile.json").Open());
                writer.Write(RiskProfileJson.Replace("\"maximumOrderQuantity\":2", "\"maximumOrderQuantity\":3", StringComparison.Ordinal));
            }

            // The signature still checks, but the profile no longer matches its signed hash.
            var tampered = Assert.Throws<CryptographicException>(() => MarketplaceAgentPackageInstaller.Install(path, item, keys));
            Assert.Contains("risk profile hash", tampered.Message);
        }

        // ---- publishing ----------------------------------------------------------------------------

        [Fact]
        public async Task Publish_RelaysTheStartSnapshot_JournaledOrderEvents_AndTheStopSnapshot()
        {
            // The seller may publish but not follow.
            var listing = _server.AddListing("trend", "Trend agent", "1.0.0", RiskProfileJson);
            _server.AddEntitlement("seller", listing, canFollow: false, canPublish: true);
            var (client, _) = await Connected("a", "seller");
            // A fresh account id per test so journal and registry entries do not collide.
            var account = new Account { LocalId = "publisher-" + Guid.NewGuid().ToString("N") };
            var order = new Order { Guid = "o-1", Instrument = new Instrument { Symbol = "ES" }, OrderAction = OrderAction.Buy, OrderType = OrderType.Limit, Quantity = 2, LimitPrice = 5000, OrderState = OrderState.Working };

            // Starting relays a Running snapshot first.
            var publisher = Publisher(account, listing, client);
            await publisher.StartAsync();
            // Each AddOrder of the same order is journaled as an event: first Submit, then Change
            // after the price edit, then Cancel.
            account.AddOrder(order);
            order.LimitPrice = 4990;
            account.AddOrder(order);
            order.OrderState = OrderState.Cancelled;
            account.AddOrder(order);
            // Stopping relays a Stopping snapshot and leaves the journal empty once the relay
            // accepts it.
            await publisher.StopAsync();

            var batches = _server.RelayedBatchesOf(listing);
            // Five batches: the start snapshot, one per order event, and the stop snapshot. Event
            // batches carry no snapshot.
            Assert.Equal(new[] { "Running", null, null, null, "Stopping" }, batches.Select(batch => (string)batch["snapshot"]?["publisherStatus"]?["state"]));
            // The start snapshot shows a flat account.
            Assert.Empty(batches[0]["snapshot"]!["positions"]!.AsArray());
            var events = batches.Skip(1).Take(3).Select(batch => Assert.Single(batch["events"]!.AsArray())!).ToList();
            Assert.Equal(new[] { "Submit", "Change", "Cancel" }, events.Select(item => (string)item["eventType"]));
            // Sequences start at 1 and increase by one per event.
            Assert.Equal(new long[] { 1, 2, 3 }, events.Select(item => (long)item["sequence"]));
            Assert.Equal(new[] { 5000m, 4990m }, events.Take(2).Select(item => (decimal)item["limitPrice"]));
            // V1 signal age: an event expires 30 seconds after it was observed.
            Assert.All(events, item => Assert.Equal(TimeSpan.FromSeconds(30), (DateTimeOffset)item["expiresAtUtc"] - (DateTimeOffset)item["observedAtUtc"]));
            // The stop snapshot records the last sequence it covers.
            Assert.Equal(3, (long)batches[4]["snapshot"]!["throughSequence"]);
            Assert.Empty(PendingInJournal(listing));

            // The journal keeps numbering across runs, in the same source generation.
            var restarted = Publisher(account, listing, client);
            await restarted.StartAsync();
            account.AddOrder(new Order { Guid = "o-2", Instrument = new Instrument { Symbol = "ES" }, OrderAction = OrderAction.Sell, OrderType = OrderType.Limit, Quantity = 1, LimitPrice = 5100, OrderState = OrderState.Working });
            // 5 earlier batches + the new start snapshot + one event = 7.
            await WaitFor(() => _server.RelayedBatchesOf(listing).Count == 7);
            var next = _server.RelayedBatchesOf(listing)[6];
            // Numbering continues at 4 rather than restarting at 1.
            Assert.Equal(4, (long)next["events"]![0]!["sequence"]);
            Assert.Equal(restarted.SourceGenerationPublicId, (Guid)next["sourceGenerationPublicId"]);
            // The generation id is kept across runs.
            Assert.Equal((Guid)batches[0]["sourceGenerationPublicId"], restarted.SourceGenerationPublicId);
            Assert.True((bool)next["events"]![0]!["reduceOnly"]);
            await restarted.StopAsync();
        }

        [Fact]
        public async Task Publish_BatchesNotRelayedStayInTheJournal_AndAreSentOnTheNextStart()
        {
            var listing = _server.AddListing("trend", "Trend agent", "1.0.0", RiskProfileJson);
            _server.AddEntitlement("seller", listing, canFollow: false, canPublish: true);
            var (client, _) = await Connected("a", "seller");
            var account = new Account { LocalId = "publisher-" + Guid.NewGuid().ToString("N") };
            var order = new Order { Guid = "o-1", Instrument = new Instrument { Symbol = "NQ" }, OrderAction = OrderAction.SellShort, OrderType = OrderType.Limit, Quantity = 1, LimitPrice = 18000, OrderState = OrderState.Working };

            // The relay cannot be reached during the first run.
            var offline = new MarketplaceAgentPublisher(account, listing, "1.0.0", MarketplaceAgentSourceType.ManualTrader, _ =>
                Task.FromResult(new MarketplacePublisherAccessDescriptor(listing, "1.0.0", new Uri("http://127.0.0.1:1/relay"), "token", DateTimeOffset.UtcNow.AddMinutes(10))));
            // Starts even though the relay cannot be reached; batches wait in the journal.
            await offline.StartAsync();
            account.AddOrder(order);
            await offline.StopAsync();
            Assert.Empty(_server.RelayedBatchesOf(listing));
            // The start snapshot, the Submit and the Stopping snapshot.
            Assert.Equal(3, PendingInJournal(listing).Count);
            // A change made while no publisher runs.
            order.OrderState = OrderState.Cancelled;
            account.AddOrder(order);

            var publisher = Publisher(account, listing, client);
            await publisher.StartAsync();
            // The three journaled batches plus the new Running snapshot.
            await WaitFor(() => _server.RelayedBatchesOf(listing).Count == 4);
            await publisher.StopAsync();

            // The first run's baseline, its order and its stop are replayed before the new baseline.
            var batches = _server.RelayedBatchesOf(listing);
            Assert.Equal(new[] { "Running", null, "Stopping", "Running", "Stopping" }, batches.Select(batch => (string)batch["snapshot"]?["publisherStatus"]?["state"]));
            Assert.Equal("Submit", (string)batches[1]["events"]![0]!["eventType"]);
            // The replayed batches keep the first run's session id; only the new baseline has the
            // new one.
            Assert.Equal(new[] { offline.PublisherSessionPublicId, offline.PublisherSessionPublicId, offline.PublisherSessionPublicId, publisher.PublisherSessionPublicId },
                batches.Take(4).Select(batch => (Guid)batch["publisherSessionPublicId"]));
            Assert.Empty(PendingInJournal(listing));
        }

        [Fact]
        public async Task Publish_AStoppedPublisher_StartsAgain_AndRelaysItsOrders()
        {
            // Shows that a publisher instance can start again after stopping.
            var listing = _server.AddListing("trend", "Trend agent", "1.0.0", RiskProfileJson);
            _server.AddEntitlement("seller", listing, canFollow: false, canPublish: true);
            var (client, _) = await Connected("a", "seller");
            var account = new Account { LocalId = "publisher-" + Guid.NewGuid().ToString("N") };

            var publisher = Publisher(account, listing, client);
            await publisher.StartAsync();
            await publisher.StopAsync();
            await publisher.StartAsync();
            account.AddOrder(new Order { Guid = "o-1", Instrument = new Instrument { Symbol = "ES" }, OrderAction = OrderAction.Buy, OrderType = OrderType.Limit, Quantity = 1, LimitPrice = 5000, OrderState = OrderState.Working });
            // Running, Stopping, Running, then the Submit at index 3.
            await WaitFor(() => _server.RelayedBatchesOf(listing).Count == 4);
            Assert.Equal("Submit", (string)_server.RelayedBatchesOf(listing)[3]["events"]![0]!["eventType"]);
            await publisher.StopAsync();
        }

        [Fact]
        public async Task Publish_ALegacyJournalWithASnapshotOnlyBatch_OpensInTheNewGeneration()
        {
            var listing = _server.AddListing("trend", "Trend agent", "1.0.0", RiskProfileJson);
            _server.AddEntitlement("seller", listing, canFollow: false, canPublish: true);
            var (client, _) = await Connected("a", "seller");
            // The real per-user journal location the publisher reads, not the test folder.
            var journal = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GalteVan", "Marketplace", "Publisher", $"{listing:N}.json");
            Directory.CreateDirectory(Path.GetDirectoryName(journal)!);
            var session = Guid.NewGuid();
            var observed = DateTimeOffset.UtcNow;
            // Written before journals had a listing version or generation id; the batch has no event list.
            File.WriteAllText(journal, new JsonObject
            {
                ["Pending"] = new JsonArray(new JsonObject
                {
                    ["BatchPublicId"] = Guid.NewGuid(), ["ListingPublicId"] = listing, ["ListingVersion"] = "1.0.0", ["PublisherSessionPublicId"] = session,
                    ["SentAtUtc"] = observed, ["Events"] = null,
                    ["Snapshot"] = new JsonObject { ["ListingPublicId"] = listing, ["ListingVersion"] = "1.0.0", ["PublisherSessionPublicId"] = session, ["ThroughSequence"] = 0, ["ObservedAtUtc"] = observed }
                })
            }.ToJsonString());

            // Only constructed, not started.
            var publisher = Publisher(new Account { LocalId = "publisher-" + Guid.NewGuid().ToString("N") }, listing, client);

            // Constructing is enough to migrate the journal: the legacy batch is kept.
            var pending = Assert.Single(PendingInJournal(listing))!;
            Assert.NotEqual(Guid.Empty, publisher.SourceGenerationPublicId);
            // The legacy snapshot is stamped with the publisher's new generation id.
            Assert.Equal(publisher.SourceGenerationPublicId, (Guid)pending["Snapshot"]!["SourceGenerationPublicId"]);
        }

        [Fact]
        public async Task Publish_V1Rules_AFlatStart_OneRolePerAccount_AndAnExactStrategySource()
        {
            var listing = _server.AddListing("trend", "Trend agent", "1.0.0", RiskProfileJson);
            var notMine = _server.AddListing("other", "Other agent", "1.0.0", RiskProfileJson);
            _server.AddEntitlement("seller", listing, canFollow: false, canPublish: true);
            _server.AddEntitlement("seller", notMine, canFollow: true, canPublish: false);
            var (client, _) = await Connected("a", "seller");
            var account = new Account { LocalId = "publisher-" + Guid.NewGuid().ToString("N") };
            var working = new Order { Guid = "w-1", Instrument = new Instrument { Symbol = "ES" }, OrderAction = OrderAction.Buy, OrderType = OrderType.Limit, Quantity = 1, LimitPrice = 10, OrderState = OrderState.Working };

            // A working order means the account is not flat.
            account.AddOrder(working);
            var notFlat = await Assert.ThrowsAsync<InvalidOperationException>(() => Publisher(account, listing, client).StartAsync());
            Assert.Contains("flat account", notFlat.Message);
            // Re-adding the order as Cancelled clears it, so the account is flat again.
            working.OrderState = OrderState.Cancelled;
            account.AddOrder(working);

            var copierLease = Guid.NewGuid();
            // An account held as a copier follower cannot publish.
            TradeOriginAccountRegistry.AcquireCopierFollowers(copierLease, new[] { account });
            await Assert.ThrowsAsync<InvalidOperationException>(() => Publisher(account, listing, client).StartAsync());
            // Releasing the lease gives the account back.
            TradeOriginAccountRegistry.ReleaseCopierFollowers(copierLease);

            // The server refuses publisher access for a listing the seller is not entitled to
            // publish.
            var refused = await Assert.ThrowsAsync<HttpRequestException>(() => Publisher(account, notMine, client).StartAsync());
            Assert.Equal(HttpStatusCode.Forbidden, refused.StatusCode);

            // The refused start gave the account back, so it can publish; while it does, it can be
            // neither a copier follower nor a second manual source.
            var publisher = Publisher(account, listing, client);
            await publisher.StartAsync();
            // While publishing, the account cannot be taken as a copier follower.
            Assert.Throws<InvalidOperationException>(() => TradeOriginAccountRegistry.AcquireCopierFollowers(Guid.NewGuid(), new[] { account }));
            var second = await Assert.ThrowsAsync<InvalidOperationException>(() => Publisher(account, listing, client).StartAsync());
            Assert.Contains("already publishing", second.Message);
            await publisher.StopAsync();

            // An automated source needs a pinned strategy instance, so this start is refused.
            var automated = new MarketplaceAgentPublisher(new Account { LocalId = "auto-" + Guid.NewGuid().ToString("N") }, listing, "1.0.0",
                MarketplaceAgentSourceType.AutomatedStrategy, ct => client.GetPublisherAccessAsync(listing, ct));
            var unpinned = await Assert.ThrowsAsync<InvalidOperationException>(() => automated.StartAsync());
            Assert.Contains("exact local strategy instance", unpinned.Message);
        }

        // ---- following ---------------------------------------------------------------------------

        [Fact]
        public async Task Follow_CopiesThePublishersOrdersScaled_ReportsHeartbeats_AndAStopCommandFlattens()
        {
            // Seller and buyer connected, the buyer's device registered, the package installed.
            var (listing, seller, buyer, item, package) = await FollowableListing();
            var entitlement = item.EntitlementPublicId;
            var venue = PaperVenue();
            var source = new Account { LocalId = "publisher-" + Guid.NewGuid().ToString("N") };
            // The real publisher; the seller relays through the server.
            var publisher = Publisher(source, listing, seller);
            await publisher.StartAsync();

            // The buyer's risk: multiplier 2, order 2, position 3, daily loss 500, all within the
            // seller's ceiling.
            var runtime = new MarketplaceFollowerRuntime(buyer, item, package, package.RiskProfile.CreateEffectiveRisk(2m, 2m, 3m, 500m), venue.Account.TradingDisplayName);
            await runtime.StartAsync();
            // The follower starts asynchronously, so the test polls its state.
            await WaitFor(() => runtime.State == MarketplaceFollowerRuntimeState.Running);

            var limit = new Order { Guid = "l-1", Instrument = new Instrument { Symbol = "ES" }, OrderAction = OrderAction.Buy, OrderType = OrderType.Limit, Quantity = 1, LimitPrice = 4990, OrderState = OrderState.Working };
            source.AddOrder(limit);
            // The copied order appears once the relay has delivered it.
            await WaitFor(() => venue.Working().Any(order => order.LimitPrice == 4990));
            var copied = Assert.Single(venue.Working());
            // The publisher's quantity 1 times multiplier 2 gives 2.
            Assert.Equal((OrderAction.Buy, 2d), (copied.OrderAction, copied.Quantity));
            // A price change is copied to the same order.
            limit.LimitPrice = 4995;
            source.AddOrder(limit);
            await WaitFor(() => venue.Working().Any(order => order.LimitPrice == 4995));

            // A market order the publisher reports filled is copied as a market order.
            source.AddOrder(new Order { Guid = "m-1", Instrument = new Instrument { Symbol = "ES" }, OrderAction = OrderAction.Buy, OrderType = OrderType.Market, Quantity = 1, FilledQuantity = 1, FillPrice = 5000, OrderState = OrderState.Filled });
            // The copied market order fills on the paper account.
            await WaitFor(() => venue.SignedPosition() == 2);
            // Heartbeats report the agent's position text.
            await WaitFor(() => _server.HeartbeatsOf(entitlement).Any(beat => (string)beat.Body["agentPosition"] == "ES +2"));

            // A command sent through the server for this entitlement.
            var stop = _server.AddCommand(entitlement, "Stop");
            // The follower acknowledges each command once.
            await WaitFor(() => _server.AcknowledgementsOf(entitlement).Count == 1);
            Assert.Equal((stop, "Applied"), (_server.AcknowledgementsOf(entitlement)[0].Sequence, _server.AcknowledgementsOf(entitlement)[0].Outcome));
            // Stop flattens the position and cancels working orders.
            await WaitFor(() => venue.SignedPosition() == 0 && !venue.Working().Any());
            // The heartbeat records the new desired state and the command sequence it applied.
            await WaitFor(() => _server.HeartbeatsOf(entitlement).Any(beat => beat.DesiredState == "Stopped" && beat.LastCommandSequence == stop));
            Assert.Equal(MarketplaceFollowerRuntimeState.Stopped, runtime.State);

            await runtime.StopAsync();
            await publisher.StopAsync();
            // The last heartbeat after StopAsync reports Stopped.
            Assert.Equal("Stopped", _server.HeartbeatsOf(entitlement)[^1].ObservedState);
        }

        [Fact]
        public async Task Follow_EntersOnlyFreshSignalsWithinTheRisk_BlocksOnAStalePublisher_AndFlattensWhenItIsGone()
        {
            var (listing, seller, buyer, item, package) = await FollowableListing();
            var venue = PaperVenue();
            // Composes batches by hand so event ages and snapshot ages can be set.
            var relay = new RelayPublisher(seller, listing);
            // An initial flat Running snapshot for the follower to start from.
            await relay.Send(snapshotAge: 0);
            var runtime = new MarketplaceFollowerRuntime(buyer, item, package, package.RiskProfile.CreateEffectiveRisk(2m, 2m, 3m, 500m), venue.Account.TradingDisplayName);
            await runtime.StartAsync();
            await WaitFor(() => runtime.State == MarketplaceFollowerRuntimeState.Running);

            // Only the last event passes. The others are too old, an unlisted instrument, over the
            // order limit after scaling, or an unsupported order type.
            await relay.Send(events: new[]
            {
                relay.Submit("stale", "ES", "Market", 1, age: 60),
                relay.Submit("unlisted", "CL", "Market", 1),
                relay.Submit("too-large", "ES", "Market", 2),
                relay.Submit("stop-order", "ES", "StopMarket", 1),
                relay.Submit("entry", "ES", "Market", 1)
            });
            // The accepted entry, 1 * 2, gives a position of 2.
            await WaitFor(() => venue.SignedPosition() == 2);
            // The position limit is 3: another 2 would make 4.
            await relay.Send(events: new[] { relay.Submit("over-position", "ES", "Market", 1) });

            // The publisher's last heartbeat is older than the entry block: entries wait.
            await relay.Send(snapshotAge: 50, events: new[] { relay.Submit("blocked", "ES", "Limit", 0.5m, limit: 4000) });
            await WaitFor(() => runtime.State == MarketplaceFollowerRuntimeState.EntryBlocked);
            Assert.Equal(2, venue.SignedPosition());
            // The held limit order is never placed.
            Assert.Empty(venue.Working());

            // Past the flatten time the follower flattens the agent's position and stops.
            await relay.Send(snapshotAge: 100);
            await WaitFor(() => runtime.State == MarketplaceFollowerRuntimeState.SafetyStopped);
            // The agent's position is flattened by the safety stop.
            await WaitFor(() => venue.SignedPosition() == 0);
            await runtime.StopAsync();
        }

        [Fact]
        public async Task Follow_V1Start_NeedsAFlatIsolatedAccount_HeldByOneFollower_AndAnActiveAccount()
        {
            var (_, _, buyer, item, package) = await FollowableListing();
            // Risk 1, 1, 1, 100, within the ceiling.
            var risk = package.RiskProfile.CreateEffectiveRisk(1m, 1m, 1m, 100m);
            var venue = PaperVenue();

            // An account name that no session account has.
            var unknown = new MarketplaceFollowerRuntime(buyer, item, package, risk, "No such account");
            await Assert.ThrowsAsync<InvalidOperationException>(() => unknown.StartAsync());
            // A failed start leaves the runtime Faulted.
            Assert.Equal(MarketplaceFollowerRuntimeState.Faulted, unknown.State);

            var first = new MarketplaceFollowerRuntime(buyer, item, package, risk, venue.Account.TradingDisplayName);
            await first.StartAsync();
            // One follower per account.
            var second = await Assert.ThrowsAsync<InvalidOperationException>(() =>
                new MarketplaceFollowerRuntime(buyer, item, package, risk, venue.Account.TradingDisplayName).StartAsync());
            Assert.Contains("already controlled", second.Message);
            // Stopping releases the account.
            await first.StopAsync();

            // A position opened outside the agent.
            await venue.Account.SubmitPreparedOrderAsync(new Order { OrderAction = OrderAction.Buy, OrderType = OrderType.Market, Quantity = 1 }, venue.Instrument);
            var notFlat = await Assert.ThrowsAsync<InvalidOperationException>(() =>
                new MarketplaceFollowerRuntime(buyer, item, package, risk, venue.Account.TradingDisplayName).StartAsync());
            // The account must be flat and isolated.
            Assert.Contains("flat, isolated", notFlat.Message);
            // An item without follow rights fails in the constructor, before any start.
            Assert.Throws<InvalidOperationException>(() => new MarketplaceFollowerRuntime(buyer, item with { CanFollow = false }, package, risk, venue.Account.TradingDisplayName));
        }

        [Fact]
        public void FollowerCheckpoint_KeepsItsCursorPerGeneration_AndRefusesACursorItCannotTrust()
        {
            var path = Path.Combine(_folder, "follower.checkpoint");
            var listing = Guid.NewGuid();
            var generation = Guid.NewGuid();
            // The checkpoint is keyed by listing, version and account, and stored at the path.
            var checkpoint = new MarketplaceFollowerCheckpoint(listing, "1.0.0", "account", path);
            // The cursor is set to 4 for the generation.
            checkpoint.ReplaceGeneration(generation, 4);
            checkpoint.Advance(7, generation);
            // A lower sequence does not move the cursor back.
            checkpoint.Advance(5, generation);
            // Advancing under a different generation is refused.
            Assert.Throws<InvalidOperationException>(() => checkpoint.Advance(8, Guid.NewGuid()));

            // The stored generation and cursor survive reopening.
            var reopened = new MarketplaceFollowerCheckpoint(listing, "1.0.0", "account", path);
            Assert.Equal((generation, 7L), (reopened.SourceGenerationPublicId, reopened.LastSequence));
            // Another listing version starts over.
            Assert.Equal(0, new MarketplaceFollowerCheckpoint(listing, "2.0.0", "account", path).LastSequence);

            // A bare number in the file is accepted without a generation.
            File.WriteAllText(path, "12");
            Assert.Equal(Guid.Empty, new MarketplaceFollowerCheckpoint(listing, "2.0.0", "account", path).SourceGenerationPublicId);
            // A cursor with no generation is refused.
            File.WriteAllText(path, "{\"listingVersion\":\"2.0.0\",\"lastSequence\":3}");
            Assert.Throws<InvalidOperationException>(() => new MarketplaceFollowerCheckpoint(listing, "2.0.0", "account", path));
            // Malformed JSON is refused.
            File.WriteAllText(path, "{");
            Assert.Throws<InvalidOperationException>(() => new MarketplaceFollowerCheckpoint(listing, "2.0.0", "account", path));
        }

        // ---- buyer risk and agent performance ------------------------------------------------------

        [Fact]
        public void BuyerRisk_StaysWithinTheSellersSignedCeiling()
        {
            // The seller's signed ceiling parsed from RiskProfileJson.
            var seller = SellerProfile();

            // All values within the ceiling, and the seller's times are carried over.
            var risk = seller.CreateEffectiveRisk(1.5m, 2m, 3m, 400m);
            Assert.Equal(new MarketplaceEffectiveRisk(1.5m, 2m, 3m, 400m, 30, 45, 90), risk);
            // Each refused call breaks one limit: multiplier, order size, position, daily loss, or
            // a zero multiplier.
            Assert.Throws<InvalidOperationException>(() => seller.CreateEffectiveRisk(2.5m, 2m, 3m, 400m));
            Assert.Throws<InvalidOperationException>(() => seller.CreateEffectiveRisk(1m, 3m, 3m, 400m));
            Assert.Throws<InvalidOperationException>(() => seller.CreateEffectiveRisk(1m, 2m, 4m, 400m));
            Assert.Throws<InvalidOperationException>(() => seller.CreateEffectiveRisk(1m, 2m, 3m, 600m));
            Assert.Throws<InvalidOperationException>(() => seller.CreateEffectiveRisk(0m, 2m, 3m, 400m));
            // A seller daily loss of zero sets no ceiling on the buyer's.
            Assert.Equal(10_000m, (seller with { MaximumDailyLoss = 0m }).CreateEffectiveRisk(1m, 1m, 1m, 10_000m).MaximumDailyLoss);
            // An invalid seller profile gives no effective risk at all.
            Assert.Throws<InvalidOperationException>(() => (seller with { FlattenOnStop = false }).CreateEffectiveRisk(1m, 1m, 1m, 1m));
        }

        [Theory]
        [InlineData("flatten on stop off")]
        [InlineData("flatten not after entry block")]
        [InlineData("entry block past 45s")]
        [InlineData("entry block before signal age")]
        [InlineData("instruments unsorted")]
        [InlineData("instrument lower case")]
        [InlineData("order types repeated")]
        [InlineData("default multiplier over maximum")]
        [InlineData("order larger than position")]
        [InlineData("display name untrimmed")]
        public void SellerProfile_BreakingAV1Rule_IsInvalid(string broken)
        {
            // The base profile is valid; each case changes one field.
            var seller = SellerProfile();
            var profile = broken switch
            {
                "flatten on stop off" => seller with { FlattenOnStop = false },
                "flatten not after entry block" => seller with { PublisherEntryBlockSeconds = 30, PublisherFlattenSeconds = 30 },
                "entry block past 45s" => seller with { MaximumSignalAgeSeconds = 46, PublisherEntryBlockSeconds = 46 },
                "entry block before signal age" => seller with { MaximumSignalAgeSeconds = 40, PublisherEntryBlockSeconds = 35 },
                "instruments unsorted" => seller with { SupportedInstruments = new[] { "NQ", "ES" } },
                "instrument lower case" => seller with { SupportedInstruments = new[] { "es" } },
                "order types repeated" => seller with { SupportedOrderTypes = new[] { MarketplaceAgentOrderType.Market, MarketplaceAgentOrderType.Market } },
                "default multiplier over maximum" => seller with { DefaultQuantityMultiplier = 3m },
                "order larger than position" => seller with { MaximumOrderQuantity = 4m },
                _ => seller with { DisplayName = " Trend agent" }
            };

            // The base profile must validate, so the failure below comes from the changed field.
            seller.Validate();
            Assert.Throws<InvalidOperationException>(profile.Validate);
        }

        [Fact]
        public void AgentPerformance_CountsOnlyTheAgentsFills_RealizesOnClose_AndSurvivesARestart()
        {
            var account = new Account { LocalId = "follower-" + Guid.NewGuid().ToString("N") };
            var ledger = Path.Combine(_folder, "performance.json");
            // Only fills owned by "agent-1" are counted; the ledger is the file at this path.
            var tracker = new MarketplaceAgentPerformanceTracker(account, "agent-1", ledger);
            var changes = 0;
            // Counts snapshot changes.
            tracker.Changed += (_, _) => changes++;

            account.AddOrder(Filled("b-1", "agent-1", OrderAction.Buy, 2, 100, fee: 1));
            // A manual fill, not counted.
            account.AddOrder(Filled("m-1", null, OrderAction.Buy, 5, 90, fee: 0));
            account.AddOrder(Filled("s-1", "agent-1", OrderAction.Sell, 3, 105, fee: 0.5));
            // A repeated fill report adds nothing.
            account.AddOrder(Filled("s-1", "agent-1", OrderAction.Sell, 3, 105, fee: 0.5));

            // Long 2 at 100, sold 3 at 105: 5 points on 2 contracts at 50 a point, less 1.5 in fees,
            // and short 1 left.
            var snapshot = tracker.Snapshot;
            Assert.Equal((498.5m, "ES -1", true, true), (snapshot.DailyRealizedPnl, snapshot.PositionText, snapshot.HasOpenPosition, snapshot.IsReliable));
            Assert.Equal(-1m, tracker.OwnedPositionQuantities["ES"]);
            // No broker position backs the ledger, so unrealized profit is unknown.
            Assert.Null(snapshot.UnrealizedPnl);
            // Two changes, one per counted fill.
            Assert.Equal(2, changes);
            // Disposing releases the ledger before reopening.
            tracker.Dispose();

            // Reads the same ledger on restart.
            var restarted = new MarketplaceAgentPerformanceTracker(account, "agent-1", ledger);
            Assert.Equal(tracker.Snapshot, restarted.Snapshot);
            // Covers the short 1 at 110: -5 * 50 = -250 → 248.5.
            account.AddOrder(Filled("c-1", "agent-1", OrderAction.BuyToCover, 1, 110, fee: 0));
            // Flat makes unrealized PnL 0 rather than unknown.
            Assert.Equal((248.5m, "Flat", 0m), (restarted.Snapshot.DailyRealizedPnl, restarted.Snapshot.PositionText, restarted.Snapshot.UnrealizedPnl));
            restarted.Dispose();

            // A malformed ledger is refused.
            File.WriteAllText(ledger, "{");
            var unreadable = Assert.Throws<InvalidOperationException>(() => new MarketplaceAgentPerformanceTracker(account, "agent-1", ledger));
            Assert.Contains("daily-loss history", unreadable.Message);
        }

        [Fact]
        public void AgentPerformance_BooksAFillWhosePriceComesLater_AndIgnoresAStaleLowerFill()
        {
            var account = new Account { LocalId = "follower-" + Guid.NewGuid().ToString("N") };
            using var tracker = new MarketplaceAgentPerformanceTracker(account, "agent-1", Path.Combine(_folder, "performance.json"));

            // A fill with no price is not booked yet.
            account.AddOrder(Filled("b-1", "agent-1", OrderAction.Buy, 2, 0, fee: 0));
            // Booked once the price arrives.
            account.AddOrder(Filled("b-1", "agent-1", OrderAction.Buy, 2, 100, fee: 0));
            account.AddOrder(Filled("s-1", "agent-1", OrderAction.Sell, 2, 105, fee: 0));
            // A late report of the order's earlier, smaller fill, then the full fill again.
            account.AddOrder(Filled("s-1", "agent-1", OrderAction.Sell, 1, 105, fee: 0));
            account.AddOrder(Filled("s-1", "agent-1", OrderAction.Sell, 2, 105, fee: 0));

            // 5 points * 2 contracts * 50 = 500, and the late smaller fill changes nothing.
            Assert.Equal((500m, "Flat"), (tracker.Snapshot.DailyRealizedPnl, tracker.Snapshot.PositionText));
        }

        // ---- helpers -------------------------------------------------------------------------------

        /// <summary>
        /// A listing a seller publishes and a buyer follows: both connected, the buyer's device
        /// registered, its package downloaded and installed.
        /// </summary>
        private async Task<(Guid Listing, MarketplacePlatformClient Seller, MarketplacePlatformClient Buyer, MarketplaceAgentLibraryItem Item, MarketplaceInstalledAgentPackage Package)> FollowableListing()
        {
            // The same listing is entitled to both the seller and the buyer.
            var listing = _server.AddListing("trend", "Trend agent", "1.0.0", RiskProfileJson);
            _server.AddEntitlement("seller", listing, canFollow: false, canPublish: true);
            _server.AddEntitlement("buyer", listing, canFollow: true, canPublish: false);
            var (seller, _) = await Connected("seller", "seller");
            var (buyer, _) = await Connected("buyer", "buyer");
            var item = Assert.Single(await buyer.GetLibraryAsync());
            await buyer.RegisterDeviceAsync(listing);
            var package = MarketplaceAgentPackageInstaller.Install(await buyer.DownloadAgentPackageAsync(item), item, await buyer.GetSigningKeysAsync());
            return (listing, seller, buyer, item, package);
        }

        /// <summary>
        /// A connected paper connection of the session with its local paper account, trading ES at
        /// 5000 from the feed; removed from the session when the test ends.
        /// </summary>
        private Venue PaperVenue()
        {
            // An Id unique across tests.
            var id = Interlocked.Increment(ref _nextConnectionId);
            // A feed from the trade copier tests sets the price.
            var feed = new TradeCopierTests.FakeClient();
            var connection = new TradeCopierTests.TestConnection(broker: false) { Id = id, Name = "Marketplace follower " + id, DataProvider = "Test", Client = feed };
            // The session is process-wide; DisposeAsync removes the connection.
            Session.Instance.ConfiguredConnections.Add(connection);
            connection.Connect();
            // The paper account the session created for this connection.
            var venue = new Venue(connection, Session.Instance.Accounts.Single(account => ReferenceEquals(account.Connection, connection)),
                new Instrument { Symbol = "ES", ConnectionId = id });
            // The instrument key is the connection id and symbol.
            Session.Instance.Instruments.TryAdd($"{id}:ES", venue.Instrument);
            // ES priced at 5000 so market orders fill.
            feed.SetPrice("ES", 5000);
            _venues.Add(venue);
            return venue;
        }

        /// <summary>
        /// A manual publisher at version 1.0.0 that gets relay access from the client.
        /// </summary>
        private static MarketplaceAgentPublisher Publisher(Account account, Guid listing, MarketplacePlatformClient client) =>
            new(account, listing, "1.0.0", MarketplaceAgentSourceType.ManualTrader, ct => client.GetPublisherAccessAsync(listing, ct));

        /// <summary>The batches a publisher's journal still holds for the listing.</summary>
        private static JsonArray PendingInJournal(Guid listing) => JsonNode.Parse(File.ReadAllText(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GalteVan", "Marketplace", "Publisher", $"{listing:N}.json")))!["Pending"]!.AsArray();

        /// <summary>
        /// Uses the web defaults so the camelCase JSON names bind.
        /// </summary>
        private static MarketplacePortableRiskProfile SellerProfile() =>
            JsonSerializer.Deserialize<MarketplacePortableRiskProfile>(RiskProfileJson, new JsonSerializerOptions(JsonSerializerDefaults.Web))!;

        /// <summary>
        /// A fully filled market order on ES owned by the given strategy.
        /// </summary>
        private static Order Filled(string id, string owner, OrderAction action, double quantity, double price, double fee) => new()
        {
            Guid = id,
            StrategyOwnerId = owner,
            Instrument = new Instrument { Symbol = "ES" },
            OrderAction = action,
            OrderType = OrderType.Market,
            Quantity = quantity,
            FilledQuantity = quantity,
            FillPrice = price,
            Fee = fee,
            OrderState = OrderState.Filled,
            OrderFillDate = DateTime.UtcNow
        };

        /// <summary>
        /// Polls every 20 ms until the condition holds or 10 s pass.
        /// </summary>
        private static async Task WaitFor(Func<bool> condition, int timeoutMs = 10000)
        {
            var deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            while (!condition())
            {
                // Fails the test once the deadline passes.
                Assert.True(DateTime.UtcNow < deadline, "The expected state was not reached in time.");
                await Task.Delay(20);
            }
        }

        private (MarketplacePlatformClient Client, MarketplaceConnectionStore Store) NewDevice(string name)
        {
            // One connection file per device.
            var store = new MarketplaceConnectionStore(Path.Combine(_folder, name + ".json"));
            var client = new MarketplacePlatformClient(MarketplaceSignIn.PlatformBaseUri, store);
            // Tracked for disposal.
            _clients.Add(client);
            return (client, store);
        }

        private async Task<(MarketplacePlatformClient Client, MarketplaceConnectionStore Store)> Connected(string name, string user = "buyer")
        {
            var device = NewDevice(name);
            // The sign-in page acts as this user.
            _server.SignInBrowserAs(user);
            await MarketplaceSignIn.ConnectAsync(device.Client, MarketplaceSignIn.PlatformBaseUri, Browse);
            return device;
        }

        /// <summary>
        /// Plays the sign-in host: follows the sign-in page's redirects until the flow takes the
        /// address as its callback.
        /// </summary>
        private static async Task<Uri> Browse(MarketplaceAuthorizationFlow flow, CancellationToken cancellationToken)
        {
            // Redirects are not followed, so each hop can be checked as a callback.
            using var http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
            var address = flow.AuthorizationUri;
            // Follows at most 5 redirects.
            for (var hop = 0; hop < 5 && !flow.TryReadCallback(address, out _, out _); hop++)
            {
                using var response = await http.GetAsync(address, cancellationToken);
                // A response without a Location header ends the sign-in.
                address = response.Headers.Location ?? throw new InvalidOperationException($"The sign-in page answered {(int)response.StatusCode}.");
            }

            return address;
        }

        /// <summary>The downloaded files of a listing (its folder under the local application data).</summary>
        private static IEnumerable<string> FilesOf(Guid listing, string pattern)
        {
            // The listing's download folder in the local application data.
            var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "GalteVan", "Marketplace", "Packages", listing.ToString("N"));
            // Empty when the folder does not exist.
            return Directory.Exists(folder) ? Directory.EnumerateFiles(folder, pattern) : [];
        }

        private sealed record Venue(TradeCopierTests.TestConnection Connection, Account Account, Instrument Instrument)
        {
            /// <summary>
            /// Orders in the Working state.
            /// </summary>
            public List<Order> Working() => Account.GetOrdersSnapshot().Where(order => order.OrderState == OrderState.Working).ToList();

            /// <summary>
            /// Shorts count negative.
            /// </summary>
            public double SignedPosition() => Account.GetPositionsSnapshot()
                .Sum(position => position.MarketPosition == MarketPosition.Short ? -position.Quantity : position.Quantity);
        }

        /// <summary>Plays a publisher on the relay with the batches a test composes (event times included).</summary>
        private sealed class RelayPublisher(MarketplacePlatformClient seller, Guid listing)
        {
            /// <summary>
            /// One generation and one session for all the batches this publisher sends.
            /// </summary>
            private readonly Guid _generation = Guid.NewGuid();
            private readonly Guid _session = Guid.NewGuid();
            /// <summary>
            /// Increases with each composed event.
            /// </summary>
            private long _sequence;

            public JsonObject Submit(string id, string instrument, string orderType, decimal quantity, int age = 0, decimal? limit = null)
            {
                // Backdates the event by its age in seconds.
                var observed = DateTimeOffset.UtcNow.AddSeconds(-age);
                // A Buy event; the stop price is set only for StopMarket, and it expires 30 s
                // after it was observed.
                return new JsonObject
                {
                    ["eventPublicId"] = Guid.NewGuid(), ["listingPublicId"] = listing, ["listingVersion"] = "1.0.0",
                    ["sourceGenerationPublicId"] = _generation, ["publisherSessionPublicId"] = _session, ["sourceType"] = "ManualTrader",
                    ["sequence"] = ++_sequence, ["eventType"] = "Submit", ["sourceOrderId"] = id, ["instrument"] = instrument, ["side"] = "Buy",
                    ["orderType"] = orderType, ["quantity"] = quantity, ["limitPrice"] = limit, ["stopPrice"] = orderType == "StopMarket" ? 5100m : null,
                    ["observedAtUtc"] = observed, ["expiresAtUtc"] = observed.AddSeconds(30)
                };
            }

            /// <summary>One batch of the events, with a flat running snapshot observed snapshotAge seconds ago when given.</summary>
            public async Task Send(int? snapshotAge = null, JsonObject[] events = null)
            {
                // Batch header with its events.
                var batch = new JsonObject
                {
                    ["batchPublicId"] = Guid.NewGuid(), ["listingPublicId"] = listing, ["listingVersion"] = "1.0.0",
                    ["sourceGenerationPublicId"] = _generation, ["publisherSessionPublicId"] = _session, ["sentAtUtc"] = DateTimeOffset.UtcNow,
                    ["events"] = new JsonArray((events ?? []).Select(item => (JsonNode)item).ToArray())
                };
                // A snapshot is added only when an age is given.
                if (snapshotAge is { } age)
                {
                    var status = new JsonObject
                    {
                        ["listingPublicId"] = listing, ["listingVersion"] = "1.0.0", ["sourceGenerationPublicId"] = _generation,
                        ["publisherSessionPublicId"] = _session, ["state"] = "Running", ["canAcceptEntries"] = true,
                        ["observedAtUtc"] = DateTimeOffset.UtcNow.AddSeconds(-age)
                    };
                    // A flat snapshot through the last sequence.
                    batch["snapshot"] = new JsonObject
                    {
                        ["listingPublicId"] = listing, ["listingVersion"] = "1.0.0", ["sourceGenerationPublicId"] = _generation,
                        ["publisherSessionPublicId"] = _session, ["throughSequence"] = _sequence, ["observedAtUtc"] = status["observedAtUtc"]!.DeepClone(),
                        ["workingOrders"] = new JsonArray(), ["positions"] = new JsonArray(), ["publisherStatus"] = status
                    };
                }

                // Gets relay access as the seller.
                var access = await seller.GetPublisherAccessAsync(listing);
                using var http = new HttpClient();
                // Posts the batch with the access token.
                using var request = new HttpRequestMessage(HttpMethod.Post, access.RelayIngestUrl) { Content = new StringContent(batch.ToJsonString(), Encoding.UTF8, "application/json") };
                request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", access.AccessToken);
                (await http.SendAsync(request)).EnsureSuccessStatusCode();
            }
        }
    }
}
