/*
 * Shows the progress of linking a wallet to Hyperliquid over WalletConnect, or of a native
 * Arbitrum USDC deposit, in a window whose flow is fixed by the constructor's flow argument. A
 * controller drives it through the public Set methods, which may be called from any thread; each
 * one is marshalled onto the window's dispatcher before it touches controls. Three step rows
 * (connect, builder, agent) each have a dot and a caption that SetStep recolours, and the deposit
 * flow reuses the builder and agent rows as its transfer and submission steps.
 * PromptForFundingAmountAsync returns a task that the funding buttons, the Close button or closing
 * the window complete through one shared completion field.
 */
using MahApps.Metro.Controls;
using System;
using System.Globalization;
using System.Threading.Tasks;

namespace GalteVan.Core.DataProviders.Hyperliquid
{
    public partial class HyperliquidWalletConnectWindow : MetroWindow, IHyperliquidWalletConnectView
    {
        /// <summary>
        /// Set once in the constructor from the flow argument. It selects the texts, and which step
        /// rows are used, for the whole life of the window.
        /// </summary>
        private readonly bool _isDepositFlow;
        /// <summary>
        /// Holds the task source of the funding prompt that is still open, and is null otherwise.
        /// It is set on the UI thread and cleared by CompleteFundingPrompt, so a prompt is answered
        /// at most once.
        /// </summary>
        private TaskCompletionSource<decimal?> _fundingPromptCompletion;
        /// <summary>
        /// The lower bound enforced by ConfirmFundingAmount and the default amount shown in the
        /// prompt. The error text in ConfirmFundingAmount repeats this value, so the two must
        /// change together.
        /// </summary>
        private static readonly decimal MinimumDepositUsdc = 5m;
        /// <summary>
        /// Idle is the fallback style in SetStep. Pending and Complete get the same brushes, so
        /// only the caption text tells them apart.
        /// </summary>
        private enum StepState { Idle, Pending, Complete, Skipped, Error }

        public HyperliquidWalletConnectWindow(
            string walletConnectUri,
            string networkName,
            bool builderConfigured,
            string flow = "connect")
        {
            InitializeComponent();
            // Subscribed first, so closing the window by any route resolves an open funding prompt
            // with null and the awaiting caller is not left waiting.
            Closed += (sender, e) => CompleteFundingPrompt(null);

            // Any flow string other than "deposit", in any letter case, gives the connect flow.
            _isDepositFlow = string.Equals(flow, "deposit", StringComparison.OrdinalIgnoreCase);
            NetworkPillText.Text = networkName;
            // Must follow the assignment of _isDepositFlow, because ConfigureFlowText returns at
            // once unless that flag is set.
            ConfigureFlowText(builderConfigured);

            // An empty URI means there is no QR code to scan because an existing session is
            // reused. The QR column is collapsed to zero width and the restored-session notice is
            // shown instead.
            if (string.IsNullOrWhiteSpace(walletConnectUri))
            {
                QrColumn.Width = new System.Windows.GridLength(0);
                QrPanel.Visibility = System.Windows.Visibility.Collapsed;
                ProgressPanel.Margin = new System.Windows.Thickness(0);
                RestoredSessionPanel.Visibility = System.Windows.Visibility.Visible;
                StatusText.Text = "Open MetaMask now. GalteVan restored your WalletConnect session and is waiting for approval.";
            }
            else
            {
                StatusText.Text = _isDepositFlow
                    ? "Open WalletConnect inside MetaMask Mobile or another EVM wallet, scan this QR there, then confirm the Arbitrum USDC transaction."
                    : "Open WalletConnect inside MetaMask Mobile or another EVM wallet that supports Arbitrum, then scan this QR.";
                // The integer passed with the URI is handed to the QR helper unchanged, as its
                // second argument.
                QrImage.Source = WalletConnectQrCode.CreateImageSource(walletConnectUri, 12);
            }

            SetStep(ConnectDot, ConnectCaption, StepState.Pending, "MetaMask Mobile is recommended. Other wallets must support WalletConnect, EVM addresses, and Arbitrum.");
            // In the deposit flow the builder and agent rows were already set up by
            // ConfigureFlowText, so only the connect flow sets them here. The builder row is
            // marked Skipped when no builder fee is configured.
            if (!_isDepositFlow)
            {
                SetStep(
                    BuilderDot,
                    BuilderCaption,
                    builderConfigured ? StepState.Idle : StepState.Skipped,
                    builderConfigured
                        ? "One-time main-wallet signature for the configured trading fee."
                        : "This step runs after the Hyperliquid fee wallet is configured.");
                SetStep(AgentDot, AgentCaption, StepState.Idle, "A local trading key is created and your main wallet approves it.");
            }
        }

