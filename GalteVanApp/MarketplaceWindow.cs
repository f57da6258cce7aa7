/*
 * Drives the marketplace platform from one window of command buttons above a list of owned agents.
 * Every button runs an async action through AddButton, which turns any exception, including the
 * one thrown when no agent is selected, into an error dialog. Publishers and followers are kept
 * per listing id in two dictionaries, so each toggle button works both ways: an entry that is
 * present is disposed and removed, and an absent one is created, started and stored. StopAllAsync
 * disposes all of them together with the client.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using GalteVan.Core.Classes;
using GalteVan.Core.Controllers;
using GalteVan.Core.Helpers;
using GalteVan.Core.Market;
using GalteVan.Core.Marketplace;
using GalteVan.Core.Marketplace.Contracts;
using GalteVan.Core.Marketplace.Packages;
using MahApps.Metro.Controls;

namespace GalteVan
{
    /// <summary>
    /// The marketplace: connect this desktop (sign-in in MarketplaceSignInWindow) or disconnect it,
    /// the library of owned agents, and for the selected agent: register this device, download its
    /// package and guide, publish it from an account or follow it on one. Closing only hides the
    /// window, so publishers and followers go on until stopped here or the program ends.
    /// </summary>
    public sealed class MarketplaceWindow : MetroWindow
    {
        /// <summary>
        /// Keyed by ListingPublicId, so one agent has at most one running publisher; an entry is
        /// stored only after StartAsync has returned.
        /// </summary>
        private readonly Dictionary<Guid, MarketplaceAgentPublisher> _publishers = new Dictionary<Guid, MarketplaceAgentPublisher>();
        /// <summary>
        /// The same rule holds for followers: at most one per listing, stored only once started.
        /// </summary>
        private readonly Dictionary<Guid, MarketplaceFollowerRuntime> _followers = new Dictionary<Guid, MarketplaceFollowerRuntime>();
        private readonly ListBox _library = new ListBox();
        private MarketplacePlatformClient _client;

        public MarketplaceWindow()
        {
            Title = "Marketplace";
            Width = 640;
            Height = 480;
            var commands = new WrapPanel { Margin = new Thickness(4) };
            AddButton(commands, "Connect...", Connect);
            AddButton(commands, "Disconnect", Disconnect);
            AddButton(commands, "Refresh library", RefreshLibrary);
            AddButton(commands, "Register this device", Register);
            AddButton(commands, "Download package and guide", Download);
            AddButton(commands, "Publish / stop...", TogglePublish);
            AddButton(commands, "Follow / stop...", ToggleFollow);
            var layout = new DockPanel();
            DockPanel.SetDock(commands, Dock.Top);
            layout.Children.Add(commands);
            layout.Children.Add(_library);
            Content = layout;
        }

        /// <summary>The client of the platform address in the settings, made on first use.</summary>
        private MarketplacePlatformClient Client => _client ??= new MarketplacePlatformClient(MarketplaceSignIn.PlatformBaseUri);

        /// <summary>
        /// Throwing here aborts the command before any platform call, and AddButton shows the
        /// message.
        /// </summary>
        private MarketplaceAgentLibraryItem Selected => _library.SelectedItem as MarketplaceAgentLibraryItem
            ?? throw new InvalidOperationException("Select an agent of the library first.");

        /// <summary>Stops every publisher and follower (followers flatten what the agent holds).</summary>
        public async Task StopAllAsync()
        {
            // Publishers are disposed before followers, one at a time, and both maps are cleared
            // only after every disposal has finished.
            foreach (var publisher in _publishers.Values)
                await publisher.DisposeAsync();
            foreach (var follower in _followers.Values)
                await follower.DisposeAsync();
            _publishers.Clear();
            _followers.Clear();
            _client?.Dispose();
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            // Cancelling the close keeps this instance and its two dictionaries, which hold the
            // running publishers and followers.
            e.Cancel = true;
            Hide();
        }

        private async Task Connect()
        {
            // The sign-in flow is shown in MarketplaceSignInWindow over this window; the library
            // is refreshed only if ConnectAsync completes without throwing.
            await MarketplaceSignIn.ConnectAsync(Client, MarketplaceSignIn.PlatformBaseUri, (flow, _) => MarketplaceSignInWindow.ShowAsync(this, flow));
            LogController.Print("Marketplace: this desktop is connected.");
            await RefreshLibrary();
        }

        private Task Disconnect()
        {
            // Only the list is emptied; publishers and followers that are already running are left
            // alone.
            Client.Disconnect();
            _library.ItemsSource = null;
            LogController.Print("Marketplace: this desktop is disconnected.");
            return Task.CompletedTask;
        }

        private async Task RefreshLibrary()
        {
            _library.ItemsSource = await Client.GetLibraryAsync();
        }

        private async Task Register()
        {
            var registration = await Client.RegisterDeviceAsync(Selected.ListingPublicId);
            LogController.Print($"Marketplace: device {registration.Label} {(registration.AlreadyRegistered ? "was already" : "is now")} registered for {Selected.Title}.");
        }

        private async Task Download()
        {
            var agent = Selected;
            var package = await Install(agent);
            // Install runs first so the package is in place; a null guide path just ends the log
            // line with a full stop.
            var guide = await Client.DownloadLlmGuideAsync(agent);
            LogController.Print($"Marketplace: {agent.Title} {package.Manifest.ListingVersion} installed at {package.PackagePath}" +
                                (guide == null ? "." : $"; its LLM guide is at {guide}."));
        }

        private async Task TogglePublish()
        {
            var agent = Selected;
            // Remove both tests for and takes the running publisher, so a second click on the same
            // agent stops it.
            if (_publishers.Remove(agent.ListingPublicId, out var running))
            {
                await running.DisposeAsync();
                return;
            }

            var account = await AskAccount($"Account whose manual orders publish {agent.Title}");
            if (account == null)
                return;
            // The publisher is handed a callback that asks the client for publisher access on this
            // listing, passing the publisher's own cancellation token.
            var publisher = new MarketplaceAgentPublisher(account, agent.ListingPublicId, agent.ListingVersion, MarketplaceAgentSourceType.ManualTrader,
                cancellationToken => Client.GetPublisherAccessAsync(agent.ListingPublicId, cancellationToken));
            publisher.StatusChanged += (_, status) => LogController.Print($"Marketplace publisher {agent.Title}: {status}");
            await publisher.StartAsync();
            _publishers[agent.ListingPublicId] = publisher;
        }

        private async Task ToggleFollow()
        {
            var agent = Selected;
            if (_followers.Remove(agent.ListingPublicId, out var running))
            {
                await running.DisposeAsync();
                return;
            }

            // The package is installed before the prompts, because its risk profile supplies the
            // default and the maximum multiplier that are shown.
            var package = await Install(agent);
            var profile = package.RiskProfile;
            var multiplierText = await DialogHelper.ShowInput($"Quantity multiplier (at most {profile.MaximumQuantityMultiplier})", "Follow " + agent.Title,
                profile.DefaultQuantityMultiplier.ToString(CultureInfo.InvariantCulture));
            // Cancelling the multiplier prompt skips the account prompt, and a cancel at either
            // prompt ends the command with nothing started.
            var account = multiplierText == null ? null : await AskAccount($"Account that follows {agent.Title}");
            if (account == null)
                return;
            // The multiplier is parsed with the invariant culture, matching its default text, so
            // 1.5 parses, while text that isn't a number throws and is reported by AddButton. The
            // order, position and daily loss limits come unchanged from the profile.
            var risk = profile.CreateEffectiveRisk(decimal.Parse(multiplierText, CultureInfo.InvariantCulture), profile.MaximumOrderQuantity,
                profile.MaximumAbsolutePosition, profile.MaximumDailyLoss);
            var follower = new MarketplaceFollowerRuntime(Client, agent, package, risk, account.TradingDisplayName);
            follower.StatusChanged += (_, status) => LogController.Print($"Marketplace follower {agent.Title}: {status}");
            await follower.StartAsync();
            _followers[agent.ListingPublicId] = follower;
        }

        private async Task<MarketplaceInstalledAgentPackage> Install(MarketplaceAgentLibraryItem agent)
        {
            var path = await Client.DownloadAgentPackageAsync(agent);
            // The downloaded package is installed with signing keys fetched from the platform on
            // each call.
            return MarketplaceAgentPackageInstaller.Install(path, agent, await Client.GetSigningKeysAsync());
        }

        private static async Task<Account> AskAccount(string message)
        {
            // Only active accounts are offered and matched; the typed name is trimmed and compared
            // ignoring case, and a name that matches none throws.
            var accounts = Session.Instance.Accounts.Where(account => account.IsActive).ToList();
            var name = await DialogHelper.ShowInput(message + ": " + string.Join(", ", accounts.Select(account => account.TradingDisplayName)), "Marketplace");
            // A cancelled prompt returns null, which the callers treat as stop without error.
            if (name == null)
                return null;
            return accounts.FirstOrDefault(account => string.Equals(account.TradingDisplayName, name.Trim(), StringComparison.OrdinalIgnoreCase))
                ?? throw new InvalidOperationException($"No active account is named {name}.");
        }

        private static void AddButton(Panel panel, string text, Func<Task> action)
        {
            var button = new Button { Content = text, Margin = new Thickness(2), Padding = new Thickness(6, 2, 6, 2) };
            button.Click += async (_, _) =>
            {
                try
                {
                    await action();
                }
                catch (Exception exception)
                {
                    await DialogHelper.ShowError("Marketplace: " + exception.Message);
                }
            };
            panel.Children.Add(button);
        }
    }
}
