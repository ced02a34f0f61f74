// Stand-in for ModernWpf's NavigationView (ModernWpfUI is not served here): a menu list on the
// left, with the settings item last, beside the content. Picking an item, or setting SelectedItem,
// raises SelectionChanged.
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://schemas.modernwpf.com/2019", "ModernWpf.Controls")]

namespace ModernWpf
{
    public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);
}

namespace ModernWpf.Controls
{
    [ContentProperty(nameof(Content))]
    public class NavigationView : DockPanel
    {
        private readonly ObservableCollection<object> _menuItems = new();
        private readonly ListBox _menu = new() { MinWidth = 180 };
        private UIElement _content;

        public NavigationView()
        {
            SettingsItem = new NavigationViewItem { Content = "Settings" };
            _menu.ItemsSource = new CompositeCollection
            {
                new CollectionContainer { Collection = _menuItems },
                SettingsItem
            };
            _menu.SelectionChanged += (_, _) =>
            {
                if (_menu.SelectedItem != null)
                {
                    SelectionChanged?.Invoke(this, new NavigationViewSelectionChangedEventArgs(_menu.SelectedItem, _menu.SelectedItem == SettingsItem));
                }
            };
            SetDock(_menu, Dock.Left);
            Children.Add(_menu);
        }

        public event TypedEventHandler<NavigationView, NavigationViewSelectionChangedEventArgs> SelectionChanged;

        public ObservableCollection<object> MenuItems => _menuItems;

        public object SettingsItem { get; }

        public object SelectedItem
        {
            get => _menu.SelectedItem;
            set => _menu.SelectedItem = value;
        }

        public UIElement Content
        {
            get => _content;
            set
            {
                if (_content != null)
                {
                    Children.Remove(_content);
                }

                _content = value;
                Children.Add(value);
            }
        }
    }

    public class NavigationViewSelectionChangedEventArgs
    {
        public NavigationViewSelectionChangedEventArgs(object selectedItem, bool isSettingsSelected)
        {
            SelectedItem = selectedItem;
            IsSettingsSelected = isSettingsSelected;
        }

        public object SelectedItem { get; }

        public bool IsSettingsSelected { get; }
    }

    /// <summary>
    /// A menu entry; an entry with no content shows its icon.
    /// </summary>
    public class NavigationViewItem : ListBoxItem
    {
        public object Icon { get; set; }

        protected override void OnInitialized(System.EventArgs e)
        {
            base.OnInitialized(e);
            Content ??= Icon;
        }
    }

    public class NavigationViewItemSeparator : ListBoxItem
    {
        public NavigationViewItemSeparator()
        {
            IsEnabled = false;
            HorizontalContentAlignment = HorizontalAlignment.Stretch;
            Content = new Separator();
        }
    }

    /// <summary>
    /// A glyph of the Segoe MDL2 Assets font.
    /// </summary>
    public class FontIcon : TextBlock
    {
        public FontIcon()
        {
            FontFamily = new System.Windows.Media.FontFamily("Segoe MDL2 Assets");
        }
    }

    public class Frame : ContentControl
    {
    }
}