        /// <summary>
        /// Retitles the window and reuses the builder and agent rows as the Confirm USDC transfer
        /// and Submit transaction steps. It does nothing in the connect flow, which keeps the
        /// markup's texts.
        /// </summary>
        private void ConfigureFlowText(bool builderConfigured)
        {
            if (!_isDepositFlow)
            {
                return;
            }

            Title = "Deposit USDC";
            HeaderTitle.Text = "Deposit USDC to Hyperliquid";
            HeaderSubtitle.Text = "Open MetaMask and confirm native Arbitrum USDC to official Hyperliquid Bridge2 0x2df1c51e09aecf9cacb7bc98cb1742757f163df7.";
            QrTitle.Text = "WalletConnect deposit QR";
            QrCaption.Text = "Scan this QR from the WalletConnect scanner inside your wallet. Keep this window open until the transaction is submitted.";
            ProgressTitle.Text = "Deposit progress";
            BuilderTitle.Text = "Confirm USDC transfer";
            BuilderCaption.Text = "Waiting for the wallet transaction request.";
            AgentTitle.Text = "Submit transaction";
            AgentCaption.Text = "The tx hash will appear here after MetaMask submits it.";
            SetStep(BuilderDot, BuilderCaption, StepState.Idle, "Waiting for the wallet transaction request.");
            SetStep(AgentDot, AgentCaption, StepState.Idle, "The tx hash will appear here after MetaMask submits it.");
        }

        public void SetConnectedWallet(string shortAddress)
        {
            RunOnUiThread(() =>
            {
                RestoredSessionPanel.Visibility = System.Windows.Visibility.Collapsed;
                WalletAddressText.Text = "Wallet: " + shortAddress;
                StatusText.Text = _isDepositFlow
                    ? "Wallet session approved. Watch your wallet for the Arbitrum USDC transfer prompt."
                    : "Wallet session approved. Watch your wallet for the Hyperliquid signature prompts.";
                SetStep(ConnectDot, ConnectCaption, StepState.Complete, "WalletConnect session approved.");
            });
        }

        /// <summary>
        /// Unlike SetConnectedWallet, this keeps the restored-session notice visible and brings the
        /// window forward with Activate, so the user is prompted to open the wallet.
        /// </summary>
        public void SetSessionRestored(string shortAddress)
        {
            RunOnUiThread(() =>
            {
                RestoredSessionPanel.Visibility = System.Windows.Visibility.Visible;
                WalletAddressText.Text = "Wallet: " + shortAddress;
                HeaderSubtitle.Text = "Existing WalletConnect session restored. Open MetaMask and approve the pending request.";
                StatusText.Text = _isDepositFlow
                    ? "Open MetaMask now and approve the Arbitrum USDC transaction. No new QR scan is required."
                    : "Open MetaMask now and approve the Hyperliquid prompts. No new QR scan is required.";
                SetStep(ConnectDot, ConnectCaption, StepState.Complete, "Existing WalletConnect session restored. Open the wallet to continue.");
                Activate();
            });
        }

        public void SetBuilderApprovalPending()
        {
            RunOnUiThread(() =>
            {
                StatusText.Text = "Approve the Hyperliquid builder fee signature in your wallet.";
                SetStep(BuilderDot, BuilderCaption, StepState.Pending, "Waiting for builder fee signature.");
            });
        }

        public void SetBuilderApprovalComplete()
        {
            RunOnUiThread(() =>
            {
                StatusText.Text = "Builder fee approved. Next, approve the local trading key.";
                SetStep(BuilderDot, BuilderCaption, StepState.Complete, "Builder fee approved.");
            });
        }

