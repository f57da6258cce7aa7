/*
 * Builds the connection editor dialog in code. A provider combo box appears only when no editor is
 * passed, and choosing a provider replaces the current ConnectionEditor and rebuilds the input
 * list. Each generated input writes its value straight into its ConnectionOptionField, so the OK
 * handler only has to call Save on whichever editor is current.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using GalteVan.Core.DataProviders.Common;

namespace GalteVan
{
    /// <summary>
    /// The New connection... and Edit... dialog, in plain WPF: the provider (new connections only)
    /// and one input per field of the ConnectionEditor, grouped as the options class groups them
    /// (a check box for yes / no, a list for a choice, text otherwise; read-only fields greyed).
    /// OK saves through the editor and shows why when it refuses.
    /// </summary>
    internal sealed class ConnectionWindow : Window
    {
        private readonly StackPanel _fields = new StackPanel { Margin = new Thickness(8) };
        /// <summary>
        /// Set by ShowFields; the OK handler saves through it, so it must be assigned before the
        /// dialog can be confirmed.
        /// </summary>
        private ConnectionEditor _editor;

        public ConnectionWindow(ConnectionEditor editor = null)
        {
            Title = editor == null ? "New connection" : "Edit connection";
            Width = 420;
            SizeToContent = SizeToContent.Height;
            var panel = new DockPanel();
            if (editor == null)
            {
                var providers = new ComboBox
                {
                    ItemsSource = ConnectionEditor.Providers(),
                    DisplayMemberPath = "Name",
                    SelectedValuePath = "Code",
                    Margin = new Thickness(8, 8, 8, 0)
                };
                // Each selection makes a fresh editor, so values typed for the previous provider
                // are dropped.
                providers.SelectionChanged += (_, _) => ShowFields(new ConnectionEditor((string)providers.SelectedValue));
                DockPanel.SetDock(providers, Dock.Top);
                panel.Children.Add(providers);
                // Setting the index after the handler is attached fires the handler, which fills
                // the fields and sets _editor for the first provider.
                providers.SelectedIndex = 0;
            }
            else
            {
                ShowFields(editor);
            }

            var ok = new Button { Content = "OK", IsDefault = true, Width = 80, Margin = new Thickness(8), HorizontalAlignment = HorizontalAlignment.Right };
            ok.Click += (_, _) =>
            {
                // Save returns null on success and otherwise the reason it refused, which is shown
                // while the dialog stays open.
                var refused = _editor.Save();
                if (refused != null)
                    MessageBox.Show(this, refused, Title);
                else
                    DialogResult = true;
            };
            DockPanel.SetDock(ok, Dock.Bottom);
            panel.Children.Add(ok);
            // Added last, so the DockPanel gives the scrolling field list whatever space is left
            // between the provider box and the OK button.
            panel.Children.Add(new ScrollViewer { Content = _fields, MaxHeight = 600 });
            Content = panel;
        }

        private void ShowFields(ConnectionEditor editor)
        {
            _editor = editor;
            _fields.Children.Clear();
            // Fields are grouped by their Group value in order of first appearance, each group
            // under a bold heading.
            foreach (var group in editor.Fields.GroupBy(field => field.Group))
            {
                _fields.Children.Add(new TextBlock { Text = group.Key, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 6, 0, 2) });
                foreach (var field in group)
                {
                    var row = new DockPanel { Margin = new Thickness(0, 2, 0, 2) };
                    row.Children.Add(new TextBlock { Text = field.DisplayName, Width = 150, VerticalAlignment = VerticalAlignment.Center });
                    row.Children.Add(Input(field));
                    _fields.Children.Add(row);
                }
            }
        }

        private static Control Input(ConnectionOptionField field)
        {
            Control input;
            if (field.PropertyType == typeof(bool))
            {
                // Booleans travel as text: the box is ticked only when the text equals
                // bool.TrueString, and a click writes back True or False.
                var check = new CheckBox { IsChecked = field.Text == bool.TrueString };
                check.Click += (_, _) => field.Text = (check.IsChecked == true).ToString();
                input = check;
            }
            else if (field.PropertyType.IsEnum)
            {
                var choice = new ComboBox { ItemsSource = field.Choices, SelectedItem = field.Text };
                choice.SelectionChanged += (_, _) => field.Text = (string)choice.SelectedItem;
                input = choice;
            }
            else
            {
                var text = new TextBox { Text = field.Text };
                text.TextChanged += (_, _) => field.Text = text.Text;
                input = text;
            }

            input.IsEnabled = !field.IsReadOnly;
            return input;
        }
    }
}
