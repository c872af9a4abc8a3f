// Stand-in for MaterialDesignThemes.Wpf, which no registry here serves: a plain DialogHost that
// shows a dialog's content over the window it holds, and a snackbar that shows queued messages.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace MaterialDesignThemes.Wpf
{
    /// <summary>
    /// Empty in this stub; the closing arguments of MaterialDesignThemes carry the close parameter
    /// and can cancel the close.
    /// </summary>
    public class DialogClosingEventArgs : RoutedEventArgs
    {
    }

    /// <summary>
    /// Holds the window's content; Show lays the dialog over it until CloseDialogCommand runs in it.
    /// </summary>
    public class DialogHost : Grid
    {
        public static readonly RoutedCommand CloseDialogCommand = new RoutedCommand();

        private static readonly List<DialogHost> LoadedHosts = new List<DialogHost>();

        private readonly Stack<KeyValuePair<Border, TaskCompletionSource<object>>> openDialogs =
            new Stack<KeyValuePair<Border, TaskCompletionSource<object>>>();

        public DialogHost()
        {
            this.CommandBindings.Add(new CommandBinding(CloseDialogCommand, (sender, e) => this.Close(e.Parameter)));
            // Known from the start, so a window may show a dialog in its own Loaded handler.
            LoadedHosts.Add(this);
            this.Loaded += (sender, e) =>
            {
                if (!LoadedHosts.Contains(this))
                {
                    LoadedHosts.Add(this);
                }
            };
            this.Unloaded += (sender, e) => LoadedHosts.Remove(this);
        }

        public object Identifier { get; set; }

        public static Task<object> Show(object content)
        {
            return Show(content, null);
        }

        public static Task<object> Show(object content, object dialogIdentifier)
        {
            // With no identifier, the first known host is taken, where MaterialDesignThemes throws
            // if several DialogHosts are loaded.
            var host = LoadedHosts.FirstOrDefault(h => dialogIdentifier == null || Equals(h.Identifier, dialogIdentifier));
            if (host == null)
            {
                throw new InvalidOperationException("No loaded DialogHost has the identifier " + dialogIdentifier);
            }
            return host.Open(content);
        }

        /// <summary>
        /// A host that already shows a dialog stacks the new one on top, where MaterialDesignThemes
        /// throws for a host that is open.
        /// </summary>
        private Task<object> Open(object content)
        {
            var overlay = new Border
            {
                Background = new SolidColorBrush(Color.FromArgb(0x80, 0, 0, 0)),
                Child = new Border
                {
                    Background = Brushes.White,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                    Child = new ContentPresenter { Content = content }
                }
            };
            SetRowSpan(overlay, Math.Max(1, this.RowDefinitions.Count));
            SetColumnSpan(overlay, Math.Max(1, this.ColumnDefinitions.Count));
            this.Children.Add(overlay);
            var completion = new TaskCompletionSource<object>();
            this.openDialogs.Push(new KeyValuePair<Border, TaskCompletionSource<object>>(overlay, completion));
            overlay.Focusable = true;
            overlay.Focus();
            return completion.Task;
        }

        private void Close(object parameter)
        {
            if (this.openDialogs.Count > 0)
            {
                var dialog = this.openDialogs.Pop();
                this.Children.Remove(dialog.Key);
                dialog.Value.SetResult(parameter);
            }
        }
    }
}