        public void SetBuilderApprovalSkipped()
        {
            RunOnUiThread(() =>
            {
                SetStep(BuilderDot, BuilderCaption, StepState.Skipped, "This step runs after the Hyperliquid fee wallet is configured.");
            });
        }

        public void SetAgentApprovalPending()
        {
            RunOnUiThread(() =>
            {
                StatusText.Text = "Approve the generated local trading key in your wallet.";
                SetStep(AgentDot, AgentCaption, StepState.Pending, "Waiting for agent wallet approval.");
            });
        }

        public void SetAgentApprovalComplete(string shortAgentAddress)
        {
            RunOnUiThread(() =>
            {
                StatusText.Text = "Agent wallet approved: " + shortAgentAddress + ".";
                SetStep(AgentDot, AgentCaption, StepState.Complete, "Agent wallet approved.");
            });
        }

        /// <summary>
        /// Deposit-flow step: the builder row shows the transfer waiting for approval, and the
        /// agent row is reset to Idle until a hash is known.
        /// </summary>
        public void SetDepositPending(string amount)
        {
            RunOnUiThread(() =>
            {
                StatusText.Text = "Confirm the " + amount + " USDC Arbitrum transaction in your wallet.";
                SetStep(BuilderDot, BuilderCaption, StepState.Pending, "Waiting for MetaMask to submit " + amount + " native Arbitrum USDC.");
                SetStep(AgentDot, AgentCaption, StepState.Idle, "The transaction hash will appear after submission.");
            });
        }

        public void SetDepositSubmitted(string txHash)
        {
            RunOnUiThread(() =>
            {
                // Only a shortened hash is shown, both in the status text and in the agent
                // caption.
                var shortHash = ShortHash(txHash);
                StatusText.Text = "Deposit transaction submitted: " + shortHash + ". Hyperliquid usually credits Bridge2 deposits in under 1 minute.";
                SetStep(BuilderDot, BuilderCaption, StepState.Complete, "USDC transfer accepted by the wallet.");
                SetStep(AgentDot, AgentCaption, StepState.Complete, "Submitted: " + shortHash);
            });
        }

        /// <summary>
        /// Calls SetDepositSubmitted from inside the UI-thread action. The nested RunOnUiThread
        /// call therefore runs inline, and both rows are marked Complete before the Close button
        /// becomes the focused OK button.
        /// </summary>
        public void SetDepositComplete(string txHash)
        {
            RunOnUiThread(() =>
            {
                ProgressIndicator.IsIndeterminate = false;
                ProgressIndicator.Value = 100;
                SetDepositSubmitted(txHash);
                CloseButton.Content = "OK";
                CloseButton.Style = TryFindResource("PrimaryWalletButtonStyle") as System.Windows.Style ?? CloseButton.Style;
                CloseButton.Focus();
                Activate();
            });
        }

        /// <summary>
        /// The task is created on the caller's thread and returned at once, and the prompt is shown
        /// later on the UI thread. The task resolves to the confirmed amount, or to null when the
        /// user declines or the window closes. The Close button stays disabled until then.
        /// </summary>
        public Task<decimal?> PromptForFundingAmountAsync()
        {
            var completion = new TaskCompletionSource<decimal?>();
            RunOnUiThread(() =>
            {
                _fundingPromptCompletion = completion;
                FundingPanel.Visibility = System.Windows.Visibility.Visible;
                FundingChoicePanel.Visibility = System.Windows.Visibility.Visible;
                FundingAmountPanel.Visibility = System.Windows.Visibility.Collapsed;
                FundingErrorText.Visibility = System.Windows.Visibility.Collapsed;
                // Prefills the minimum. With the "0.######" format, 5m is shown as "5", with no
                // trailing zeros.
                FundingAmountTextBox.Text = MinimumDepositUsdc.ToString("0.######", CultureInfo.InvariantCulture);
                StatusText.Text = "Wallet approvals complete. Choose whether to fund this Hyperliquid trading wallet now.";
                CloseButton.IsEnabled = false;
                Activate();
            });
            return completion.Task;
        }

