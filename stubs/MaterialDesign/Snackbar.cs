// Stand-in for MaterialDesignThemes.Wpf (see DialogHost.cs): the queue of snackbar messages and
// the bar that shows them one at a time.
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace MaterialDesignThemes.Wpf
{
    public interface ISnackbarMessageQueue
    {
        /// <summary>
        /// The only Enqueue overload here, where the queue interface of MaterialDesignThemes
        /// declares several.
        /// </summary>
        void Enqueue(object content, object actionContent, Action actionHandler);
    }

    public class SnackbarMessageQueue : ISnackbarMessageQueue
    {
        private readonly Queue<Tuple<object, object, Action>> messages = new Queue<Tuple<object, object, Action>>();

        internal event EventHandler MessageEnqueued;

        public void Enqueue(object content, object actionContent, Action actionHandler)
        {
            lock (this.messages)
            {
                this.messages.Enqueue(Tuple.Create(content, actionContent, actionHandler));
            }
            this.MessageEnqueued?.Invoke(this, EventArgs.Empty);
        }

        internal Tuple<object, object, Action> Dequeue()
        {
            lock (this.messages)
            {
                return this.messages.Count > 0 ? this.messages.Dequeue() : null;
            }
        }
    }

    /// <summary>
    /// Shows the next message of its queue with its action button; the button runs the action and
    /// shows the message after it.
    /// </summary>
    public class Snackbar : Border
    {
        public static readonly DependencyProperty MessageQueueProperty =
            DependencyProperty.Register(nameof(MessageQueue), typeof(SnackbarMessageQueue), typeof(Snackbar),
                new PropertyMetadata(null, OnMessageQueueChanged));

        public Snackbar()
        {
            this.Background = Brushes.DimGray;
            this.Visibility = Visibility.Collapsed;
        }

        public SnackbarMessageQueue MessageQueue
        {
            get => (SnackbarMessageQueue)this.GetValue(MessageQueueProperty);
            set => this.SetValue(MessageQueueProperty, value);
        }

        private static void OnMessageQueueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var snackbar = (Snackbar)d;
            if (e.NewValue is SnackbarMessageQueue queue)
            {
                queue.MessageEnqueued += (sender, args) => snackbar.Dispatcher.BeginInvoke(new Action(snackbar.ShowNext));
                snackbar.ShowNext();
            }
        }

        private void ShowNext()
        {
            if (this.Visibility == Visibility.Visible)
            {
                return;
            }
            var message = this.MessageQueue?.Dequeue();
            if (message == null)
            {
                return;
            }
            var action = new Button { Content = message.Item2 };
            action.Click += (sender, e) =>
            {
                this.Visibility = Visibility.Collapsed;
                message.Item3?.Invoke();
                this.ShowNext();
            };
            var panel = new DockPanel { Margin = new Thickness(8) };
            DockPanel.SetDock(action, Dock.Right);
            panel.Children.Add(action);
            panel.Children.Add(new TextBlock { Text = message.Item1?.ToString(), Foreground = Brushes.White, TextWrapping = TextWrapping.Wrap });
            this.Child = panel;
            // The message stays until its button is clicked, whereas MaterialDesignThemes hides it
            // by itself after the queue's message duration.
            this.Visibility = Visibility.Visible;
        }
    }
}
