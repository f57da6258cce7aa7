// Stand-in for MahApps.Metro's TextBoxHelper (the MahApps.Metro package is not served here).
// Watermark is an attached property on a TextBox: while the box is empty and visible, the text is
// drawn over it by a small adorner, in the box's font at half the foreground's opacity.
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace MahApps.Metro.Controls
{
    public static class TextBoxHelper
    {
        public static readonly DependencyProperty WatermarkProperty = DependencyProperty.RegisterAttached(
            "Watermark", typeof(string), typeof(TextBoxHelper), new FrameworkPropertyMetadata(null, OnWatermarkChanged));

        public static string GetWatermark(DependencyObject obj)
        {
            return (string)obj.GetValue(WatermarkProperty);
        }

        public static void SetWatermark(DependencyObject obj, string value)
        {
            obj.SetValue(WatermarkProperty, value);
        }

        private static void OnWatermarkChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not TextBox textBox)
            {
                return;
            }

            // Handlers are removed first so setting the watermark again never subscribes twice.
            textBox.Loaded -= TextBox_OnStateChanged;
            textBox.TextChanged -= TextBox_OnTextChanged;
            textBox.IsVisibleChanged -= TextBox_OnIsVisibleChanged;
            textBox.Loaded += TextBox_OnStateChanged;
            textBox.TextChanged += TextBox_OnTextChanged;
            textBox.IsVisibleChanged += TextBox_OnIsVisibleChanged;

            UpdateWatermark(textBox);
        }

        private static void TextBox_OnStateChanged(object sender, RoutedEventArgs e)
        {
            UpdateWatermark((TextBox)sender);
        }

        private static void TextBox_OnTextChanged(object sender, TextChangedEventArgs e)
        {
            UpdateWatermark((TextBox)sender);
        }

        private static void TextBox_OnIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            UpdateWatermark((TextBox)sender);
        }

        /// <summary>
        /// Adds the adorner when the box is empty, visible and has a watermark, removes it
        /// otherwise. Before the box is in a window there is no adorner layer and nothing happens;
        /// Loaded runs this again.
        /// </summary>
        private static void UpdateWatermark(TextBox textBox)
        {
            var layer = AdornerLayer.GetAdornerLayer(textBox);
            if (layer == null)
            {
                return;
            }

            var existing = layer.GetAdorners(textBox)?.OfType<WatermarkAdorner>().FirstOrDefault();
            var show = textBox.IsVisible
                       && string.IsNullOrEmpty(textBox.Text)
                       && !string.IsNullOrEmpty(GetWatermark(textBox));

            if (show && existing == null)
            {
                layer.Add(new WatermarkAdorner(textBox));
            }
            else if (!show && existing != null)
            {
                layer.Remove(existing);
            }
            else
            {
                existing?.InvalidateVisual();
            }
        }

        private sealed class WatermarkAdorner : Adorner
        {
            private readonly TextBox _textBox;

            public WatermarkAdorner(TextBox textBox)
                : base(textBox)
            {
                _textBox = textBox;
                IsHitTestVisible = false;
            }

            protected override void OnRender(DrawingContext drawingContext)
            {
                var watermark = GetWatermark(_textBox);
                if (string.IsNullOrEmpty(watermark))
                {
                    return;
                }

                var brush = (_textBox.Foreground ?? SystemColors.GrayTextBrush).CloneCurrentValue();
                brush.Opacity = 0.5;

                var text = new FormattedText(
                    watermark,
                    CultureInfo.CurrentUICulture,
                    _textBox.FlowDirection,
                    new Typeface(_textBox.FontFamily, _textBox.FontStyle, _textBox.FontWeight, _textBox.FontStretch),
                    _textBox.FontSize,
                    brush,
                    VisualTreeHelper.GetDpi(_textBox).PixelsPerDip)
                {
                    MaxLineCount = 1,
                    Trimming = TextTrimming.CharacterEllipsis
                };

                // The text box's own text starts after its border, its padding and the 2px margin
                // of its text line.
                var left = _textBox.BorderThickness.Left + _textBox.Padding.Left + 2;
                var right = _textBox.BorderThickness.Right + _textBox.Padding.Right + 2;
                text.MaxTextWidth = System.Math.Max(1, _textBox.ActualWidth - left - right);
                var top = System.Math.Max(0, (_textBox.ActualHeight - text.Height) / 2);

                drawingContext.PushClip(new RectangleGeometry(new Rect(0, 0, _textBox.ActualWidth, _textBox.ActualHeight)));
                drawingContext.DrawText(text, new Point(left, top));
                drawingContext.Pop();
            }
        }
    }
}
