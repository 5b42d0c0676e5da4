// Stand-in for the MaterialDesignThemes package, which is not served here: only what TimeNetConnector calls
// or its views use, drawn with plain WPF controls.
using System;
using System.Collections.Concurrent;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Threading;

[assembly: XmlnsDefinition("http://materialdesigninxaml.net/winfx/xaml/themes", "MaterialDesignThemes.Wpf")]

namespace MaterialDesignThemes.Wpf
{
    /// <summary>
    /// Only four kinds exist here, while the real PackIconKind lists thousands of icons.
    /// </summary>
    public enum PackIconKind
    {
        Alert, AlertCircleOutline, InformationOutline, Update
    }

    // the kind of the icon, shown as its name
    public class PackIcon : ContentControl
    {
        /// <summary>
        /// The kind's name is shown as text, while the real PackIcon draws the icon's vector path.
        /// </summary>
        public static readonly DependencyProperty KindProperty = DependencyProperty.Register("Kind", typeof(PackIconKind), typeof(PackIcon),
            new PropertyMetadata(PackIconKind.InformationOutline, (d, e) => ((PackIcon)d).Content = e.NewValue.ToString()));

        public PackIconKind Kind
        {
            get { return (PackIconKind)GetValue(KindProperty); }
            set { SetValue(KindProperty, value); }
        }

        public PackIcon()
        {
            Content = Kind.ToString();
        }
    }

    public class SnackbarMessageQueue
    {
        private readonly ConcurrentQueue<object> _messages = new ConcurrentQueue<object>();

        internal event EventHandler MessageEnqueued;

        public void Enqueue(object content)
        {
            _messages.Enqueue(content);
            MessageEnqueued?.Invoke(this, EventArgs.Empty);
        }

        internal bool TryDequeue(out object content)
        {
            return _messages.TryDequeue(out content);
        }
    }

    // shows the messages of its queue one after another, each for a few seconds
    public class Snackbar : ContentControl
    {
        private static readonly TimeSpan _SHOW_TIME = TimeSpan.FromSeconds(3);

        public static readonly DependencyProperty MessageQueueProperty = DependencyProperty.Register("MessageQueue", typeof(SnackbarMessageQueue), typeof(Snackbar),
            new PropertyMetadata(null, (d, e) => ((Snackbar)d).QueueChanged((SnackbarMessageQueue)e.OldValue, (SnackbarMessageQueue)e.NewValue)));

        private readonly DispatcherTimer _timer;

        public SnackbarMessageQueue MessageQueue
        {
            get { return (SnackbarMessageQueue)GetValue(MessageQueueProperty); }
            set { SetValue(MessageQueueProperty, value); }
        }

        public Snackbar()
        {
            // Showing and hiding only switch Visibility, without the slide animation of the real
            // Snackbar.
            Visibility = Visibility.Collapsed;
            Background = Brushes.DimGray;
            Foreground = Brushes.White;
            Padding = new Thickness(12, 6, 12, 6);
            _timer = new DispatcherTimer { Interval = _SHOW_TIME };
            _timer.Tick += (s, e) => ShowNext();
        }

        private void QueueChanged(SnackbarMessageQueue oldQueue, SnackbarMessageQueue newQueue)
        {
            if (oldQueue != null)
            {
                oldQueue.MessageEnqueued -= MessageEnqueued;
            }
            if (newQueue != null)
            {
                newQueue.MessageEnqueued += MessageEnqueued;
                ShowNext();
            }
        }

        private void MessageEnqueued(object sender, EventArgs e)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (!_timer.IsEnabled)
                {
                    ShowNext();
                }
            }));
        }

        private void ShowNext()
        {
            object content;
            if (MessageQueue != null && MessageQueue.TryDequeue(out content))
            {
                Content = content;
                Visibility = Visibility.Visible;
                _timer.Start();
            }
            else
            {
                Visibility = Visibility.Collapsed;
                _timer.Stop();
            }
        }
    }

    // shows a dialog's content over its own children, modal, until CloseDialogCommand is executed
    public class DialogHost : Grid
    {
        public static readonly RoutedCommand CloseDialogCommand = new RoutedCommand("CloseDialog", typeof(DialogHost));

        private static DialogHost _current;

        private readonly Grid _overlay;
        private readonly ContentPresenter _dialogContent;
        private TaskCompletionSource<object> _result;

        static DialogHost()
        {
            CommandManager.RegisterClassCommandBinding(typeof(Window), new CommandBinding(CloseDialogCommand, (s, e) => _current?.Close(e.Parameter)));
        }

        public DialogHost()
        {
            _dialogContent = new ContentPresenter();
            _overlay = new Grid { Background = new SolidColorBrush(Color.FromArgb(0x80, 0, 0, 0)), Visibility = Visibility.Collapsed };
            _overlay.Children.Add(new Border
            {
                Background = Brushes.White,
                Padding = new Thickness(16),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Child = _dialogContent
            });
            SetZIndex(_overlay, int.MaxValue);
            Children.Add(_overlay);
            Loaded += (s, e) => _current = this;
            CommandBindings.Add(new CommandBinding(CloseDialogCommand, (s, e) => Close(e.Parameter)));
        }

        /// <summary>
        /// Uses whichever DialogHost loaded last, while the real Show without an identifier throws
        /// when several are loaded.
        /// </summary>
        public static Task<object> Show(object content)
        {
            if (_current == null)
            {
                throw new InvalidOperationException("No DialogHost is loaded.");
            }
            return _current.Open(content);
        }

        private Task<object> Open(object content)
        {
            // A dialog that is still open is closed with a null result and replaced, while the
            // real DialogHost throws when it is already open.
            _result?.TrySetResult(null);
            _result = new TaskCompletionSource<object>();
            _dialogContent.Content = content;
            _overlay.Visibility = Visibility.Visible;
            return _result.Task;
        }

        private void Close(object parameter)
        {
            _overlay.Visibility = Visibility.Collapsed;
            _dialogContent.Content = null;
            _result?.TrySetResult(parameter);
        }
    }
}
