// Stand-in for the Hardcodet.NotifyIcon.Wpf package (not served here): the members this project uses. The
// TaskbarIcon puts an icon in the notification area (Shell_NotifyIcon, with a message-only window for its
// clicks) and opens its TrayPopup beside the mouse on a left click.
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Imaging;

[assembly: XmlnsDefinition("http://www.hardcodet.net/taskbar", "Hardcodet.Wpf.TaskbarNotification")]

namespace Hardcodet.Wpf.TaskbarNotification
{
    public class TaskbarIcon : FrameworkElement, IDisposable
    {
        private const int CallbackMessage = 0x0400 + 1; // WM_USER + 1
        private const int WmLButtonUp = 0x0202;
        private const uint NimAdd = 0, NimModify = 1, NimDelete = 2;
        private const uint NifMessage = 1, NifIcon = 2, NifTip = 4;

        private HwndSource? _messageWindow;
        private IntPtr _icon;
        private bool _added;

        public static readonly DependencyProperty IconSourceProperty = DependencyProperty.Register(
            nameof(IconSource), typeof(ImageSource), typeof(TaskbarIcon), new PropertyMetadata(null, (d, _) => ((TaskbarIcon)d).UpdateIcon()));

        public static readonly DependencyProperty ToolTipTextProperty = DependencyProperty.Register(
            nameof(ToolTipText), typeof(string), typeof(TaskbarIcon), new PropertyMetadata(string.Empty, (d, _) => ((TaskbarIcon)d).UpdateIcon()));

        public static readonly DependencyProperty TrayPopupProperty = DependencyProperty.Register(
            nameof(TrayPopup), typeof(UIElement), typeof(TaskbarIcon), new PropertyMetadata(null, (d, e) => ((TaskbarIcon)d).OnTrayPopupChanged((UIElement?)e.NewValue)));

        public static readonly DependencyProperty ParentTaskbarIconProperty = DependencyProperty.RegisterAttached(
            "ParentTaskbarIcon", typeof(TaskbarIcon), typeof(TaskbarIcon), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.Inherits));

        public ImageSource? IconSource
        {
            get => (ImageSource?)GetValue(IconSourceProperty);
            set => SetValue(IconSourceProperty, value);
        }

        public string ToolTipText
        {
            get => (string)GetValue(ToolTipTextProperty);
            set => SetValue(ToolTipTextProperty, value);
        }

        public UIElement? TrayPopup
        {
            get => (UIElement?)GetValue(TrayPopupProperty);
            set => SetValue(TrayPopupProperty, value);
        }

        /// <summary>
        /// The popup that hosts TrayPopup.
        /// </summary>
        public Popup? TrayPopupResolved { get; private set; }

        public static TaskbarIcon? GetParentTaskbarIcon(DependencyObject element) => (TaskbarIcon?)element.GetValue(ParentTaskbarIconProperty);

        public static void SetParentTaskbarIcon(DependencyObject element, TaskbarIcon? value) => element.SetValue(ParentTaskbarIconProperty, value);

        public void Dispose()
        {
            if (_added)
            {
                var data = NewData();
                Shell_NotifyIconW(NimDelete, ref data);
                _added = false;
            }

            _messageWindow?.Dispose();
            _messageWindow = null;
            DestroyIconHandle();
            GC.SuppressFinalize(this);
        }

        private void OnTrayPopupChanged(UIElement? content)
        {
            if (content is not null)
            {
                SetParentTaskbarIcon(content, this);
            }

            TrayPopupResolved = content is null ? null : new Popup
            {
                Child = content,
                Placement = PlacementMode.Mouse,
                StaysOpen = false,
                AllowsTransparency = true,
                DataContext = DataContext,
            };
        }

        private void UpdateIcon()
        {
            if (IconSource is not BitmapSource bitmap)
            {
                return;
            }

            if (_messageWindow is null)
            {
                _messageWindow = new HwndSource(new HwndSourceParameters("TaskbarIcon") { ParentWindow = new IntPtr(-3) }); // HWND_MESSAGE
                _messageWindow.AddHook(WndProc);
            }

            DestroyIconHandle();
            _icon = CreateIconHandle(bitmap);
            var data = NewData();
            _added = Shell_NotifyIconW(_added ? NimModify : NimAdd, ref data) || _added;
        }

        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            if (msg == CallbackMessage && (lParam.ToInt64() & 0xFFFF) == WmLButtonUp && TrayPopupResolved is { } popup)
            {
                popup.DataContext ??= DataContext;
                popup.IsOpen = true;
                if (PresentationSource.FromVisual(popup.Child) is HwndSource source)
                {
                    SetForegroundWindow(source.Handle);
                }

                handled = true;
            }

            return IntPtr.Zero;
        }

        private NotifyIconData NewData() => new()
        {
            cbSize = (uint)Marshal.SizeOf<NotifyIconData>(),
            hWnd = _messageWindow?.Handle ?? IntPtr.Zero,
            uID = 1,
            uFlags = NifMessage | NifIcon | NifTip,
            uCallbackMessage = CallbackMessage,
            hIcon = _icon,
            szTip = ToolTipText ?? string.Empty,
        };

        private static IntPtr CreateIconHandle(BitmapSource source)
        {
            var bgra = new FormatConvertedBitmap(source, PixelFormats.Bgra32, null, 0);
            int width = bgra.PixelWidth, height = bgra.PixelHeight, stride = width * 4;
            var pixels = new byte[stride * height];
            bgra.CopyPixels(pixels, stride, 0);
            var color = CreateBitmap(width, height, 1, 32, pixels);
            var mask = CreateBitmap(width, height, 1, 1, new byte[((width + 15) / 16 * 2) * height]);
            var info = new IconInfo { fIcon = true, hbmMask = mask, hbmColor = color };
            var icon = CreateIconIndirect(ref info);
            DeleteObject(color);
            DeleteObject(mask);
            return icon;
        }

        private void DestroyIconHandle()
        {
            if (_icon != IntPtr.Zero)
            {
                DestroyIcon(_icon);
                _icon = IntPtr.Zero;
            }
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct NotifyIconData
        {
            public uint cbSize;
            public IntPtr hWnd;
            public uint uID;
            public uint uFlags;
            public uint uCallbackMessage;
            public IntPtr hIcon;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string szTip;
            public uint dwState;
            public uint dwStateMask;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)] public string szInfo;
            public uint uVersion;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)] public string szInfoTitle;
            public uint dwInfoFlags;
            public Guid guidItem;
            public IntPtr hBalloonIcon;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct IconInfo
        {
            [MarshalAs(UnmanagedType.Bool)] public bool fIcon;
            public int xHotspot;
            public int yHotspot;
            public IntPtr hbmMask;
            public IntPtr hbmColor;
        }

        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool Shell_NotifyIconW(uint message, ref NotifyIconData data);

        [DllImport("user32.dll")]
        private static extern IntPtr CreateIconIndirect(ref IconInfo info);

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool DestroyIcon(IntPtr icon);

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool SetForegroundWindow(IntPtr hwnd);

        [DllImport("gdi32.dll")]
        private static extern IntPtr CreateBitmap(int width, int height, uint planes, uint bitCount, byte[] bits);

        [DllImport("gdi32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool DeleteObject(IntPtr handle);
    }
}
