/*
 * Asks for a USDC deposit amount in a modal dialog and hands the accepted value back to the
 * caller. TryPrompt shows the window, makes the caller's window its owner only when that window is
 * visible, and returns the amount only on a true dialog result. Pressing Enter in the text box and
 * clicking Deposit both lead to TryAccept. TryAccept parses the text, requires at least 5 USDC and
 * no more than six decimals, then sets Amount and closes. Cancel closes with a false result.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Input;
using MahApps.Metro.Controls;

namespace GalteVan.Core.DataProviders.Hyperliquid
{
    public partial class HyperliquidDepositAmountWindow : MetroWindow
    {
        /// <summary>
        /// Serves both as the lower bound in TryAccept and as the constructor's default amount.
        /// </summary>
        private const decimal MinimumDepositUsdc = 5m;

        public decimal Amount { get; private set; }

        public HyperliquidDepositAmountWindow(decimal defaultAmount = MinimumDepositUsdc)
        {
            InitializeComponent();
            // Shows up to six decimals without trailing zeros, so 5m appears as "5" and 12.5m as
            // "12.5".
            AmountTextBox.Text = defaultAmount.ToString("0.######", CultureInfo.InvariantCulture);
            // Selecting all text once the window loads lets the first keystroke replace the
            // default.
            Loaded += (_, _) =>
            {
                AmountTextBox.Focus();
                AmountTextBox.SelectAll();
            };
        }

        public static bool TryPrompt(Window owner, decimal defaultAmount, out decimal amount)
        {
            amount = default;

            var window = new HyperliquidDepositAmountWindow(defaultAmount)
            {
                Owner = owner?.IsVisible == true ? owner : null
            };

            // ShowDialog returns a nullable bool, so closing from the title bar also counts as
            // cancel and amount stays 0.
            if (window.ShowDialog() != true)
                return false;

            amount = window.Amount;
            return true;
        }

        private void AmountTextBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Enter)
                return;

            // Marking the key handled stops Enter from travelling further once TryAccept has run.
            e.Handled = true;
            TryAccept();
        }

        private void DepositButton_Click(object sender, RoutedEventArgs e)
            => TryAccept();

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private void TryAccept()
        {
            if (!TryParseAmount(AmountTextBox.Text, out var amount))
            {
                ShowError("Enter a valid USDC amount.");
                return;
            }

            // Checks run in order, parse then minimum then precision, and only the first failure
            // is shown.
            if (amount < MinimumDepositUsdc)
            {
                ShowError("Minimum Hyperliquid Bridge2 deposit is 5 USDC.");
                return;
            }

            if (HasMoreThanSixDecimals(amount))
            {
                ShowError("USDC supports up to 6 decimal places.");
                return;
            }

            Amount = amount;
            DialogResult = true;
            Close();
        }

        /// <summary>
        /// The current culture is tried first, then invariant, so "5.5" parses even where the comma
        /// is the decimal separator. Group separators are accepted only when neither reading fits without them.
        /// </summary>
        private static bool TryParseAmount(string value, out decimal amount)
            => decimal.TryParse(value, NumberStyles.Number & ~NumberStyles.AllowThousands, CultureInfo.CurrentCulture, out amount) ||
               decimal.TryParse(value, NumberStyles.Number & ~NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out amount) ||
               decimal.TryParse(value, NumberStyles.Number, CultureInfo.CurrentCulture, out amount) ||
               decimal.TryParse(value, NumberStyles.Number, CultureInfo.InvariantCulture, out amount);

        /// <summary>
        /// Scales to micro-units and compares with the truncated value: 5.1234567 becomes
        /// 5123456.7, which is not whole, so it is rejected; 5.123456 becomes 5123456 and passes.
        /// </summary>
        private static bool HasMoreThanSixDecimals(decimal amount)
            => amount * 1_000_000m != decimal.Truncate(amount * 1_000_000m);

        private void ShowError(string message)
        {
            // The message stays visible and the dialog stays open, with the text reselected for
            // retyping.
            ErrorText.Text = message;
            ErrorText.Visibility = Visibility.Visible;
            AmountTextBox.Focus();
            AmountTextBox.SelectAll();
        }
    }
}
