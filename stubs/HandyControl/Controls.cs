// Stand-in for the HandyControl library, which is not served here: only the controls that this
// program's XAML uses, written for it.
using System;
using System.Drawing;
using System.Reflection;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;

[assembly: XmlnsDefinition("https://handyorg.github.io/handycontrol", "HandyControl.Controls")]

namespace HandyControl.Controls
{
    /// <summary>
    /// 加载中的转圈指示器。
    /// </summary>
    public class LoadingCircle : System.Windows.Controls.Decorator
    {
        public LoadingCircle()
        {
            var rotate = new RotateTransform();
            Child = new Ellipse
            {
                Width = 32,
                Height = 32,
                Stroke = System.Windows.Media.Brushes.DodgerBlue,
                StrokeThickness = 4,
                StrokeDashArray = new DoubleCollection { 4, 2 },
                RenderTransformOrigin = new System.Windows.Point(0.5, 0.5),
                RenderTransform = rotate
            };
            rotate.BeginAnimation(RotateTransform.AngleProperty,
                new DoubleAnimation(0, 360, TimeSpan.FromSeconds(1)) { RepeatBehavior = RepeatBehavior.Forever });
        }
    }

    /// <summary>
    /// 托盘图标：左键单击触发 Click，右键单击打开 ContextMenu，程序退出时离开托盘。
    /// </summary>
    public class NotifyIcon : FrameworkElement
    {
        public static readonly RoutedEvent ClickEvent = EventManager.RegisterRoutedEvent(
            "Click", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(NotifyIcon));

        private System.Windows.Forms.NotifyIcon _TrayIcon { get; set; }

        /// <summary>
        /// This plain property is copied to the tray icon once, when the icon is created, so later
        /// changes never reach the tray. HandyControl declares Text as a dependency property
        /// instead.
        /// </summary>
        public string Text { get; set; }

        public event RoutedEventHandler Click
        {
            add { AddHandler(ClickEvent, value); }
            remove { RemoveHandler(ClickEvent, value); }
        }

        public NotifyIcon()
        {
            Visibility = Visibility.Collapsed;
            Loaded += (s, e) =>
            {
                if (_TrayIcon != null)
                    return;
                _TrayIcon = new System.Windows.Forms.NotifyIcon
                {
                    Icon = Icon.ExtractAssociatedIcon(Assembly.GetEntryAssembly().Location),
                    Text = Text,
                    Visible = true
                };
                _TrayIcon.MouseClick += TrayIcon_MouseClick;
                Dispatcher.ShutdownStarted += (sender, args) => _TrayIcon.Dispose();
            };
        }

        private void TrayIcon_MouseClick(object sender, System.Windows.Forms.MouseEventArgs e)
        {
            if (e.Button == System.Windows.Forms.MouseButtons.Left)
            {
                RaiseEvent(new RoutedEventArgs(ClickEvent, this));
            }
            else if (e.Button == System.Windows.Forms.MouseButtons.Right && ContextMenu != null)
            {
                ContextMenu.Placement = PlacementMode.MousePoint;
                ContextMenu.IsOpen = true;
            }
        }
    }

    /// <summary>
    /// 附加属性：输入框为空时显示的提示文字。
    /// </summary>
    public static class InfoElement
    {
        public static readonly DependencyProperty PlaceholderProperty = DependencyProperty.RegisterAttached(
            "Placeholder", typeof(string), typeof(InfoElement), new PropertyMetadata(null));

        public static string GetPlaceholder(DependencyObject element) => (string)element.GetValue(PlaceholderProperty);

        public static void SetPlaceholder(DependencyObject element, string value) => element.SetValue(PlaceholderProperty, value);
    }

    /// <summary>
    /// 为空时显示 InfoElement.Placeholder 的输入框。
    /// </summary>
    public class TextBox : System.Windows.Controls.TextBox
    {
        public TextBox()
        {
            Loaded += (s, e) => UpdatePlaceholder();
            TextChanged += (s, e) => UpdatePlaceholder();
        }

        private void UpdatePlaceholder()
        {
            var placeholder = InfoElement.GetPlaceholder(this);
            if (string.IsNullOrEmpty(Text) && !string.IsNullOrEmpty(placeholder))
            {
                var hint = new System.Windows.Controls.TextBlock { Text = placeholder, Foreground = System.Windows.Media.Brushes.Gray };
                Background = new VisualBrush(hint) { AlignmentX = AlignmentX.Left, Stretch = Stretch.None };
            }
            else
            {
                ClearValue(BackgroundProperty);
            }
        }
    }
}
