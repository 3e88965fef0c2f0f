/*
 * Shows Windows toast notifications by calling WinRT through raw COM interface pointers and vtable
 * slots. The constructor initializes WinRT and writes a display name and icon path under the
 * current user's AppUserModelId registry key. Send escapes the text into toast XML, then runs
 * CreateXmlDocument, CreateToastNotification and CreateNotificationManager in that order before
 * calling Show on the notifier. Each COM pointer a call creates is released in a finally block,
 * while class-name and app-id HSTRINGs are created on first use, kept in fields and deleted in
 * Dispose. When initialization fails, Send only logs a warning.
 */
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security;
using TordaRen.Core.Interfaces.Notification;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;

namespace TordaRen.App.Notification;

/// <summary>
/// Provides native toast notifications for the application using WinRT API.
/// </summary>
public sealed class ToastNotificationSender : INativeNotificationSender, IDisposable
{
    /// <summary>
    /// Slots 0 to 5 of a WinRT vtable hold the three IUnknown and three IInspectable methods, so an
    /// interface's first own method sits at slot 6. The byte offset read is IntPtr.Size times the
    /// slot, for example 8 × 6 = 48 in a 64-bit process.
    /// </summary>
    private const int FIRST_INTERFACE_METHOD_VTABLE_INDEX = 6;
    /// <summary>
    /// Interface ids passed to QueryInterface and RoGetActivationFactory. The vtable slots read
    /// later assume the returned pointer is exactly that interface, so an id and the delegate used
    /// on its pointer must change together.
    /// </summary>
    private static readonly Guid IID_IXmlDocumentIO = new(0x6cd0e74e, 0xee65, 0x4489, 0x9e, 0xbf, 0xca, 0x43, 0xe8, 0x7b, 0xa6, 0x37);
    private static readonly Guid IID_IToastNotificationFactory = new(0x04124b20, 0x82c6, 0x4229, 0xb1, 0x09, 0xfd, 0x9e, 0xd4, 0x66, 0x2b, 0x53);
    private static readonly Guid IID_IToastNotificationManagerStatics = new(0x50ac103f, 0xd235, 0x4598, 0xbb, 0xef, 0x98, 0xfe, 0x4d, 0x1a, 0x3a, 0xd4);

    private readonly ILogger<ToastNotificationSender> _logger;
    private readonly bool _initialized;
    private readonly string _fullIconPath;
    /// <summary>
    /// Cached HSTRING handles. Zero means not created yet; once created, a handle is reused by
    /// every later Send until Dispose deletes it.
    /// </summary>
    private nint _hXmlDocClassNameStr;
    private nint _hToastNotificationClassNameStr;
    private nint _hToastNotificationManagerClassNameStr;
    private nint _appIdStr;

