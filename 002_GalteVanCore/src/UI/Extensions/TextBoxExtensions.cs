/*
 * Shows a grey placeholder text over a WPF TextBox while the box is empty and unfocused, through
 * an attached Placeholder property set in XAML or code. Setting the property detaches all earlier
 * handlers and removes any adorner, then reattaches event handlers when the new value is not
 * blank. Load, focus, text, visibility, mouse and key events then create, update, hide or remove
 * one adorner per TextBox in the element's AdornerLayer. A weak table maps each TextBox to its
 * adorner, and every helper looks the adorner up there, so nothing is shown until EnsureAdorner
 * has registered one.
 */
using System;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace GalteVan.Core.UI.Extensions
{
    public static class TextBoxExtensions
    {
        /// <summary>
        /// Defaults to null, so a TextBox shows no placeholder until a value is set, and each
        /// change runs PlaceholderChanged.
        /// </summary>
        public static readonly DependencyProperty PlaceholderProperty = DependencyProperty.RegisterAttached(
            "Placeholder",
            typeof(string),
            typeof(TextBoxExtensions),
            new PropertyMetadata(null, PlaceholderChanged));

        [AttachedPropertyBrowsableForType(typeof(TextBox))]
        public static void SetPlaceholder(DependencyObject element, string value)
        {
            element.SetValue(PlaceholderProperty, value);
        }

        [AttachedPropertyBrowsableForType(typeof(TextBox))]
        public static string GetPlaceholder(DependencyObject element)
        {
            return (string)element.GetValue(PlaceholderProperty);
        }

        private static void PlaceholderChanged(DependencyObject dependencyObject, DependencyPropertyChangedEventArgs args)
        {
            // The property can be attached to any DependencyObject, but only a TextBox gets a
            // placeholder.
            if (dependencyObject is not TextBox textBox) return;

            // Unsubscribing first keeps handlers from being attached twice when the value changes
            // more than once. Removing a handler that was never attached does nothing.
            textBox.Loaded -= OnLoaded;
            textBox.Unloaded -= OnUnloaded;
            textBox.GotFocus -= OnStateChanged;
            textBox.GotKeyboardFocus -= OnStateChanged;
            textBox.PreviewGotKeyboardFocus -= OnStateChanged;
            textBox.LostFocus -= OnStateChanged;
            textBox.TextChanged -= OnTextChanged;
            textBox.IsVisibleChanged -= OnIsVisibleChanged;
            textBox.PreviewMouseLeftButtonDown -= OnPreviewMouseLeftButtonDown;
            textBox.PreviewMouseLeftButtonUp -= OnPreviewMouseLeftButtonUp;
            textBox.PreviewKeyDown -= OnPreviewKeyDown;
            RemoveAdorner(textBox);

            // A null, empty or whitespace value leaves the box with no handlers and no adorner,
            // which turns the placeholder off.
            if (args.NewValue is not string placeholder || string.IsNullOrWhiteSpace(placeholder))
            {
                return;
            }

            textBox.Loaded += OnLoaded;
            textBox.Unloaded += OnUnloaded;
            textBox.GotFocus += OnStateChanged;
            textBox.GotKeyboardFocus += OnStateChanged;
            textBox.PreviewGotKeyboardFocus += OnStateChanged;
            textBox.LostFocus += OnStateChanged;
            textBox.TextChanged += OnTextChanged;
            textBox.IsVisibleChanged += OnIsVisibleChanged;
            textBox.PreviewMouseLeftButtonDown += OnPreviewMouseLeftButtonDown;
            textBox.PreviewMouseLeftButtonUp += OnPreviewMouseLeftButtonUp;
            textBox.PreviewKeyDown += OnPreviewKeyDown;

            // Before load the adorner layer may not exist yet, so creation is left to OnLoaded.
            if (textBox.IsLoaded)
            {
                EnsureAdorner(textBox, placeholder);
            }
        }

        private static void OnLoaded(object sender, RoutedEventArgs e)
        {
            if (sender is TextBox textBox)
            {
                EnsureAdorner(textBox, GetPlaceholder(textBox));
            }
        }

        private static void OnUnloaded(object sender, RoutedEventArgs e)
        {
            if (sender is TextBox textBox)
            {
                // Unloading drops the adorner, and a later Loaded event builds a new one from the
                // current property value.
                RemoveAdorner(textBox);
            }
        }

        private static void OnTextChanged(object sender, TextChangedEventArgs e)
        {
            if (sender is TextBox textBox)
            {
                UpdateAdornerVisibility(textBox);
            }
        }

        private static void OnStateChanged(object sender, RoutedEventArgs e)
        {
            if (sender is TextBox textBox)
            {
                UpdateAdornerVisibility(textBox);
            }
        }

        private static void OnIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (sender is TextBox textBox)
            {
                UpdateAdornerVisibility(textBox);
            }
        }

        private static void OnPreviewMouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (sender is TextBox textBox)
            {
                HideAdorner(textBox);
                // The adorner is hidden at once and again after the dispatcher reaches Input
                // priority. This keeps it collapsed if later handlers for this press re-show it.
                textBox.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input, new Action(() => HideAdorner(textBox)));
            }
        }

        private static void OnPreviewMouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (sender is TextBox textBox)
            {
                HideAdorner(textBox);
            }
        }

        private static void OnPreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (sender is TextBox textBox)
            {
                HideAdorner(textBox);
            }
        }

        /// <summary>
        /// Keys are held weakly, so an entry does not keep a discarded TextBox alive. Each TextBox
        /// has at most one adorner.
        /// </summary>
        private static readonly ConditionalWeakTable<TextBox, PlaceholderAdorner> Adorners = new ConditionalWeakTable<TextBox, PlaceholderAdorner>();

        private static void EnsureAdorner(TextBox textBox, string placeholder)
        {
            if (string.IsNullOrWhiteSpace(placeholder)) return;

            // An existing adorner is reused and only its text changes, so repeated calls never
            // stack adorners.
            if (!Adorners.TryGetValue(textBox, out var existing))
            {
                var layer = AdornerLayer.GetAdornerLayer(textBox);
                // Without an AdornerDecorator above the box there is no layer, and nothing is
                // registered. A later Loaded event tries again.
                if (layer == null)
                {
                    return;
                }

                existing = new PlaceholderAdorner(textBox, placeholder);
                Adorners.Add(textBox, existing);
                layer.Add(existing);
            }
            else
            {
                existing.Placeholder = placeholder;
            }

            UpdateAdornerVisibility(textBox);
        }

        private static void UpdateAdornerVisibility(TextBox textBox)
        {
            if (!Adorners.TryGetValue(textBox, out var adorner)) return;

            // The placeholder shows only when all four conditions hold. For example, an empty,
            // unfocused, visible box gives Visible. Typing "a" or giving the box focus gives
            // Collapsed.
            var isPlaceholderVisible = textBox.IsVisible && !textBox.IsFocused && !textBox.IsKeyboardFocusWithin && string.IsNullOrEmpty(textBox.Text);
            adorner.Visibility = isPlaceholderVisible ? Visibility.Visible : Visibility.Collapsed;
            adorner.InvalidateVisual();
        }

        /// <summary>
        /// Hides the adorner whatever the text is. The next UpdateAdornerVisibility call recomputes
        /// and may show it again.
        /// </summary>
        private static void HideAdorner(TextBox textBox)
        {
            if (!Adorners.TryGetValue(textBox, out var adorner)) return;

            adorner.Visibility = Visibility.Collapsed;
            adorner.InvalidateVisual();
        }

        private static void RemoveAdorner(TextBox textBox)
        {
            if (!Adorners.TryGetValue(textBox, out var adorner)) return;

            var layer = AdornerLayer.GetAdornerLayer(textBox);
            // The layer can be null once the box has left the tree. The table entry is still
            // removed so that EnsureAdorner creates a fresh adorner.
            layer?.Remove(adorner);
            Adorners.Remove(textBox);
        }

        /// <summary>
        /// Draws a single TextBlock as its only visual child, sized to the adorned element.
        /// </summary>
        private sealed class PlaceholderAdorner : Adorner
        {
            private readonly TextBlock _textBlock;
            private readonly VisualCollection _visuals;

            public PlaceholderAdorner(System.Windows.UIElement adornedElement, string placeholder) : base(adornedElement)
            {
                _textBlock = new TextBlock
                {
                    Text = placeholder,
                    Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(128, 128, 128)),
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(6, 0, 0, 0)
                };

                // The VisualCollection makes the TextBlock a visual child of the adorner, and the
                // two overrides below expose that child to WPF.
                _visuals = new VisualCollection(this);
                _visuals.Add(_textBlock);
                // Clicks pass through the placeholder to the TextBox underneath.
                IsHitTestVisible = false;
            }

            public string Placeholder
            {
                get => _textBlock.Text;
                set => _textBlock.Text = value;
            }

            /// <summary>
            /// Returns 0 while _visuals is still unassigned.
            /// </summary>
            protected override int VisualChildrenCount => _visuals?.Count ?? 0;

            protected override Visual GetVisualChild(int index) => _visuals[index];

            protected override System.Windows.Size MeasureOverride(System.Windows.Size constraint)
            {
                _textBlock.Measure(constraint);
                // Reporting the adorned element's size makes the adorner cover the whole TextBox.
                return AdornedElement.RenderSize;
            }

            protected override System.Windows.Size ArrangeOverride(System.Windows.Size finalSize)
            {
                // The TextBlock fills the full area, and its vertical centering and 6-unit left
                // margin place the text inside that area.
                _textBlock.Arrange(new Rect(finalSize));
                return finalSize;
            }
        }
    }
}