        public void SetComplete()
        {
            RunOnUiThread(() =>
            {
                ProgressIndicator.IsIndeterminate = false;
                ProgressIndicator.Value = 100;
                StatusText.Text = "Hyperliquid wallet connected.";
                CloseButton.Content = "OK";
                CloseButton.Style = TryFindResource("PrimaryWalletButtonStyle") as System.Windows.Style ?? CloseButton.Style;
                CloseButton.Focus();
                Activate();
            });
        }

        /// <summary>
        /// Always marks the connect row as Error, whichever step failed. The progress bar is
        /// stopped at 0, and the Close button becomes OK without taking the primary style that
        /// SetComplete gives it.
        /// </summary>
        public void SetFailure(string message)
        {
            RunOnUiThread(() =>
            {
                ProgressIndicator.IsIndeterminate = false;
                ProgressIndicator.Value = 0;
                StatusText.Text = message;
                SetStep(ConnectDot, ConnectCaption, StepState.Error, _isDepositFlow ? "Deposit transaction did not complete." : "Wallet connection did not complete.");
                CloseButton.Content = "OK";
                CloseButton.Focus();
                Activate();
            });
        }

        /// <summary>
        /// The method is async void, so callers cannot await it. After the delay the window closes
        /// only if it is still visible, which leaves alone a window the user has already closed.
        /// </summary>
        public async void CloseAfterDelay(TimeSpan delay)
        {
            await Task.Delay(delay).ConfigureAwait(true);
            RunOnUiThread(() =>
            {
                if (IsVisible)
                {
                    Close();
                }
            });
        }

        /// <summary>
        /// Resolves any open funding prompt with null before closing. The Closed handler then finds
        /// the field already cleared.
        /// </summary>
        private void CloseButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            CompleteFundingPrompt(null);
            Close();
        }

