// Stand-in for Notification.Wpf (the package is not served here): in-app notifications shown in a
// NotificationArea of an open window, each removed again after its expiration time.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Notification.Wpf.Controls;

namespace Notification.Wpf
{
    public enum NotificationType
    {
        Information,
        Success,
        Warning,
        Error
    }

    public class NotificationManager
    {
        /// <summary>
        /// Shows the message in the area with that name, or in the first area open when there is
        /// none by that name.
        /// </summary>
        public void Show(string title, string message, NotificationType type, string areaName = "",
            TimeSpan? expirationTime = null)
        {
            Application.Current?.Dispatcher.BeginInvoke(() =>
            {
                // With no area of that name the first open area is used, and with no area open
                // nothing shows; Notification.Wpf shows an empty area name in its own overlay
                // window instead.
                var area = NotificationArea.Open.FirstOrDefault(a => a.Name == areaName) ?? NotificationArea.Open.FirstOrDefault();
                area?.Show(title, message, type, expirationTime ?? TimeSpan.FromSeconds(5));
            });
        }
    }
}

namespace Notification.Wpf.Controls
{
    public class NotificationArea : ItemsControl
    {
        internal static readonly List<NotificationArea> Open = new();

        public NotificationArea()
        {
            HorizontalAlignment = HorizontalAlignment.Right;
            VerticalAlignment = VerticalAlignment.Top;
            Loaded += (_, _) => Open.Add(this);
            Unloaded += (_, _) => Open.Remove(this);
        }

        internal void Show(string title, string message, NotificationType type, TimeSpan expiration)
        {
            var color = type switch
            {
                NotificationType.Error => Colors.Firebrick,
                NotificationType.Warning => Colors.DarkOrange,
                NotificationType.Success => Colors.SeaGreen,
                _ => Colors.SteelBlue
            };
            var item = new Border
            {
                Background = new SolidColorBrush(color),
                CornerRadius = new CornerRadius(4),
                Margin = new Thickness(8),
                Padding = new Thickness(12, 8, 12, 8),
                Child = new TextBlock
                {
                    Foreground = Brushes.White,
                    TextWrapping = TextWrapping.Wrap,
                    MaxWidth = 320,
                    Text = string.IsNullOrEmpty(title) ? message : title + Environment.NewLine + message
                }
            };
            Items.Add(item);

            var timer = new DispatcherTimer { Interval = expiration };
            timer.Tick += (_, _) =>
            {
                timer.Stop();
                Items.Remove(item);
            };
            timer.Start();
        }
    }
}
