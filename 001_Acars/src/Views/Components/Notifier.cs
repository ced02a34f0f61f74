using Notification.Wpf;

namespace Acars.Views.Components;

/// <summary>
/// In-app notifications in the main window's NotificationArea. The manager is made on the first
/// message, so creating a Notifier touches no window.
/// </summary>
public class Notifier : IDisposable
{
    private const string AreaName = "NotificationArea";

    private NotificationManager _manager;
    private bool _disposed;

    public void Info(string message) => Show(message, NotificationType.Information);

    public void Warning(string message) => Show(message, NotificationType.Warning);

    public void Error(string message) => Show(message, NotificationType.Error);

    public void Dispose()
    {
        _disposed = true;
    }

    private void Show(string message, NotificationType type)
    {
        if (_disposed)
        {
            return;
        }

        _manager ??= new NotificationManager();
        _manager.Show("", message, type, AreaName);
    }
}
