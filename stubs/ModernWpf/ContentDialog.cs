// Stand-in for ModernWpf's ContentDialog (ModernWpfUI is not served here): the dialog is shown in
// its own small window over its owner, with a button for each button text; ShowAsync completes
// with the button picked, or None when the dialog is hidden or its window closed.
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace ModernWpf.Controls
{
    public enum ContentDialogButton
    {
        None,
        Primary,
        Secondary,
        Close
    }

    public enum ContentDialogResult
    {
        None,
        Primary,
        Secondary
    }

    public class ContentDialog : ContentControl
    {
        private Window _window;
        private TaskCompletionSource<ContentDialogResult> _result;

        public object Title { get; set; }

        public string PrimaryButtonText { get; set; }

        public string SecondaryButtonText { get; set; }

        public bool IsSecondaryButtonEnabled { get; set; } = true;

        public ContentDialogButton DefaultButton { get; set; }

        public Window Owner { get; set; }

        public Task<ContentDialogResult> ShowAsync()
        {
            _result = new TaskCompletionSource<ContentDialogResult>();
            if (ContentTemplate == null && Content is string)
            {
                // A message wraps at the dialog's width.
                var text = new FrameworkElementFactory(typeof(TextBlock));
                text.SetBinding(TextBlock.TextProperty, new Binding());
                text.SetValue(TextBlock.TextWrappingProperty, TextWrapping.Wrap);
                ContentTemplate = new DataTemplate { VisualTree = text };
            }

            var buttons = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0, 16, 0, 0)
            };
            AddButton(buttons, PrimaryButtonText, true, ContentDialogButton.Primary, ContentDialogResult.Primary);
            AddButton(buttons, SecondaryButtonText, IsSecondaryButtonEnabled, ContentDialogButton.Secondary, ContentDialogResult.Secondary);

            var panel = new DockPanel { Margin = new Thickness(24) };
            DockPanel.SetDock(buttons, Dock.Bottom);
            panel.Children.Add(buttons);
            panel.Children.Add(this);

            _window = new Window
            {
                Title = Title?.ToString(),
                Content = panel,
                Owner = Owner,
                SizeToContent = SizeToContent.WidthAndHeight,
                MinWidth = 320,
                MaxWidth = 548,
                ResizeMode = ResizeMode.NoResize,
                ShowInTaskbar = false,
                WindowStartupLocation = Owner != null ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen
            };
            _window.Closed += (_, _) =>
            {
                panel.Children.Remove(this);
                _result.TrySetResult(ContentDialogResult.None);
            };
            _window.Show();
            return _result.Task;
        }

        /// <summary>
        /// Closes the dialog; a pending ShowAsync completes with None.
        /// </summary>
        public void Hide()
        {
            _window?.Close();
        }

        private void AddButton(StackPanel buttons, string text, bool enabled, ContentDialogButton button, ContentDialogResult result)
        {
            if (string.IsNullOrEmpty(text) || !enabled)
            {
                return;
            }

            var control = new Button
            {
                Content = text,
                MinWidth = 80,
                Margin = new Thickness(8, 0, 0, 0),
                IsDefault = DefaultButton == button
            };
            control.Click += (_, _) =>
            {
                _result.TrySetResult(result);
                _window.Close();
            };
            buttons.Children.Add(control);
        }
    }
}
