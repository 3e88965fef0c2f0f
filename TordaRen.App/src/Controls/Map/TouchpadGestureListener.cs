/*
 * Listens on a window's message hook for raw input from precision touchpads and raises Pan and
 * Pinch when exactly two fingers are down. The constructor registers the touchpad usage for the
 * window and installs WndProc only if registration succeeds. HandleRawInput copies each WM_INPUT
 * into a reused buffer and splits it into HID reports for ProcessReport. ProcessReport reads X, Y
 * and the tip switch per link collection and feeds two contacts to GestureTracker, using
 * per-device preparsed data and axis ranges that BuildDeviceInfo builds once and caches. Dispose
 * unhooks, unregisters and frees the cached preparsed buffers.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace TordaRen.App.Controls.Map;

/// Reads precision-touchpad finger contacts from the WM_INPUT stream of a window and turns two-finger movement into pan and pinch events. Each HID report is decoded with the device's preparsed data; contacts whose tip switch is down are normalized to the device's logical range and handed to a tracker that classifies the gesture. Contact IDs are not read.
internal sealed class TouchpadGestureListener : IDisposable {
  public event Action<Vector>? Pan;

  public event Action<double>? Pinch;

  /// <summary>
  /// True only when RegisterRawInputDevices succeeded; Dispose uses it to decide whether there is a
  /// hook and a registration to undo.
  /// </summary>
  public bool IsActive { get; }

  const int WmInput = 0x00FF;
  const uint RidInput = 0x10000003;
  const uint RidiPreparsedData = 0x20000005;
  const uint RimTypeHid = 2;
  const uint RidevRemove = 0x00000001;
  const int HidpInput = 0;
  const int HidpStatusSuccess = 0x00110000;
  const ushort GenericDesktopPage = 0x01;
  const ushort DigitizerPage = 0x0D;
  const ushort TouchpadUsage = 0x05;
  const ushort UsageX = 0x30;
  const ushort UsageY = 0x31;
  const ushort TipSwitchUsage = 0x42;

  /// <summary>
  /// Passed to GetRawInputData as the header size, and also used as the offset where the HID part
  /// (size, count, report bytes) begins in the buffer.
  /// </summary>
  static readonly int RawInputHeaderSize = Marshal.SizeOf<RAWINPUTHEADER>();

  readonly HwndSource _source;
  /// <summary>
  /// Keyed by raw-input device handle; a null value records a device whose preparsed data or axis
  /// caps could not be read, so it is not queried again on every message.
  /// </summary>
  readonly Dictionary<IntPtr, DeviceInfo?> _devices = [];
  readonly GestureTracker _tracker;
  /// <summary>
  /// Receives the digitizer usages that are on in one collection; its length is the limit passed to
  /// HidP_GetUsages.
  /// </summary>
  readonly ushort[] _usageScratch = new ushort[16];
  readonly List<Point> _contacts = new(2);
  /// <summary>
  /// Grows to the largest message seen and is then reused, so steady input does not allocate a new
  /// message buffer each time.
  /// </summary>
  byte[] _reportBuffer = [];
  bool _disposed;

  public TouchpadGestureListener(HwndSource source) {
    _source = source;
    _tracker = new GestureTracker();
    // Flags of zero with a target window means input arrives only while that window is in the
    // foreground.
    var device = new RAWINPUTDEVICE {
      UsagePage = DigitizerPage,
      Usage = TouchpadUsage,
      Flags = 0,
      Target = source.Handle,
    };
    IsActive = RegisterRawInputDevices([device], 1, (uint)Marshal.SizeOf<RAWINPUTDEVICE>());
    if (IsActive) {
      _source.AddHook(WndProc);
    }
  }

  public void Dispose() {
    if (_disposed) {
      return;
    }
    _disposed = true;
    if (IsActive) {
      _source.RemoveHook(WndProc);
      // A removal entry must carry a zero target; it stops raw touchpad input for this process.
      var device = new RAWINPUTDEVICE {
        UsagePage = DigitizerPage,
        Usage = TouchpadUsage,
        Flags = RidevRemove,
        Target = IntPtr.Zero,
      };
      RegisterRawInputDevices([device], 1, (uint)Marshal.SizeOf<RAWINPUTDEVICE>());
    }
    // OfType skips the null entries cached for unusable devices, which own no memory.
    foreach (var info in _devices.Values.OfType<DeviceInfo>()) {
      Marshal.FreeHGlobal(info.Preparsed);
    }
    _devices.Clear();
  }

  IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled) {
    if (msg == WmInput) {
      HandleRawInput(lParam);
    }
    // handled is left false so the default window procedure and other hooks still see WM_INPUT.
    return IntPtr.Zero;
  }

  void HandleRawInput(IntPtr hRawInput) {
    uint size = 0;
    // The first call, with a null buffer, only reports the needed size; a nonzero return is an
    // error.
    if (GetRawInputData(hRawInput, RidInput, IntPtr.Zero, ref size, (uint)RawInputHeaderSize) != 0 || size == 0) {
      return;
    }
    if (_reportBuffer.Length < size) {
      _reportBuffer = new byte[size];
    }
    // Pinned so the native call can write into the managed array without the GC moving it.
    GCHandle pin = GCHandle.Alloc(_reportBuffer, GCHandleType.Pinned);
    try {
      // The second call returns the number of bytes copied; anything other than the full size is
      // treated as a failed read.
      if (GetRawInputData(hRawInput, RidInput, pin.AddrOfPinnedObject(), ref size, (uint)RawInputHeaderSize) != size) {
        return;
      }
      byte[] buffer = _reportBuffer;
      // Only HID-type input carries touchpad reports; mouse and keyboard types are ignored.
      if (BitConverter.ToUInt32(buffer, 0) != RimTypeHid) {
        return;
      }
      // The device handle follows the two 4-byte fields, type and size, at the start of the
      // header.
      IntPtr device = new(BitConverter.ToInt64(buffer, 8));
      uint sizeHid = BitConverter.ToUInt32(buffer, RawInputHeaderSize);
      // count reports of sizeHid bytes each lie back to back after these two fields; for example,
      // sizeHid 30 and count 2 place them at dataOffset and dataOffset + 30.
      uint count = BitConverter.ToUInt32(buffer, RawInputHeaderSize + 4);
      int dataOffset = RawInputHeaderSize + 8;
      DeviceInfo? info = GetDeviceInfo(device);
      if (info is null || sizeHid == 0) {
        return;
      }
      for (int i = 0; i < count; i++) {
        ProcessReport(info, buffer, dataOffset + i * (int)sizeHid, (int)sizeHid);
      }
    } finally {
      pin.Free();
    }
  }

  void ProcessReport(DeviceInfo info, byte[] buffer, int offset, int length) {
    // The HidP readers take a report buffer and its length starting at index zero, so each report
    // is copied out of the shared buffer.
    var report = new byte[length];
    Buffer.BlockCopy(buffer, offset, report, 0, length);

    _contacts.Clear();
    // Each link collection found for the X axis is treated as one finger's contact.
    foreach (ushort collection in info.ContactCollections) {
      if (HidP_GetUsageValue(HidpInput, GenericDesktopPage, collection, UsageX, out uint x, info.Preparsed, report, (uint)length) != HidpStatusSuccess ||
          HidP_GetUsageValue(HidpInput, GenericDesktopPage, collection, UsageY, out uint y, info.Preparsed, report, (uint)length) != HidpStatusSuccess) {
        continue;
      }
      uint usageLength = (uint)_usageScratch.Length;
      bool tipDown = false;
      // Any status other than success, including a usage list longer than the scratch array,
      // leaves tipDown false, so the contact is skipped.
      if (HidP_GetUsages(HidpInput, DigitizerPage, collection, _usageScratch, ref usageLength, info.Preparsed, report, (uint)length) == HidpStatusSuccess) {
        for (int j = 0; j < usageLength; j++) {
          if (_usageScratch[j] == TipSwitchUsage) {
            tipDown = true;
            break;
          }
        }
      }
      if (!tipDown) {
        continue;
      }
      // Maps logical values to roughly 0..1; for example, MinX 0, RangeX 1000 and x 250 give 0.25.
      _contacts.Add(new Point((x - info.MinX) / info.RangeX, (y - info.MinY) / info.RangeY));
    }

    // One, three or more fingers end the gesture; the next two-finger report starts a fresh one
    // from its own origin.
    if (_contacts.Count != 2) {
      _tracker.Reset();
      return;
    }
    GestureUpdate update = _tracker.Update(_contacts[0], _contacts[1]);
    switch (update.Mode) {
      case GestureMode.Pan: Pan?.Invoke(update.Pan); break;
      // Pinch receives only the ratio, and GestureMode.None raises nothing.
      case GestureMode.Zoom: Pinch?.Invoke(update.Ratio); break;
    }
  }

  DeviceInfo? GetDeviceInfo(IntPtr device) {
    // Null results are cached too, so TryGetValue returns them without rebuilding.
    if (_devices.TryGetValue(device, out DeviceInfo? cached)) {
      return cached;
    }
    DeviceInfo? info = BuildDeviceInfo(device);
    _devices[device] = info;
    return info;
  }

  static DeviceInfo? BuildDeviceInfo(IntPtr device) {
    uint size = 0;
    // A nonzero return or a zero size means the device gives no preparsed data.
    if (GetRawInputDeviceInfo(device, RidiPreparsedData, IntPtr.Zero, ref size) != 0 || size == 0) {
      return null;
    }
    IntPtr preparsed = Marshal.AllocHGlobal((int)size);
    // Set only once DeviceInfo holds the pointer, so every early return frees the buffer in
    // finally and the success path leaves it for Dispose.
    bool ownershipTransferred = false;
    try {
      // uint.MaxValue is the error return when data is actually read.
      if (GetRawInputDeviceInfo(device, RidiPreparsedData, preparsed, ref size) == uint.MaxValue) {
        return null;
      }
      // No input value caps means no X/Y axes to read; the count also sizes the caps array that
      // TryReadAxis allocates.
      if (HidP_GetCaps(preparsed, out HIDP_CAPS caps) != HidpStatusSuccess || caps.NumberInputValueCaps == 0) {
        return null;
      }
      if (!TryReadAxis(preparsed, caps.NumberInputValueCaps, UsageX, out ushort[] collections, out double minX, out double rangeX)) {
        return null;
      }
      // If the Y axis caps cannot be read, Y is normalized with the X minimum and range.
      double minY = minX, rangeY = rangeX;
      if (TryReadAxis(preparsed, caps.NumberInputValueCaps, UsageY, out _, out double y0, out double y1)) {
        minY = y0;
        rangeY = y1;
      }
      var deviceInfo = new DeviceInfo {
        Preparsed = preparsed,
        ContactCollections = collections,
        MinX = minX,
        MinY = minY,
        RangeX = rangeX,
        RangeY = rangeY,
      };
      ownershipTransferred = true;
      return deviceInfo;
    } finally {
      if (!ownershipTransferred) {
        Marshal.FreeHGlobal(preparsed);
      }
    }
  }

  static bool TryReadAxis(IntPtr preparsed, ushort valueCapsCount, ushort usage, out ushort[] collections, out double min, out double range) {
    collections = [];
    min = 0;
    range = 1;
    var caps = new HIDP_VALUE_CAPS[valueCapsCount];
    ushort foundCount = valueCapsCount;
    // Link collection 0 asks for matching caps in every collection, and foundCount comes back as
    // the number actually filled.
    if (HidP_GetSpecificValueCaps(HidpInput, GenericDesktopPage, 0, usage, caps, ref foundCount, preparsed) != HidpStatusSuccess || foundCount == 0) {
      return false;
    }
    collections = new ushort[foundCount];
    for (int i = 0; i < foundCount; i++) {
      collections[i] = caps[i].LinkCollection;
    }
    // Only the first match supplies the logical range; the same min and range then normalize every
    // contact collection.
    min = caps[0].LogicalMin;
    double span = caps[0].LogicalMax - caps[0].LogicalMin;
    // A zero or inverted span becomes 1 so ProcessReport never divides by zero.
    range = span > 0 ? span : 1;
    return true;
  }

  enum GestureMode {
    None,
    Pan,
    Zoom
  }

  readonly record struct GestureUpdate(GestureMode Mode, Vector Pan, double Ratio) {
    /// <summary>
    /// Ratio 1 means no scale change.
    /// </summary>
    public static readonly GestureUpdate Idle = new(GestureMode.None, default, 1);
  }

  /// Classifies exactly two normalized contacts. Once the smoothed contacts have moved past a slop distance from where they landed, the gesture is fixed as a pan or a zoom; from then on each report yields its smoothed centroid delta or distance ratio, with movements below the noise floor or implausibly large ones dropped. Rotation is not reported.
  sealed class GestureTracker {
    /// <summary>
    /// All distances are in normalized touchpad units, where the full width or height is 1.
    /// </summary>
    const double MaxPanPerReport = 0.1;
    const double CentroidSmoothing = 0.5;
    const double DistanceSmoothing = 0.3;
    const double PanNoiseFloor = 0.0015;
    const double ZoomNoiseFloor = 0.005;
    /// <summary>
    /// Pan intent is measured as centroid travel; zoom intent is the absolute natural log of
    /// current over original finger distance, so 0.04 is roughly a 4% spread change.
    /// </summary>
    const double PanIntentSlop = 0.01;
    const double ZoomIntentSlop = 0.04;

    bool _active;
    GestureMode _mode;
    Point _originCentroid;
    double _originDistance;
    Point _smoothCentroid;
    double _smoothDistance;
    Point _prevCentroid;
    double _prevDistance;

    public void Reset() {
      _active = false;
      _mode = GestureMode.None;
    }

    public GestureUpdate Update(Point a, Point b) {
      var centroid = new Point((a.X + b.X) / 2, (a.Y + b.Y) / 2);
      double distance = (b - a).Length;
      // The first update after Reset only seeds the origin, smoothed and previous values, and
      // reports nothing.
      if (!_active) {
        _active = true;
        _mode = GestureMode.None;
        _originCentroid = _smoothCentroid = _prevCentroid = centroid;
        _originDistance = _smoothDistance = _prevDistance = distance;
        return GestureUpdate.Idle;
      }

      // Exponential smoothing: a smoothed X of 0.40 and a raw X of 0.44 with factor 0.5 give 0.42.
      _smoothCentroid = new Point(_smoothCentroid.X + (centroid.X - _smoothCentroid.X) * CentroidSmoothing,
        _smoothCentroid.Y + (centroid.Y - _smoothCentroid.Y) * CentroidSmoothing);
      _smoothDistance += (distance - _smoothDistance) * DistanceSmoothing;

      Vector pan = _smoothCentroid - _prevCentroid;
      double ratio = _prevDistance > 0 && _smoothDistance > 0 ? _smoothDistance / _prevDistance : 1;
      // Previous values advance on every report, even when the result is dropped below, so
      // discarded movement is not added to the next delta.
      _prevCentroid = _smoothCentroid;
      _prevDistance = _smoothDistance;

      if (_mode == GestureMode.None) {
        Vector totalPan = _smoothCentroid - _originCentroid;
        double totalPanDist = totalPan.Length;
        double totalZoomDist = _originDistance > 0 && _smoothDistance > 0 ? Math.Abs(Math.Log(_smoothDistance / _originDistance)) : 0;
        if (totalPanDist < PanIntentSlop && totalZoomDist < ZoomIntentSlop) {
          return GestureUpdate.Idle;
        }
        // Each total is divided by its slop, so the axis that passed its threshold by more wins;
        // for example, pan 0.012 scores 1.2 and a log spread of 0.02 scores 0.5, giving Pan. Ties
        // go to Pan, and the choice holds until Reset.
        _mode = totalPanDist / PanIntentSlop >= totalZoomDist / ZoomIntentSlop ? GestureMode.Pan : GestureMode.Zoom;
      }
      if (_mode == GestureMode.Pan) {
        double panDist = pan.Length;
        // Deltas at or under 0.0015 are noise, and deltas at or over 0.1 are treated as jumps;
        // both yield Idle.
        return panDist <= PanNoiseFloor || panDist >= MaxPanPerReport ? GestureUpdate.Idle : new GestureUpdate(GestureMode.Pan, pan, ratio);
      }
      double logRatio = Math.Abs(Math.Log(ratio));
      // A ratio at or below 0.5 or at or above 2 is dropped as a jump, and one within about 0.5%
      // of 1 as noise; the pan vector is carried along, but the listener uses only Ratio.
      return ratio <= 0.5 || ratio >= 2 || logRatio <= ZoomNoiseFloor ? GestureUpdate.Idle : new GestureUpdate(GestureMode.Zoom, pan, ratio);
    }
  }

  /// <summary>
  /// Preparsed points to unmanaged memory from BuildDeviceInfo, which this object does not free;
  /// the listener's Dispose does.
  /// </summary>
  sealed class DeviceInfo {
    public required IntPtr Preparsed { get; init; }
    public required ushort[] ContactCollections { get; init; }
    public required double MinX { get; init; }
    public required double MinY { get; init; }
    public required double RangeX { get; init; }
    public required double RangeY { get; init; }
  }

  [StructLayout(LayoutKind.Sequential)]
  struct RAWINPUTDEVICE {
    public ushort UsagePage;
    public ushort Usage;
    public uint Flags;
    public IntPtr Target;
  }

  [StructLayout(LayoutKind.Sequential)]
  struct RAWINPUTHEADER {
    public uint Type;
    public uint Size;
    public IntPtr Device;
    public IntPtr WParam;
  }

  [StructLayout(LayoutKind.Sequential)]
  struct HIDP_CAPS {
    public ushort Usage;
    public ushort UsagePage;
    public ushort InputReportByteLength;
    public ushort OutputReportByteLength;
    public ushort FeatureReportByteLength;
    /// <summary>
    /// Seventeen reserved ushorts keep the count fields that follow at their native offsets.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 17)]
    public ushort[] Reserved;
    public ushort NumberLinkCollectionNodes;
    public ushort NumberInputButtonCaps;
    public ushort NumberInputValueCaps;
    public ushort NumberInputDataIndices;
    public ushort NumberOutputButtonCaps;
    public ushort NumberOutputValueCaps;
    public ushort NumberOutputDataIndices;
    public ushort NumberFeatureButtonCaps;
    public ushort NumberFeatureValueCaps;
    public ushort NumberFeatureDataIndices;
  }

  // Only the fields this file reads are named; the rest of HIDP_VALUE_CAPS is covered by the explicit layout and size.
  [StructLayout(LayoutKind.Explicit, Size = 72)]
  struct HIDP_VALUE_CAPS {
    [FieldOffset(6)]
    public ushort LinkCollection;
    [FieldOffset(40)]
    public int LogicalMin;
    [FieldOffset(44)]
    public int LogicalMax;
  }

  [DllImport("user32.dll", SetLastError = true)]
  static extern bool RegisterRawInputDevices([In] RAWINPUTDEVICE[] devices, uint deviceCount, uint size);

  /// <summary>
  /// Returns the byte count copied, or sets the required size when data is IntPtr.Zero.
  /// </summary>
  [DllImport("user32.dll")]
  static extern uint GetRawInputData(IntPtr hRawInput, uint command, IntPtr data, ref uint size, uint headerSize);

  // data is IntPtr so that the size-only query can pass IntPtr.Zero.
  [DllImport("user32.dll")]
  static extern uint GetRawInputDeviceInfo(IntPtr device, uint command, IntPtr data, ref uint size);

  [DllImport("hid.dll")]
  static extern int HidP_GetCaps(IntPtr preparsed, out HIDP_CAPS caps);

  [DllImport("hid.dll")]
  static extern int HidP_GetSpecificValueCaps(int reportType, ushort usagePage, ushort linkCollection, ushort usage, [In, Out] HIDP_VALUE_CAPS[] valueCaps, ref ushort length, IntPtr preparsed);

  [DllImport("hid.dll")]
  static extern int HidP_GetUsageValue(int reportType, ushort usagePage, ushort linkCollection, ushort usage, out uint value, IntPtr preparsed, byte[] report, uint reportLength);

  [DllImport("hid.dll")]
  static extern int HidP_GetUsages(int reportType, ushort usagePage, ushort linkCollection, [In, Out] ushort[] usageList, ref uint usageLength, IntPtr preparsed, byte[] report, uint reportLength);
}
