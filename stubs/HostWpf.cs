// Stand-in for the host's two WPF pieces, compiled into the program: the clipboard helper, and a
// plain window in place of the host's full settings window, which is not rebuilt.
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;

namespace v2rayN.Common
{
    public static class WindowsUtils
    {
        /// <summary>The clipboard's text; null when there is none or the clipboard is busy.</summary>
        public static string? GetClipboardData()
        {
            try
            {
                return Clipboard.ContainsText() ? Clipboard.GetText() : null;
            }
            catch (ExternalException)
            {
                return null;
            }
        }
    }
}

namespace v2rayN.Views
{
    public sealed class HostSettingsWindow : Window
    {
        public HostSettingsWindow()
        {
            Title = "Расширенные настройки";
            Width = 360;
            Height = 160;
            Content = new TextBlock
            {
                Margin = new Thickness(16),
                TextWrapping = TextWrapping.Wrap,
                Text = "Заглушка: полное окно настроек VPN-клиента, на котором основана Вейра, здесь не воссоздано."
            };
        }
    }
}