    /// <summary>
    /// Signatures for vtable methods called through function pointers. The first argument is the
    /// interface pointer itself, and the int result is an HRESULT checked with
    /// Marshal.ThrowExceptionForHR after each call.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int CreateToastNotificationDelegate(
        nint @this,
        nint xmlDocument,
        out nint notification);

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int CreateToastNotifierWithIdDelegate(
        nint @this,
        nint hStringAppId,
        out nint notifier);
    
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int LoadXmlDelegate(
        nint @this,
        nint hStringXml);
    
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int ToastNotifierShowDelegate(
        nint @this,
        nint notification);
    
    private const string WinRtDll = "api-ms-win-core-winrt-l1-1-0.dll";
    private const string WinRtStringDll = "api-ms-win-core-winrt-string-l1-1-0.dll";
    
    [DllImport(WinRtDll)]
    private static extern int RoInitialize(uint initType);
    
    [DllImport(WinRtDll)]
    private static extern void RoUninitialize();
    
    [DllImport(WinRtDll)]
    private static extern int RoActivateInstance(nint activatableClassId, out nint instance);

    [DllImport(WinRtDll)]
    private static extern int RoGetActivationFactory(nint activatableClassId, in Guid iid, out nint factory);
    
    /// <summary>
    /// The length argument counts UTF-16 code units, which is what string.Length gives, so every
    /// call passes the Length of the same string it converts.
    /// </summary>
    [DllImport(WinRtStringDll, CharSet = CharSet.Unicode)]
    private static extern int WindowsCreateString(
        [MarshalAs(UnmanagedType.LPWStr)] string sourceString,
        uint length,
        out nint hString);

    [DllImport(WinRtStringDll)]
    private static extern int WindowsDeleteString(nint hString);

    public ToastNotificationSender(ILogger<ToastNotificationSender> logger)
    {
        _logger = logger;

        var initResult = RoInitialize(1);
        // Read as unsigned, a negative HRESULT becomes a large value. So only results 0 and 1,
        // plus the one code compared explicitly, count as initialized; any other result leaves
        // _initialized false.
        if (initResult == unchecked((int)0x80010106) || (uint)initResult <= 1)
        {
            // Successfully initialized
            _initialized = true;
            _logger.LogInformation("WinRT initialized successfully");
        }
        else
        {
            _logger.LogError("Unable to initialize WinRT. Error: {ErrorCode}", initResult);
            // On failure the icon path is left empty and nothing is written to the registry, since
            // Send returns before building any XML that would use them.
            _fullIconPath = string.Empty;
            return;
        }

        // Resolve icon path for AUMID (must be unique for app)
        var dir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location)!;
        // The path is resolved against the executing assembly's directory rather than the process
        // working directory, so it does not depend on where the app is launched from.
        _fullIconPath = Path.GetFullPath("Resources/Images/mainIcon.png", dir);

        // The subkey name must stay equal to the app id string in CreateNotificationManager, which
        // creates the notifier with that id. CreateSubKey opens the key if it already exists, so
        // both values are rewritten on every construction.
        using var key = Registry.CurrentUser.CreateSubKey(@"Software\Classes\AppUserModelId\TordaRenVPN");

        key.SetValue("DisplayName", "TordaRen VPN");
        key.SetValue("IconUri", _fullIconPath);
    }
    
    public void Send(string title, string description)
    {
        if (!_initialized)
        {
            _logger.LogWarning("Toast notification cannot be sent because WinRT was not properly initialized");
            return;
        }

        // Title and description are inserted into XML, so characters such as < and & are escaped.
        // Left unescaped, they could break the markup and make LoadXml fail.
        var escapedTitle = SecurityElement.Escape(title);
        var escapedDescription = SecurityElement.Escape(description);
            
        // Toast XML
        var xml = $"""
                   <?xml version="1.0" encoding="utf-8"?>
                   <toast>
                     <visual>
                       <binding template="ToastGeneric">
                         <text>{escapedTitle}</text>
                         <text>{escapedDescription}</text>
                         <image src="file:///{SecurityElement.Escape(_fullIconPath)}" placement="appLogoOverride" hint-crop="circle" />
                       </binding>
                     </visual>
                   </toast>
                   """;

        // Starting at zero lets the finally block release only objects actually created, for
        // example just xmlDoc when CreateToastNotification throws. The exception still reaches the
        // caller after cleanup.
        nint xmlDoc = 0;
        nint toast = 0;
        nint notifier = 0;

        try
        {
            xmlDoc = CreateXmlDocument(xml);
            toast = CreateToastNotification(xmlDoc);
            notifier = CreateNotificationManager();
            
            // Show is the notifier's first own method, so it is read from slot 6 of the vtable of
            // the pointer CreateNotificationManager returned.
            var method = Marshal.GetDelegateForFunctionPointer<ToastNotifierShowDelegate>(
                Marshal.ReadIntPtr(Marshal.ReadIntPtr(notifier), IntPtr.Size * FIRST_INTERFACE_METHOD_VTABLE_INDEX));
            var hr = method(notifier, toast);
            Marshal.ThrowExceptionForHR(hr);
        }
        finally
        {
            // Each pointer Send received ownership of is released once here. Marshal.Release
            // returns the remaining count, and only a negative value is logged.
            if (xmlDoc != nint.Zero)
            {
                var refResult = Marshal.Release(xmlDoc);
                if (refResult < 0)
                {
                    _logger.LogWarning("Unable to release XML document. Error: {ErrorCode}", refResult);
                }
            }

            if (toast != nint.Zero)
            {
                var refResult = Marshal.Release(toast);
                if (refResult < 0)
                {
                    _logger.LogWarning("Unable to release notification object. Error: {ErrorCode}", refResult);
                }
            }

            if (notifier != nint.Zero)
            {
                var refResult = Marshal.Release(notifier);
                if (refResult < 0)
                {
                    _logger.LogWarning("Unable to release notification manager. Error: {ErrorCode}", refResult);
                }
            }
        }
    }

    /// <summary>
    /// Activates a WinRT XmlDocument, loads the XML into it through IXmlDocumentIO, and returns the
    /// activated IInspectable pointer, whose reference the caller owns and must release. The
    /// IXmlDocumentIO reference and the XML HSTRING are freed in finally.
    /// </summary>
    private nint CreateXmlDocument(string xml)
    {
        nint docX = nint.Zero;
        nint hXml = nint.Zero;

        try
        {
            // Create HSTRING for class name string
            if (_hXmlDocClassNameStr == 0)
            {
                var hrCn = WindowsCreateString(
                    "Windows.Data.Xml.Dom.XmlDocument",
                    (uint)"Windows.Data.Xml.Dom.XmlDocument".Length,
                    out _hXmlDocClassNameStr);
                Marshal.ThrowExceptionForHR(hrCn);
            }

            // Activate XmlDocument
            var hrAct = RoActivateInstance(_hXmlDocClassNameStr, out var docInsp);
            Marshal.ThrowExceptionForHR(hrAct);

            // QI IXmlDocumentIO
            var hrQi = Marshal.QueryInterface(docInsp, in IID_IXmlDocumentIO, out docX);
            Marshal.ThrowExceptionForHR(hrQi);

            // Create HSTRING for XML
            var hr = WindowsCreateString(xml, (uint)xml.Length, out hXml);
            Marshal.ThrowExceptionForHR(hr);

            // Call IXmlDocumentIO::LoadXml (vtable index 6)
            var xmlm = Marshal.GetDelegateForFunctionPointer<LoadXmlDelegate>(
                Marshal.ReadIntPtr(Marshal.ReadIntPtr(docX), IntPtr.Size * FIRST_INTERFACE_METHOD_VTABLE_INDEX));
            hr = xmlm(docX, hXml);
            Marshal.ThrowExceptionForHR(hr);

            return docInsp;
        }
        finally
        {
            if (docX != nint.Zero)
            {
                var refResult = Marshal.Release(docX);
                if (refResult < 0)
                {
                    _logger.LogWarning("Unable to release XML document IO interface. Error: {ErrorCode}", refResult);
                }
            }

            if (hXml != nint.Zero)
            {
                var refResult = WindowsDeleteString(hXml);
                if (refResult < 0)
                {
                    _logger.LogWarning("Unable to release toast XML string. Error: {ErrorCode}", refResult);
                }
            }
        }
    }

    /// <summary>
    /// Builds a ToastNotification from the loaded XmlDocument through the class's activation
    /// factory, since it is created from a document rather than activated empty. The factory is
    /// released in finally; the returned notification belongs to the caller, and Send releases it.
    /// </summary>
    private nint CreateToastNotification(nint xmlDoc)
    {
        nint factory = 0;

        try
        {
            // Create HSTRING for class name string
            if (_hToastNotificationClassNameStr == 0)
            {
                var hrCn = WindowsCreateString(
                    "Windows.UI.Notifications.ToastNotification",
                    (uint)"Windows.UI.Notifications.ToastNotification".Length,
                    out _hToastNotificationClassNameStr);
                Marshal.ThrowExceptionForHR(hrCn);
            }
            
            // Activate ToastNotification factory
            var hrFac = RoGetActivationFactory(_hToastNotificationClassNameStr, in IID_IToastNotificationFactory, out factory);
            Marshal.ThrowExceptionForHR(hrFac);

            // Call IToastNotificationFactory::CreateToastNotification (vtable index 6)
            var createMethod = Marshal.GetDelegateForFunctionPointer<CreateToastNotificationDelegate>(
                Marshal.ReadIntPtr(Marshal.ReadIntPtr(factory), IntPtr.Size * FIRST_INTERFACE_METHOD_VTABLE_INDEX));
            var hr = createMethod(factory, xmlDoc, out var notification);
            Marshal.ThrowExceptionForHR(hr);

            return notification;
        }
        finally
        {
            if (factory != nint.Zero)
            {
                var refResult = Marshal.Release(factory);
                if (refResult < 0)
                {
                    _logger.LogWarning("Unable to release toast notification factory. Error: {ErrorCode}", refResult);
                }
            }
        }
    }

    /// <summary>
    /// Creates a notifier bound to the "TordaRenVPN" app id; the caller owns and releases the
    /// returned pointer.
    /// </summary>
    private nint CreateNotificationManager()
    {
        nint managerFactory = 0;

        try
        {
            // Create HSTRING for class name string
            if (_hToastNotificationManagerClassNameStr == 0)
            {
                var hr = WindowsCreateString(
                    "Windows.UI.Notifications.ToastNotificationManager",
                    (uint)"Windows.UI.Notifications.ToastNotificationManager".Length,
                    out _hToastNotificationManagerClassNameStr);
                Marshal.ThrowExceptionForHR(hr);
            }

            // Activate ToastNotificationManagerStatics factory
            var hrFac = RoGetActivationFactory(_hToastNotificationManagerClassNameStr, in IID_IToastNotificationManagerStatics, out managerFactory);
            Marshal.ThrowExceptionForHR(hrFac);

            // The app id HSTRING is cached like the class names and must match the AppUserModelId
            // subkey name written in the constructor.
            if (_appIdStr == 0)
            {
                var hr = WindowsCreateString("TordaRenVPN", (uint)"TordaRenVPN".Length, out _appIdStr);
                Marshal.ThrowExceptionForHR(hr);
            }

            // Call IToastNotificationManagerStatics::CreateToastNotifierWithId (vtable index 7)
            var createMethod = Marshal.GetDelegateForFunctionPointer<CreateToastNotifierWithIdDelegate>(
                Marshal.ReadIntPtr(Marshal.ReadIntPtr(managerFactory), IntPtr.Size * (FIRST_INTERFACE_METHOD_VTABLE_INDEX + 1)));
            var hr2 = createMethod(managerFactory, _appIdStr, out var notifier);
            Marshal.ThrowExceptionForHR(hr2);

            return notifier;
        }
        finally
        {
            if (managerFactory != nint.Zero)
            {
                var refResult = Marshal.Release(managerFactory);
                if (refResult < 0)
                {
                    _logger.LogWarning("Unable to release notification manager factory. Error: {ErrorCode}", refResult);
                }
            }
        }
    }

    /// <summary>
    /// RoUninitialize runs only when the constructor counted initialization as successful. Each
    /// cached HSTRING is then deleted if it was ever created; zero means it never was.
    /// </summary>
    public void Dispose()
    {
        if (_initialized)
        {
            RoUninitialize();
            _logger.LogDebug("WinRT has been uninitialized");
        }
        
        // Release HSTRINGs
        if (_hXmlDocClassNameStr != 0)
        {
            var refResult = WindowsDeleteString(_hXmlDocClassNameStr);
            if (refResult < 0)
            {
                _logger.LogWarning("Unable to release XML document class name string. Error: {ErrorCode}", refResult);
            }
        }

        if (_hToastNotificationClassNameStr != 0)
        {
            var refResult = WindowsDeleteString(_hToastNotificationClassNameStr);
            if (refResult < 0)
            {
                _logger.LogWarning("Unable to release toast notification class name string. Error: {ErrorCode}", refResult);
            }
        }
        
        if (_hToastNotificationManagerClassNameStr != 0)
        {
            var refResult = WindowsDeleteString(_hToastNotificationManagerClassNameStr);
            if (refResult < 0)
            {
                _logger.LogWarning("Unable to release toast notification manager class name string. Error: {ErrorCode}", refResult);
            }
        }

        if (_appIdStr != 0)
        {
            var refResult = WindowsDeleteString(_appIdStr);
            if (refResult < 0)
            {
                _logger.LogWarning("Unable to release app ID string. Error: {ErrorCode}", refResult);
            }
        }
    }
}
