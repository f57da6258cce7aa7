using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using GalteVan.Core.Marketplace;

namespace GalteVan
{
    /// <summary>
    /// The host of the marketplace sign-in: a browser on the flow's authorization address. The
    /// first address the flow takes as its callback (MarketplaceAuthorizationFlow.TryReadCallback)
    /// is not loaded: it ends the sign-in and is handed back; closing the window gives null.
    /// </summary>
    internal sealed class MarketplaceSignInWindow : Window
    {
        private readonly MarketplaceAuthorizationFlow _flow;
        private readonly TaskCompletionSource<Uri> _callback = new TaskCompletionSource<Uri>();

        private MarketplaceSignInWindow(MarketplaceAuthorizationFlow flow)
        {
            _flow = flow;
            Title = "Connect GalteVan to the marketplace";
            Width = 520;
            Height = 720;
            var browser = new WebBrowser();
            // Navigating sees the redirect to the callback address; Navigated catches it where the
            // browser reports a server redirect only once it has followed it.
            browser.Navigating += (_, e) => e.Cancel = TryComplete(e.Uri);
            browser.Navigated += (_, e) => TryComplete(e.Uri);
            Content = browser;
            Loaded += (_, _) => browser.Navigate(flow.AuthorizationUri);
            Closed += (_, _) => _callback.TrySetResult(null);
        }

        public static Task<Uri> ShowAsync(Window owner, MarketplaceAuthorizationFlow flow)
        {
            var window = new MarketplaceSignInWindow(flow) { Owner = owner };
            window.Show();
            return window._callback.Task;
        }

        private bool TryComplete(Uri uri)
        {
            if (uri == null || !_flow.TryReadCallback(uri, out _, out _))
                return false;

            _callback.TrySetResult(uri);
            Dispatcher.BeginInvoke(new Action(Close));
            return true;
        }
    }
}