        private void FundingYesButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            FundingChoicePanel.Visibility = System.Windows.Visibility.Collapsed;
            FundingAmountPanel.Visibility = System.Windows.Visibility.Visible;
            FundingErrorText.Visibility = System.Windows.Visibility.Collapsed;
            StatusText.Text = "Enter the native Arbitrum USDC amount to deposit.";
            FundingAmountTextBox.Focus();
            FundingAmountTextBox.SelectAll();
        }

        private void FundingNoButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            StatusText.Text = "Funding skipped. Hyperliquid wallet connection will finish.";
            CompleteFundingPrompt(null);
        }

        private void FundingConfirmButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            ConfirmFundingAmount();
        }

        private void FundingAmountTextBox_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key != System.Windows.Input.Key.Enter)
            {
                return;
            }

            // Marked handled so the Enter press goes no further along its routing once it has been
            // used to confirm.
            e.Handled = true;
            ConfirmFundingAmount();
        }

        /// <summary>
        /// Checks run in order: the text must parse, the value must reach the minimum, and it must
        /// have at most six decimal places. Each failure shows an error and leaves the prompt open
        /// for another try.
        /// </summary>
        private void ConfirmFundingAmount()
        {
            if (!TryParseAmount(FundingAmountTextBox.Text, out var parsedAmount))
            {
                ShowFundingError("Enter a valid USDC amount.");
                return;
            }

            if (parsedAmount < MinimumDepositUsdc)
            {
                ShowFundingError("Minimum Hyperliquid Bridge2 deposit is 5 USDC.");
                return;
            }

            // A worked example: 5.5 scales to 5500000, which is whole, so it passes. 5.1234567
            // scales to 5123456.7, which truncates to 5123456, so it is rejected.
            var scaledMicros = parsedAmount * 1_000_000m;
            if (scaledMicros != decimal.Truncate(scaledMicros))
            {
                ShowFundingError("USDC supports up to 6 decimal places.");
                return;
            }

            FundingPanel.Visibility = System.Windows.Visibility.Collapsed;
            StatusText.Text = $"Preparing {parsedAmount:0.######} USDC deposit request.";
            CompleteFundingPrompt(parsedAmount);
        }

        /// <summary>
        /// Safe to call repeatedly. The field is cleared before TrySetResult, so later calls,
        /// including any from continuation code that runs inline, return early. The Close button is
        /// also re-enabled here.
        /// </summary>
        private void CompleteFundingPrompt(decimal? amount)
        {
            var completion = _fundingPromptCompletion;
            if (completion == null)
            {
                return;
            }

            _fundingPromptCompletion = null;
            CloseButton.IsEnabled = true;
            FundingPanel.Visibility = System.Windows.Visibility.Collapsed;
            completion.TrySetResult(amount);
        }

        private void ShowFundingError(string message)
        {
            FundingErrorText.Text = message;
            FundingErrorText.Visibility = System.Windows.Visibility.Visible;
            FundingAmountTextBox.Focus();
            FundingAmountTextBox.SelectAll();
        }

        private static bool TryParseAmount(string value, out decimal amount)
        {
            // Current culture is tried first so a local format such as "5,5" in a comma-decimal
            // culture reads as 5.5; without thousands separators there, "5.5" typed in that
            // culture is not read as 55 but by the invariant fallback as 5.5, and a local grouped
            // amount such as "1.000,5" is read last. A sign is allowed, so a negative value parses
            // here and is left to the minimum check.
            return decimal.TryParse(value, NumberStyles.Number & ~NumberStyles.AllowThousands, CultureInfo.CurrentCulture, out amount)
                || decimal.TryParse(value, NumberStyles.Number, CultureInfo.InvariantCulture, out amount)
                || decimal.TryParse(value, NumberStyles.Number, CultureInfo.CurrentCulture, out amount);
        }

        /// <summary>
        /// Runs the action inline on the UI thread. From any other thread it is queued with
        /// BeginInvoke, so the caller returns before the controls have changed.
        /// </summary>
        private void RunOnUiThread(Action action)
        {
            if (Dispatcher.CheckAccess())
            {
                action();
                return;
            }

            Dispatcher.BeginInvoke(action);
        }

        private void SetStep(System.Windows.Controls.Border dot, System.Windows.Controls.TextBlock caption, StepState state, string text)
        {
            // Error uses the danger brush and falls back to the accent brush when that resource is
            // missing. Skipped and Idle dots share the border brush.
            dot.Background = state switch
            {
                StepState.Pending => ResolveBrush("AccentBrush", "ControlForegroundBrush"),
                StepState.Complete => ResolveBrush("AccentBrush", "ControlForegroundBrush"),
                StepState.Skipped => ResolveBrush("ControlBorderBrush", "ControlForegroundBrush"),
                StepState.Error => ResolveBrush("HX.DangerRedBrush", "AccentBrush"),
                _ => ResolveBrush("ControlBorderBrush", "ControlForegroundBrush")
            };
            caption.Foreground = state switch
            {
                StepState.Pending => ResolveBrush("AccentBrush", "ControlForegroundBrush"),
                StepState.Complete => ResolveBrush("AccentBrush", "ControlForegroundBrush"),
                StepState.Skipped => ResolveBrush("ControlForegroundBrush", "TraderMutedText"),
                StepState.Error => ResolveBrush("HX.DangerRedBrush", "AccentBrush"),
                _ => ResolveBrush("TraderMutedText", "ControlForegroundBrush")
            };
            caption.Text = text;
        }

        /// <summary>
        /// Tries the key, then the fallback key, then the system control-text brush, so it never
        /// returns null. A resource of a non-brush type is treated as missing.
        /// </summary>
        private System.Windows.Media.Brush ResolveBrush(string key, string fallbackKey)
        {
            return TryFindResource(key) as System.Windows.Media.Brush
                ?? TryFindResource(fallbackKey) as System.Windows.Media.Brush
                ?? System.Windows.SystemColors.ControlTextBrush;
        }

        /// <summary>
        /// A null or short value, under 14 characters, is returned as is, with null becoming empty.
        /// A 66-character hash becomes 19 characters: its first 10, an ellipsis, then its last 6.
        /// </summary>
        private static string ShortHash(string txHash)
        {
            if (string.IsNullOrWhiteSpace(txHash) || txHash.Length < 14)
            {
                return txHash ?? string.Empty;
            }

            return txHash[..10] + "..." + txHash[^6..];
        }
    }
}
