/*
 * Loads a native SDK library at run time and wraps its C exports in a class whose methods return
 * RUIResult codes. The constructor checks its two path arguments, picks the loader for the running
 * OS, binds each export to a Cdecl delegate field, then creates a native instance whose handle,
 * kept in sdk, is the first argument of every later call. Outgoing strings become zero-terminated
 * UTF-8 blocks kept reachable until the call returns, and buffers coming back are read and then
 * passed to the ruiFree export. Native callbacks reach the handler from SetReachOutHandler through
 * three adapter methods. Dispose destroys the instance, then unloads the library.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;

namespace RUISDK_5_6_0
{
    /// <summary>
    /// Owns two native resources, the library handle and the instance handle, and releases both
    /// through Dispose or the finalizer. Every public method other than the static PtrToStringUtf8
    /// calls through a delegate field filled by one of the three loaders, so each of them relies on
    /// the constructor having finished without throwing.
    /// </summary>
    public class RUISDK : IDisposable
    {
        /// <summary>
        /// Windows loader import. LoadLibrary returns IntPtr.Zero when the file cannot be loaded,
        /// and LoadDLLAndDelegates turns that zero into a RUISDKCreationException naming the path
        /// it tried.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern IntPtr LoadLibrary(string libraryName);

        /// <summary>
        /// Used only by Dispose on platforms that are neither Linux nor macOS; its bool result is
        /// not checked.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Auto)]
        private static extern bool FreeLibrary(IntPtr libraryHandle);

        /// <summary>
        /// GetProcAddress takes only a narrow character name, so the import is fixed to Ansi
        /// instead of Auto, which on Windows would pick the wide form and send the wrong bytes for
        /// the export name.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Ansi)]
        private static extern IntPtr GetProcAddress(IntPtr libraryHandle, string procedureName);

        /// <summary>
        /// The Linux imports come from libdl.so.2. They are only called when RuntimeInformation
        /// reports Linux, and P/Invoke resolves a library on first call, so other platforms never
        /// look for it.
        /// </summary>
        [DllImport("libdl.so.2")] // Linux
        internal static extern IntPtr dlopen(string filename, int flags);

        /// <summary>
        /// Returns the address of a named export in a handle from dlopen, or IntPtr.Zero when the
        /// name is not found; the Linux loader checks for that zero after every lookup.
        /// </summary>
        [DllImport("libdl.so.2")]
        internal static extern IntPtr dlsym(IntPtr handle, string symbol);

        /// <summary>
        /// Called once from CloseLinuxSpecificDLL; its result is discarded there.
        /// </summary>
        [DllImport("libdl.so.2")]
        internal static extern IntPtr dlclose(IntPtr libraryHandle);

        /// <summary>
        /// The macOS imports point at the same C functions as the Linux ones, but C# cannot declare
        /// two externs with the same name and parameter list, so these carry a trailing underscore
        /// and use EntryPoint to name the real symbol.
        /// </summary>
        [DllImport("libc.dylib", EntryPoint = "dlopen")] // Mac
        internal static extern IntPtr dlopen_(string filename, int flags);

        [DllImport("libc.dylib", EntryPoint = "dlsym")]
        internal static extern IntPtr dlsym_(IntPtr handle, string symbol);

        [DllImport("libc.dylib", EntryPoint = "dlclose")]
        internal static extern IntPtr dlclose_(IntPtr libraryHandle);

        /// <summary>
        /// With this flag dlopen resolves every undefined symbol of the library while loading it,
        /// so a missing dependency makes dlopen itself return zero instead of failing on a later
        /// call.
        /// </summary>
        private const int RTLD_NOW = 2; // for dlopen's flags


        /// <summary>
        /// Each delegate type below mirrors the C signature of one export. The Cdecl attribute
        /// tells the marshaller how the native side cleans the stack; a mismatch corrupts the stack
        /// on 32-bit x86. Exports that return int are cast to RUIResult or RUIState by the public
        /// methods.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int ruiCheckForReachOutDelegate(
            IntPtr sdk,
            out IntPtr message,
            out int messageCount,
            out int messageType);

        /// <summary>
        /// Same shape as the previous delegate, but the wanted message type goes in by value
        /// instead of coming back as an out value.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int ruiCheckForReachOutOfTypeDelegate(
            IntPtr sdk,
            out IntPtr message,
            out int messageCount,
            int messageTypeExpected);

        /// <summary>
        /// The native call writes a pointer through licenseArray; CheckLicenseKey reads five ints
        /// from it and then passes it to ruiFree.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int ruiCheckLicenseKeyDelegate(
            IntPtr sdk,
            IntPtr licenseKey,
            out IntPtr licenseArray);

        /// <summary>
        /// Three string parameters arrive as prepared UTF-8 pointers, while productID and aesKeyHex
        /// are declared as String and are converted by the runtime's default string marshalling,
        /// which is not the UTF-8 block the other three receive. The two bool parameters use the
        /// default bool marshalling of a 4-byte value.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int ruiCreateConfigDelegate(
            IntPtr sdk,
            IntPtr configFilePath,
            String productID,
            IntPtr appName,
            IntPtr serverURL,
            int protocol,
            String aesKeyHex,
            bool multiSessionEnabled,
            bool reachOutOnAutoSync);

        /// <summary>
        /// Returns the native instance handle; the constructor treats a zero result as failure.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate IntPtr ruiCreateInstanceDelegate(uint shimTypeID, bool registerDefaultGraphicalReachOutHandler);


        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int ruiDestroyInstanceDelegate(IntPtr sdk);

        /// <summary>
        /// Releases a buffer the library handed back through an out pointer; the managed side never
        /// frees such buffers with its own allocator.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int ruiFreeDelegate(IntPtr arg);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int ruiGetClientIDDelegate(
            IntPtr sdk,
            out IntPtr clientID);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int ruiGetSDKVersionDelegate(
            IntPtr sdk,
            out IntPtr sdkVersion);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int ruiGetStateDelegate(
            IntPtr sdk);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int ruiOptOutDelegate(
            IntPtr sdk);

        /// <summary>
        /// The property ID is passed through unchanged as an unsigned 32-bit value and the value as
        /// a UTF-8 pointer.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int ruiSetCustomPropertyDelegate(
            IntPtr sdk,
            uint customPropertyID,
            IntPtr customValue);

        /// <summary>
        /// The five key fields are plain ints passed through without any checks; only the session
        /// ID is converted.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int ruiSetLicenseDataDelegate(
            IntPtr sdk,
            int keyType,
            int keyExpired,
            int keyActivated,
            int keyBlocked,
            int keyAllowed,
            IntPtr sessionID);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int ruiSetLicenseKeyDelegate(
            IntPtr sdk,
            IntPtr newKey,
            out IntPtr licenseArray,
            IntPtr sessionID);


        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int ruiSetProductBuildNumberDelegate(
            IntPtr sdk,
            IntPtr productBuildNum);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int ruiSetProductDataDelegate(
            IntPtr sdk,
            IntPtr productEdition,
            IntPtr productLanguage,
            IntPtr productVersion,
            IntPtr productBuildNum);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int ruiSetProductEditionDelegate(
            IntPtr sdk,
            IntPtr productEdition);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int ruiSetProductLanguageDelegate(
            IntPtr sdk,
            IntPtr productLanguage);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int ruiSetProductVersionDelegate(
            IntPtr sdk,
            IntPtr productVersion);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int ruiSetProxyDelegate(
            IntPtr sdk,
            IntPtr address,
            ushort port,
            IntPtr username,
            IntPtr password);

        /// <summary>
        /// Takes three callback function pointers plus an opaque arg; SetReachOutHandler always
        /// passes IntPtr.Zero for arg and the adapters ignore it.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int ruiSetReachOutHandlerDelegate(
            IntPtr sdk,
            IntPtr handler,
            IntPtr closer,
            IntPtr getReadyForNext,
            IntPtr arg);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int ruiSetReachOutOnAutoSyncDelegate(
            IntPtr sdk,
            bool reachOutOnAutoSyncSetting);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int ruiStartSDKDelegate(
            IntPtr sdk);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int ruiStartSessionDelegate(
            IntPtr sdk,
            IntPtr sessionID);

        /// <summary>
        /// doSync is an int, not a bool, so StopSDK forwards whatever integer the caller gives.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int ruiStopSDKDelegate(
            IntPtr sdk,
            int doSync);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int ruiStopSessionDelegate(
            IntPtr sdk,
            IntPtr sessionID);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int ruiSyncDelegate(
            IntPtr sdk,
            bool getReachOut);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int ruiTestConnectionDelegate(
            IntPtr sdk);

        /// <summary>
        /// The struct array is passed as a pointer to its first element, and numValues tells the
        /// native side how many elements to read.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int ruiTrackEventCustomDelegate(
            IntPtr sdk,
            IntPtr eventCategory,
            IntPtr eventName,
            RUINameValuePairPrivate[] customValues,
            uint numValues,
            IntPtr sessionID);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int ruiTrackEventDelegate(
            IntPtr sdk,
            IntPtr eventCategory,
            IntPtr eventName,
            IntPtr sessionID);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int ruiTrackEventNumericDelegate(
            IntPtr sdk,
            IntPtr eventCategory,
            IntPtr eventName,
            double customValue,
            IntPtr sessionID);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int ruiTrackEventTextDelegate(
            IntPtr sdk,
            IntPtr eventCategory,
            IntPtr eventName,
            IntPtr customValue,
            IntPtr sessionID);

        /// <summary>
        /// The four-pointer struct is passed by value, so the native side receives a copy of the
        /// pointers, while the strings they point to belong to the caller's StringToPtrUtf8
        /// objects.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int ruiTrackExceptionDelegate(
            IntPtr sdk,
            RUIExceptionEventPrivate exceptionData,
            IntPtr sessionID);

        /// <summary>
        /// The next three delegate types describe callbacks in the other direction: the library
        /// calls them through the function pointers that SetReachOutHandler obtains from
        /// Marshal.GetFunctionPointerForDelegate.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate void RUIReachOutHandlerDelegate(
            IntPtr arg,
            IntPtr width,
            IntPtr height,
            int position,
            IntPtr message);

        /// <summary>
        /// Takes only the opaque arg, which the closer adapter ignores.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate void RUIReachOutCloserDelegate(
            IntPtr arg);

        /// <summary>
        /// Its int result is whatever handler.GetReadyForNext returns, passed back to the library
        /// unchanged.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int RUIReachOutGetReadyForNextDelegate(
            IntPtr arg);

        /// <summary>
        /// Handle from LoadLibrary, dlopen or the macOS dlopen; zero until a loader succeeds and
        /// again after Dispose frees it.
        /// </summary>
        private IntPtr dllHandle;

        /// <summary>
        /// Native instance from ruiCreateInstanceI; Dispose sets it back to IntPtr.Zero after
        /// destroying it so the destroy call cannot run twice.
        /// </summary>
        private IntPtr sdk;

        /// <summary>
        /// Target of the three callback adapters; stays null until SetReachOutHandler is called,
        /// and each call replaces it.
        /// </summary>
        private RUIReachOutHandler handler;
        /// <summary>
        /// These three callback delegates live in fields so they remain reachable for as long as
        /// this object does; a function pointer made from a delegate stays valid only while that
        /// delegate has not been collected.
        /// </summary>
        private RUIReachOutHandlerDelegate handlerDelegate;
        private RUIReachOutCloserDelegate closerDelegate;
        private RUIReachOutGetReadyForNextDelegate getReadyForNextDelegate;

        /// <summary>
        /// The bound exports, one per delegate type; each loader fills every field or throws, and
        /// none is reassigned afterwards.
        /// </summary>
        private ruiCreateInstanceDelegate ruiCreateInstanceI;
        private ruiDestroyInstanceDelegate ruiDestroyInstanceI;
        private ruiGetSDKVersionDelegate ruiGetSDKVersionI;
        private ruiGetStateDelegate ruiGetStateI;
        private ruiGetClientIDDelegate ruiGetClientIDI;
        private ruiCreateConfigDelegate ruiCreateConfigI;
        private ruiSetProxyDelegate ruiSetProxyI;
        private ruiSetReachOutOnAutoSyncDelegate ruiSetReachOutOnAutoSyncI;
        private ruiSetProductDataDelegate ruiSetProductDataI;
        private ruiSetProductEditionDelegate ruiSetProductEditionI;
        private ruiSetProductLanguageDelegate ruiSetProductLanguageI;
        private ruiSetProductVersionDelegate ruiSetProductVersionI;
        private ruiSetProductBuildNumberDelegate ruiSetProductBuildNumberI;
        private ruiSetLicenseDataDelegate ruiSetLicenseDataI;
        private ruiSetCustomPropertyDelegate ruiSetCustomPropertyI;
        private ruiSetReachOutHandlerDelegate ruiSetReachOutHandlerI;
        private ruiStartSDKDelegate ruiStartSDKI;
        private ruiStopSDKDelegate ruiStopSDKI;
        private ruiSyncDelegate ruiSyncI;
        private ruiStartSessionDelegate ruiStartSessionI;
        private ruiStopSessionDelegate ruiStopSessionI;
        private ruiTrackExceptionDelegate ruiTrackExceptionI;
        private ruiTrackEventDelegate ruiTrackEventI;
        private ruiTrackEventNumericDelegate ruiTrackEventNumericI;
        private ruiTrackEventTextDelegate ruiTrackEventTextI;
        private ruiTrackEventCustomDelegate ruiTrackEventCustomI;
        private ruiTestConnectionDelegate ruiTestConnectionI;
        private ruiOptOutDelegate ruiOptOutI;
        private ruiCheckForReachOutDelegate ruiCheckForReachOutI;
        private ruiCheckForReachOutOfTypeDelegate ruiCheckForReachOutOfTypeI;
        private ruiCheckLicenseKeyDelegate ruiCheckLicenseKeyI;
        private ruiSetLicenseKeyDelegate ruiSetLicenseKeyI;
        private ruiFreeDelegate ruiFreeI;

        /// <summary>
        /// Order matters: arguments are checked, then the library is loaded and every export is
        /// bound, and only then is the native instance created. The three callback delegates are
        /// built last, so a throw at any earlier step leaves them null.
        /// </summary>
        public RUISDK(bool registerDefaultGraphicalReachOutHandler, String sdkDLLPath, String sdkDLLName)
        {
            // sdkDLLName is checked before sdkDLLPath, so when both are missing the exception
            // names sdkDLLName.
            if (String.IsNullOrEmpty(sdkDLLName))
            {
                throw new ArgumentException(" sdkDLLName is required");
            }
            if (String.IsNullOrEmpty(sdkDLLPath))
            {
                throw new ArgumentException(" sdkDLLPath is required");
            }

            // Must come first because ruiCreateInstanceI and every other delegate field stay null
            // until the loader has bound them.
            LoadOSSpecificLibrary(sdkDLLPath, sdkDLLName); //this loads the OS specific DLL.


            // The constant 2 is passed unchanged as the shim type on every platform, together with
            // the caller's choice of registering the default graphical reach-out handler.
            sdk = ruiCreateInstanceI(2, registerDefaultGraphicalReachOutHandler);
            // Comparing through ToInt64 handles both 32-bit and 64-bit pointers; any nonzero value
            // is accepted as a valid instance.
            if (sdk.ToInt64() == 0)
            {
                throw new RUISDKCreationException("Create instance failed.");
            }
            // Each delegate is created once per object, so the function pointers handed to the
            // library by repeated SetReachOutHandler calls all refer to the same delegate
            // instances.
            handlerDelegate = new RUIReachOutHandlerDelegate(ReachOutHandlerAdapterCS);
            closerDelegate = new RUIReachOutCloserDelegate(ReachOutCloserAdapterCS);
            getReadyForNextDelegate = new RUIReachOutGetReadyForNextDelegate(ReachOutGetReadyForNextAdapterCS);
        }

        /// <summary>
        /// Builds path + "/" + name on every supported platform and bitness, then binds the exports
        /// with that platform's loader. Example: path " /opt/sdk " and name "libsdk.so" give
        /// "/opt/sdk/libsdk.so". Only Linux, macOS and Windows are handled; on any other platform
        /// nothing is loaded.
        /// </summary>
        private void LoadOSSpecificLibrary(string sdkDLLPath, string sdkDLLName)
        {
            // Only the path is trimmed; the file name is joined as given, and a forward slash is
            // used as the separator on every platform including Windows.
            string effectiveDLLName;
            String trimmedSDKDLLPath = sdkDLLPath.Trim();
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            {/*if using  Unity, set plugin import setting to CPU x86, even on x64bit system*/
                // Both branches build the same string, so the pointer size does not change the
                // path; the example in the summary above holds on 32-bit and 64-bit alike.
                if (IntPtr.Size == 8)
                {
                   effectiveDLLName = trimmedSDKDLLPath + "/" +  sdkDLLName; //use this for .NET core unit tests
                }
                else
                {

                    effectiveDLLName = trimmedSDKDLLPath + "/" +  sdkDLLName; /* for Unity on 32 bit platform */
                }
                // Binds on Linux with dlopen and dlsym, and looks up the create export as
                // ruiCreateInstance.
                LoadDLLAndDelegatesForLinux(effectiveDLLName);
            }
            else if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            {/*if using  Unity, set plugin import setting to CPU x86, even on x64bit system*/
                if (IntPtr.Size == 8)
                {
                   effectiveDLLName = trimmedSDKDLLPath + "/" +  sdkDLLName; //use this for .NET core unit tests
                }
                else
                {

                    effectiveDLLName = trimmedSDKDLLPath + "/" +  sdkDLLName; /* for Unity on 32 bit platform */
                }
                // The macOS loader also looks up ruiCreateInstance, through the renamed libc.dylib
                // imports.
                LoadDLLAndDelegatesForMac(effectiveDLLName);
            }
            else if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                if (IntPtr.Size == 8)
                {
                  effectiveDLLName = trimmedSDKDLLPath + "/" +  sdkDLLName; /* use this for .NET core unit tests */
                }
                else
                {
                   effectiveDLLName = trimmedSDKDLLPath + "/" +  sdkDLLName; /* for Unity on 32 bit platform */
                }
                // The Windows loader looks up the create export as ruiCreateInstanceShimToShim and
                // binds it to the same delegate type as the other platforms.
                LoadDLLAndDelegates(effectiveDLLName);
            }
        }

        /// <summary>
        /// Runs only when Dispose was never called, because Dispose suppresses finalization. It
        /// passes false, although Dispose(bool) does the same work whichever value it gets.
        /// </summary>
        ~RUISDK()
        {
            Dispose(false);
        }
        /// <summary>
        /// Guards Dispose(bool) against a second run; the constructor never sets it.
        /// </summary>
        bool disposed = false;

        public void Dispose()
        {
            Dispose(true);
            // Stops the finalizer from running Dispose again once native resources have been
            // released here.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The native instance is destroyed before the library is released because
        /// ruiDestroyInstanceI points into that library. Releasing the library first would leave
        /// that delegate pointing at unmapped code. A library that loaded is released even when
        /// the constructor threw before an instance existed. Once released, any later call returns
        /// at the disposed check.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            // Returns at once after a full release; the flag is only set inside the branch that
            // frees the library.
            if (disposed)
                return;

            if (sdk.ToInt64() != 0)
            {
                // The result of the destroy call is ignored; sdk is cleared regardless.
                ruiDestroyInstanceI(sdk);
                sdk = IntPtr.Zero;
            }
            if (dllHandle.ToInt64() != 0)
            {
                // Picks the same platform that LoadOSSpecificLibrary chose when loading, so the
                // handle goes back to the loader that produced it; any platform besides Linux and
                // macOS falls through to FreeLibrary.
                if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
                {
                    CloseLinuxSpecificDLL(dllHandle);
                }  
                else if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
                {
                    CloseMacSpecificDLL(dllHandle);
                }
                else
                {
                    FreeLibrary(dllHandle);
                }
                // Set only after a library handle has actually been released, so a Dispose call on
                // an object that never loaded a library leaves the flag false.
                disposed = true;
            }
        }

        /// <summary>
        /// Gets a library-owned UTF-8 string through an out pointer, copies it into a managed
        /// string and gives the buffer back with ruiFree. On a nonzero status it returns "" and
        /// still passes the pointer, which may be zero, to ruiFree.
        /// </summary>
        public string GetSDKVersion()
        {
            IntPtr VersionStrPtrUtf8 = IntPtr.Zero;
            if (ruiGetSDKVersionI(sdk, out VersionStrPtrUtf8) != 0)
            {
                ruiFreeI(VersionStrPtrUtf8);
                return "";
            }
            // The copy must be made before ruiFree, because the buffer is not read again after it
            // is released.
            string VersionStrUtf8 =  PtrToStringUtf8(VersionStrPtrUtf8);
            ruiFreeI(VersionStrPtrUtf8);
            return VersionStrUtf8;
        }

         /// <summary>
         /// Copies a managed string into unmanaged memory as UTF-8 with one trailing zero byte,
         /// which is the form the native string parameters take. GetBytes never writes the extra
         /// byte, so it keeps the zero the new array starts with. Example: "né" is 3 UTF-8 bytes,
         /// so 4 bytes are allocated. The block is released only by the finalizer; the class has no
         /// explicit free, so callers hold each one with GC.KeepAlive until the native call has
         /// returned. Encoding.UTF8.GetByteCount throws ArgumentNullException on null, which
         /// is why callers replace null with "" before constructing one.
         /// </summary>
         public class StringToPtrUtf8
    {
        public StringToPtrUtf8(String managedStr)
        {
            // For an empty string the byte count is 0, so a one-byte block holding only the
            // terminator is allocated.
            int byteCount = Encoding.UTF8.GetByteCount(managedStr);
            byte[] utf8Bytes = new byte[byteCount + 1];
            Encoding.UTF8.GetBytes(managedStr, 0, managedStr.Length, utf8Bytes, 0);
            // AllocHGlobal throws OutOfMemoryException when it cannot allocate, so a non-null
            // object always holds a valid block.
            NativeUtf8 = Marshal.AllocHGlobal(utf8Bytes.Length);
            Marshal.Copy(utf8Bytes, 0, NativeUtf8, utf8Bytes.Length);
        }

        ~StringToPtrUtf8()
        {
            // Runs on the finalizer thread at some point after the last reference is gone, which
            // is why each caller uses GC.KeepAlive after the native call instead of relying on
            // local variable scope.
            Marshal.FreeHGlobal(NativeUtf8);
        }

        /// <summary>
        /// The returned address is valid only while this object is still reachable.
        /// </summary>
        public IntPtr GetPtrUtf8()
        {
            return NativeUtf8;
        }

        private IntPtr NativeUtf8 { get; set; }
    }

        /// <summary>
        /// The int from the export is cast to RUIState without a range check, so a value with no
        /// named member still comes back as that number.
        /// </summary>
        public RUIState GetState()
        {
            return (RUIState)ruiGetStateI(sdk);
        }
        /// <summary>
        /// Same pattern as GetSDKVersion: read the UTF-8 string, release the native buffer with
        /// ruiFree, and return "" on a nonzero status.
        /// </summary>
        public string GetClientID()
        {
            IntPtr ClientIDStrPtrUtf8 = IntPtr.Zero;
            if (ruiGetClientIDI(sdk, out ClientIDStrPtrUtf8) != 0)
            {
                ruiFreeI(ClientIDStrPtrUtf8);
                return "";
            }
            string ClientIDStrUtf8 =  PtrToStringUtf8(ClientIDStrPtrUtf8);
            ruiFreeI(ClientIDStrPtrUtf8);
            return ClientIDStrUtf8;
        }

        /// <summary>
        /// Stores the handler first, then registers the three adapter function pointers. Calling it
        /// again swaps the managed handler but registers the same three pointers, because the
        /// delegates were built once in the constructor.
        /// </summary>
        public RUIResult SetReachOutHandler(RUIReachOutHandler handler)
        {
            this.handler = handler;
            // GetFunctionPointerForDelegate yields a native-callable thunk for each adapter; those
            // thunks call into this object's handler field.
            IntPtr handlerFuncPtr = Marshal.GetFunctionPointerForDelegate(handlerDelegate);
            IntPtr closerFuncPtr = Marshal.GetFunctionPointerForDelegate(closerDelegate);
            IntPtr getReadyForNextPtr = Marshal.GetFunctionPointerForDelegate(getReadyForNextDelegate);

            // IntPtr.Zero is passed as the opaque arg, so this object is identified through the
            // delegates' own target instead of through arg.
            return (RUIResult)ruiSetReachOutHandlerI(sdk, handlerFuncPtr, closerFuncPtr, getReadyForNextPtr,IntPtr.Zero);
        }

        /// <summary>
        /// Null strings become "" before any conversion, so the native side never sees a null
        /// pointer for these parameters.
        /// </summary>
        public RUIResult CreateConfig(String configFilePath, String productID, String appName, String serverURL, int protocol, String aesKeyHex, bool multiSessionEnabled, bool reachOutOnAutoSync)
        {
            if (configFilePath == null) {configFilePath = "";}
            if (productID == null) {productID = "";}
            if (appName == null) {appName = "";}
            if (serverURL == null) {serverURL = "";}
            if (aesKeyHex == null) {aesKeyHex = "";}
            // Only configFilePath, appName and serverURL get UTF-8 blocks; productID and aesKeyHex
            // go in as String through the delegate's default marshalling.
            StringToPtrUtf8 cfpObj = new StringToPtrUtf8(configFilePath);
            StringToPtrUtf8 anObj = new StringToPtrUtf8(appName);
            StringToPtrUtf8 surlObj = new StringToPtrUtf8(serverURL);
            RUIResult result = (RUIResult)ruiCreateConfigI(sdk, cfpObj.GetPtrUtf8(), productID, anObj.GetPtrUtf8(), surlObj.GetPtrUtf8(), protocol, aesKeyHex, multiSessionEnabled, reachOutOnAutoSync);
            // The three KeepAlive calls keep the blocks from being finalized and freed while the
            // native call may still read them.
            GC.KeepAlive(cfpObj);
            GC.KeepAlive(anObj);
            GC.KeepAlive(surlObj);
            return result;
        }

        /// <summary>
        /// Every string argument, username and password included, is copied into its own UTF-8
        /// block; null becomes "" so the pointers are never zero.
        /// </summary>
        public RUIResult SetProxy(String address, ushort port, String username, String password)
        {
            if (address == null) {address = "";}
            if (username == null) {username = "";}
            if (password == null) {password = "";}
            StringToPtrUtf8 addObj = new StringToPtrUtf8(address);
            StringToPtrUtf8 userNameObj = new StringToPtrUtf8(username);
            StringToPtrUtf8 passWordObj = new StringToPtrUtf8(password);
            // port is a ushort and is passed as is, so only 0 to 65535 can be expressed.
            RUIResult result = (RUIResult)ruiSetProxyI(sdk, addObj.GetPtrUtf8(), port, userNameObj.GetPtrUtf8(), passWordObj.GetPtrUtf8());
            GC.KeepAlive(addObj);
            GC.KeepAlive(userNameObj);
            GC.KeepAlive(passWordObj);
            return result;
        }

        /// <summary>
        /// Passes the flag straight to the export with no string work; the bool uses default 4-byte
        /// marshalling.
        /// </summary>
        public RUIResult SetReachOutOnAutoSync(
            bool reachOutOnAutoSyncSetting)
        {
            return (RUIResult)ruiSetReachOutOnAutoSyncI(sdk, reachOutOnAutoSyncSetting);
        }

        /// <summary>
        /// All four strings are sent in one call; a null field is sent as "" instead of being left
        /// out.
        /// </summary>
        public RUIResult SetProductData(
            String productEdition,
            String productLanguage,
            String productVersion,
            String productBuildNum)
        {
            if (productEdition == null) {productEdition = "";}
            if (productLanguage == null) {productLanguage = "";}
            if (productVersion == null) {productVersion = "";}
            if (productBuildNum == null) {productBuildNum = "";}
            // Four blocks are created before the call, and each is kept alive separately until it
            // returns.
            StringToPtrUtf8 edObj = new StringToPtrUtf8(productEdition);
            StringToPtrUtf8 langObj = new StringToPtrUtf8(productLanguage);
            StringToPtrUtf8 versionObj = new StringToPtrUtf8(productVersion);
            StringToPtrUtf8 buildObj = new StringToPtrUtf8(productBuildNum);
            RUIResult result = (RUIResult)ruiSetProductDataI(sdk, edObj.GetPtrUtf8(), langObj.GetPtrUtf8(), versionObj.GetPtrUtf8(), buildObj.GetPtrUtf8());
            GC.KeepAlive(edObj);
            GC.KeepAlive(langObj);
            GC.KeepAlive(versionObj);
            GC.KeepAlive(buildObj);
            return result;
        }

        /// <summary>
        /// The next four setters each send one product field on its own, using the same
        /// null-to-empty and KeepAlive pattern as SetProductData.
        /// </summary>
        public RUIResult SetProductEdition(
            String productEdition)
        {
            if (productEdition == null) {productEdition = "";}
            StringToPtrUtf8 edObj = new StringToPtrUtf8(productEdition);
            RUIResult result = (RUIResult)ruiSetProductEditionI(sdk, edObj.GetPtrUtf8());
            GC.KeepAlive(edObj);
            return result;
        }

        public RUIResult SetProductLanguage(
            String productLanguage)
        {
            if (productLanguage == null) {productLanguage = "";}
            StringToPtrUtf8 langObj = new StringToPtrUtf8(productLanguage);
            RUIResult result = (RUIResult)ruiSetProductLanguageI(sdk, langObj.GetPtrUtf8());
            GC.KeepAlive(langObj);
            return result;
        }

        public RUIResult SetProductVersion(
            String productVersion)
        {
            if (productVersion == null) {productVersion = "";}
            StringToPtrUtf8 versionObj = new StringToPtrUtf8(productVersion);
            RUIResult result = (RUIResult)ruiSetProductVersionI(sdk, versionObj.GetPtrUtf8());
            GC.KeepAlive(versionObj);
            return result;
        }

        public RUIResult SetProductBuildNumber(
            String productBuildNum)
        {
            if (productBuildNum == null) {productBuildNum = "";}
            StringToPtrUtf8 buildObj = new StringToPtrUtf8(productBuildNum);
            RUIResult result = (RUIResult)ruiSetProductBuildNumberI(sdk, buildObj.GetPtrUtf8());
            GC.KeepAlive(buildObj);
            return result;
        }

        /// <summary>
        /// sessionID defaults to "" and a null is also turned into "", so the native side always
        /// gets a valid empty string instead of a zero pointer.
        /// </summary>
        public RUIResult SetLicenseData(
            int keyType,
            int keyExpired,
            int keyActivated,
            int keyBlocked,
            int keyAllowed,
            String sessionID = "")
        {
            if (sessionID == null) {sessionID = "";}
            StringToPtrUtf8 sessObj = new StringToPtrUtf8(sessionID);
            RUIResult result = (RUIResult)ruiSetLicenseDataI(sdk, keyType, keyExpired, keyActivated, keyBlocked, keyAllowed, sessObj.GetPtrUtf8());
            GC.KeepAlive(sessObj);
            return result;
        }

        /// <summary>
        /// The property ID is forwarded unchanged; only the value is converted, with null becoming
        /// "".
        /// </summary>
        public RUIResult SetCustomProperty(
            uint customPropertyID,
            String customValue)
        {
            if (customValue == null) {customValue = "";}
            StringToPtrUtf8 custVObj = new StringToPtrUtf8(customValue);
            RUIResult result = (RUIResult)ruiSetCustomPropertyI(sdk, customPropertyID, custVObj.GetPtrUtf8());
            GC.KeepAlive(custVObj);
            return result;
        }

        /// <summary>
        /// No arguments besides the instance handle; the result is cast straight to RUIResult.
        /// </summary>
        public RUIResult StartSDK()
        {
            return (RUIResult)ruiStartSDKI(sdk);
        }

        /// <summary>
        /// doSync is forwarded as given; any int is accepted.
        /// </summary>
        public RUIResult StopSDK(int doSync)
        {
            return (RUIResult)ruiStopSDKI(sdk, doSync);
        }

        /// <summary>
        /// getReachOut is forwarded as a 4-byte bool; the result is cast straight to RUIResult.
        /// </summary>
        public RUIResult Sync(bool getReachOut)
        {
            return (RUIResult)ruiSyncI(sdk, getReachOut);
        }

        /// <summary>
        /// A null session ID is sent as "", the same value the tracking methods use when no session
        /// is given.
        /// </summary>
        public RUIResult StartSession(String sessionID)
        {
            if (sessionID == null) {sessionID = "";}
            StringToPtrUtf8 sessObj = new StringToPtrUtf8(sessionID);
            RUIResult result = (RUIResult)ruiStartSessionI(sdk, sessObj.GetPtrUtf8());
            GC.KeepAlive(sessObj);
            return result;
        }

        /// <summary>
        /// Mirrors StartSession with the stop export, converting the ID the same way.
        /// </summary>
        public RUIResult StopSession(String sessionID)
        {
            if (sessionID == null) {sessionID = "";}
            StringToPtrUtf8 sessObj = new StringToPtrUtf8(sessionID);
            RUIResult result = (RUIResult)ruiStopSessionI(sdk, sessObj.GetPtrUtf8());
            GC.KeepAlive(sessObj);
            return result;
        }
        /// <summary>
        /// Field order is the native layout, because a C# struct is laid out sequentially by
        /// default; reordering these four pointers would change what the native side reads.
        /// </summary>
        private struct RUIExceptionEventPrivate
        {
            public IntPtr className;
            public IntPtr methodName;
            public IntPtr exceptionMessage;
            public IntPtr stackTrace;
        }

        /// <summary>
        /// Each exception field becomes its own UTF-8 buffer, and the record is passed by value. A
        /// null field or sessionID is sent as "".
        /// </summary>
        public RUIResult TrackException(
            RUIExceptionEvent exceptionData,
            String sessionID="")
        {
             // The null checks write into exceptionData, which is a copy if RUIExceptionEvent is a
             // struct and the caller's object if it is a class.
             if (sessionID == null) {sessionID = "";}
            if (exceptionData.className == null) {exceptionData.className = "";}
            if (exceptionData.methodName == null) {exceptionData.methodName = "";}
            if (exceptionData.exceptionMessage == null) {exceptionData.exceptionMessage = "";}
            if (exceptionData.stackTrace == null) {exceptionData.stackTrace = "";}
             
            RUIExceptionEventPrivate exData;
            // Holding the four blocks in one array lets a single GC.KeepAlive on the array keep
            // every field string alive.
            StringToPtrUtf8[] fieldObjs = new StringToPtrUtf8[4];
            exData.className = (fieldObjs[0] = new StringToPtrUtf8(exceptionData.className)).GetPtrUtf8();
            exData.methodName = (fieldObjs[1] = new StringToPtrUtf8(exceptionData.methodName)).GetPtrUtf8();
            exData.exceptionMessage = (fieldObjs[2] = new StringToPtrUtf8(exceptionData.exceptionMessage)).GetPtrUtf8();
            exData.stackTrace = (fieldObjs[3] = new StringToPtrUtf8(exceptionData.stackTrace)).GetPtrUtf8();
            StringToPtrUtf8 sessObj = new StringToPtrUtf8(sessionID);
            // exData carries only addresses, so the blocks it points to must not be finalized
            // until after this call, which the KeepAlive lines below ensure.
            RUIResult result = (RUIResult)ruiTrackExceptionI(sdk, exData, sessObj.GetPtrUtf8());
            GC.KeepAlive(fieldObjs);
            GC.KeepAlive(sessObj);
            return result;
        }

        /// <summary>
        /// Category, name and session ID each get their own UTF-8 block, with null sent as "".
        /// </summary>
        public RUIResult TrackEvent(
            String eventCategory,
            String eventName,
            String sessionID="")
        {
            if (eventCategory == null) {eventCategory = "";}
            if (eventName == null) {eventName = "";}
            if (sessionID == null) {sessionID = "";}
            
            StringToPtrUtf8 catObj = new StringToPtrUtf8(eventCategory);
            StringToPtrUtf8 nameObj = new StringToPtrUtf8(eventName);
            StringToPtrUtf8 sessObj = new StringToPtrUtf8(sessionID);
            RUIResult result = (RUIResult)ruiTrackEventI(sdk, catObj.GetPtrUtf8(), nameObj.GetPtrUtf8(), sessObj.GetPtrUtf8());
            GC.KeepAlive(catObj);
            GC.KeepAlive(nameObj);
            GC.KeepAlive(sessObj);
            return result;
        }

        /// <summary>
        /// customValue is a double passed by value, so only the three strings need conversion.
        /// </summary>
        public RUIResult TrackEventNumeric(
            String eventCategory,
            String eventName,
            double customValue,
            String sessionID="")
        {
            if (eventCategory == null) {eventCategory = "";}
            if (eventName == null) {eventName = "";}
            if (sessionID == null) {sessionID = "";}
            
            StringToPtrUtf8 catObj = new StringToPtrUtf8(eventCategory);
            StringToPtrUtf8 nameObj = new StringToPtrUtf8(eventName);
            StringToPtrUtf8 sessObj = new StringToPtrUtf8(sessionID);
            RUIResult result = (RUIResult)ruiTrackEventNumericI(sdk, catObj.GetPtrUtf8(), nameObj.GetPtrUtf8(), customValue, sessObj.GetPtrUtf8());
            GC.KeepAlive(catObj);
            GC.KeepAlive(nameObj);
            GC.KeepAlive(sessObj);
            return result;
        }

        /// <summary>
        /// The strings are converted in one order, but the custom value is passed before the
        /// session ID, matching the delegate's parameter order.
        /// </summary>
        public RUIResult TrackEventText(
            String eventCategory,
            String eventName,
            String customValue,
            String sessionID="")
        {
            if (eventCategory == null) {eventCategory = "";}
            if (eventName == null) {eventName = "";}
            if (sessionID == null) {sessionID = "";}
            if (customValue == null) {customValue = "";}
            StringToPtrUtf8 catObj = new StringToPtrUtf8(eventCategory);
            StringToPtrUtf8 nameObj = new StringToPtrUtf8(eventName);
            StringToPtrUtf8 sessObj = new StringToPtrUtf8(sessionID);
            StringToPtrUtf8 custVObj = new StringToPtrUtf8(customValue);
            // Argument order here is category, name, custom value, session, while the blocks were
            // created in a different order.
            RUIResult result = (RUIResult)ruiTrackEventTextI(sdk, catObj.GetPtrUtf8(), nameObj.GetPtrUtf8(), custVObj.GetPtrUtf8(), sessObj.GetPtrUtf8());
            GC.KeepAlive(catObj);
            GC.KeepAlive(nameObj);
            GC.KeepAlive(custVObj);
            GC.KeepAlive(sessObj);
            return result;
        }

        /// <summary>
        /// Native form of one name/value pair: two UTF-8 pointers in declaration order, filled by
        /// TrackEventCustom.
        /// </summary>
        public struct RUINameValuePairPrivate
        {
            public IntPtr name;
            public IntPtr value;
        }

        /// <summary>
        /// A null customValues list throws NullReferenceException at its Count before anything
        /// reaches the native side. An empty list gives zero-length arrays and numValues 0. With
        /// two pairs, priv has two entries and pairObjs four, with indexes 0 and 1 for the first
        /// pair and 2 and 3 for the second.
        /// </summary>
        public RUIResult TrackEventCustom(
            String eventCategory,
            String eventName,
            List<RUINameValuePair> customValues,
            String sessionID="")
        {
            if (eventCategory == null) {eventCategory = "";}
            if (eventName == null) {eventName = "";}
            if (sessionID == null) {sessionID = "";}
            RUINameValuePairPrivate[] priv = new RUINameValuePairPrivate[customValues.Count];
            StringToPtrUtf8[] pairObjs = new StringToPtrUtf8[2 * customValues.Count];
            uint numValues;

            for (int i = 0; i < customValues.Count; i++)
            {
                RUINameValuePairPrivate nativePair;
                // Even slots of pairObjs hold names and odd slots hold values, so pair i uses
                // slots 2i and 2i+1; a null name or value is sent as "".
                nativePair.name = (pairObjs[2 * i] = new StringToPtrUtf8(customValues[i].name ?? "")).GetPtrUtf8();
                nativePair.value = (pairObjs[2 * i + 1] = new StringToPtrUtf8(customValues[i].value ?? "")).GetPtrUtf8();
                priv[i] = nativePair;
            }
            // The list count is cast to uint; it is never negative, so the cast keeps its value.
            numValues = (uint) customValues.Count;
            StringToPtrUtf8 catObj = new StringToPtrUtf8(eventCategory);
            StringToPtrUtf8 nameObj = new StringToPtrUtf8(eventName);
            StringToPtrUtf8 sessObj = new StringToPtrUtf8(sessionID);
            // The priv array is marshalled as a pointer to its first element for the duration of
            // this call.
            RUIResult result = (RUIResult)ruiTrackEventCustomI(sdk, catObj.GetPtrUtf8(), nameObj.GetPtrUtf8(), priv, numValues, sessObj.GetPtrUtf8());
            // Keeping pairObjs alive keeps every name and value block alive, because priv holds
            // only addresses and not references to the objects that own them.
            GC.KeepAlive(pairObjs);
            GC.KeepAlive(catObj);
            GC.KeepAlive(nameObj);
            GC.KeepAlive(sessObj);
            return result;
        }

        /// <summary>
        /// Returns the export's status directly; no strings or buffers are involved.
        /// </summary>
        public RUIResult TestConnection()
        {
            return (RUIResult)ruiTestConnectionI(sdk);
        }

        /// <summary>
        /// Returns the export's status directly; no arguments besides the instance handle.
        /// </summary>
        public RUIResult OptOut()
        {
            return (RUIResult)ruiOptOutI(sdk);
        }

        /// <summary>
        /// messageCount and messageType are written by the native call in every case, whether it
        /// succeeds or not; message is "" on any result other than RUI_RESULT_SUCCESS.
        /// </summary>
        public RUIResult CheckForReachOut(
            out String message,
            out int messageCount,
            out int messageType)
        {
            IntPtr msgPtr = IntPtr.Zero;
            // msgPtr starts at zero; whatever the native side writes is passed to ruiFree on both
            // paths.
            RUIResult result = (RUIResult)ruiCheckForReachOutI(sdk, out msgPtr, out messageCount, out messageType);
            if (result != RUIResult.RUI_RESULT_SUCCESS)
            {
                ruiFreeI(msgPtr);
                message = "";
                return result;
            }
            // Converts before releasing, because the buffer is not read after ruiFree.
            message = PtrToStringUtf8(msgPtr);
            ruiFreeI(msgPtr);
            return result;
        }

        /// <summary>
        /// Same flow as CheckForReachOut, but the message type is an input filter and only the
        /// message and count come back.
        /// </summary>
        public RUIResult CheckForReachOutOfType(
            out String message,
            out int messageCount,
            int messageTypeExpected)
        {
            IntPtr msgPtr = IntPtr.Zero;

            RUIResult result = (RUIResult)ruiCheckForReachOutOfTypeI(sdk, out msgPtr, out messageCount, messageTypeExpected);
            if (result != RUIResult.RUI_RESULT_SUCCESS)
            {
                ruiFreeI(msgPtr);
                message = "";
                return result;
            }
            message = PtrToStringUtf8(msgPtr);
            ruiFreeI(msgPtr);
            return result;
        }

        /// <summary>
        /// On success the native call returns a pointer to five ints, which are copied into
        /// licenseArray in order. On failure licenseArray is the empty list created below, the
        /// pointer is passed to ruiFree, and the status is returned.
        /// </summary>
        public RUIResult CheckLicenseKey(
            String licenseKey,
            out List<int> licenseArray)
        {
            if (licenseKey == null) {licenseKey = "";}
            // Assigned before the native call, so an out value exists on every return path.
            licenseArray = new List<int>();
            IntPtr licPtrUtf8 = IntPtr.Zero;
            StringToPtrUtf8 licenseKeyObj = new StringToPtrUtf8(licenseKey);
            RUIResult result = (RUIResult)ruiCheckLicenseKeyI(sdk, licenseKeyObj.GetPtrUtf8(), out licPtrUtf8);
            // The key block is only needed during the native call, so it is kept alive right after
            // it and before any result handling.
            GC.KeepAlive(licenseKeyObj);
            if (result != RUIResult.RUI_RESULT_SUCCESS)
            {
                ruiFreeI(licPtrUtf8);
                return result;
            }
            // Five is a fixed count; no length comes back from the native side, so exactly five
            // ints are read from the returned pointer.
            int ARRAY_LENGTH = 5;
            int[] test = new int[ARRAY_LENGTH];
            for (int i = 0; i < ARRAY_LENGTH; i++)
            {
                test[i] = -1;
            }
            // Copies 5 × 4 = 20 bytes from the native buffer into the managed array before the
            // buffer is released.
            System.Runtime.InteropServices.Marshal.Copy(licPtrUtf8, test, 0, ARRAY_LENGTH);
            ruiFreeI(licPtrUtf8);
            
            for (int i = 0; i < ARRAY_LENGTH; i++)
            {
                // Adds the five values in buffer order, so licenseArray[0] is the first int
                // written by the native side.
                licenseArray.Add(test[i]);
            }
            return result;
        }

        /// <summary>
        /// Same result handling as CheckLicenseKey, with an added session ID: five ints on success,
        /// an empty list and the raw status otherwise.
        /// </summary>
        public RUIResult SetLicenseKey(
            String newKey,
            out List<int> licenseArray,
            String sessionID = "")
        {
            if (newKey == null) {newKey = "";}
            if (sessionID == null) {sessionID = "";}
            licenseArray = new List<int>();

            IntPtr licPtr = IntPtr.Zero;
            StringToPtrUtf8 newKeyObj = new StringToPtrUtf8(newKey);
            StringToPtrUtf8 sessObj = new StringToPtrUtf8(sessionID);
            // The out pointer comes third, between the key and the session ID, matching the
            // delegate's parameter order.
            RUIResult result = (RUIResult)ruiSetLicenseKeyI(sdk, newKeyObj.GetPtrUtf8(), out licPtr, sessObj.GetPtrUtf8());
            GC.KeepAlive(newKeyObj);
            GC.KeepAlive(sessObj);
            if (result != RUIResult.RUI_RESULT_SUCCESS)
            {
                ruiFreeI(licPtr);
                return result;
            }
            int ARRAY_LENGTH = 5;
            int[] test = new int[ARRAY_LENGTH];
            for (int i = 0; i < ARRAY_LENGTH; i++)
            {
                test[i] = -1;
            }
            // Reads the same fixed five ints as CheckLicenseKey and releases the native buffer
            // right after.
            Marshal.Copy(licPtr, test, 0, ARRAY_LENGTH);
            ruiFreeI(licPtr);
            
            for (int i = 0; i < ARRAY_LENGTH; i++)
            {
                licenseArray.Add(test[i]);
            }
            return result;
        }

        /// <summary>
        /// Called by the library through the function pointer from handlerDelegate. Width and
        /// height are read with the platform's ANSI conversion, the message as UTF-8, and the four
        /// values are forwarded to the current handler.
        /// </summary>
        private void ReachOutHandlerAdapterCS(
            IntPtr arg,
            IntPtr width,
            IntPtr height,
            int position,
            IntPtr message)
        {
            // Marshal.PtrToStringAnsi returns null for a zero pointer, so the handler may get null
            // for width or height.
            string w = Marshal.PtrToStringAnsi(width);
            string h = Marshal.PtrToStringAnsi(height);
            string m = PtrToStringUtf8(message);
            handler.Handle(w, h, position, m);
        }

         

        /// <summary>
        /// Forwards the native close callback to the current handler; arg is ignored.
        /// </summary>
        private void ReachOutCloserAdapterCS(
            IntPtr arg)
        {
            handler.Close();
        }

        /// <summary>
        /// Passes the handler's int straight back to the native caller.
        /// </summary>
        private int ReachOutGetReadyForNextAdapterCS(
            IntPtr arg)
        {
            return handler.GetReadyForNext();
        }

        /// <summary>
        /// Binds every export with GetProcAddress in a fixed order; the first missing name throws
        /// RUISDKCreationException. Fields bound before the throw stay set and dllHandle stays
        /// open, so Dispose can still release the library.
        /// </summary>
        private void LoadDLLAndDelegates(string dllName)
        {
            // The path built in LoadOSSpecificLibrary is handed to LoadLibrary as is, with the
            // forward-slash separator.
            this.dllHandle = LoadLibrary(dllName);
            if (this.dllHandle == IntPtr.Zero)
            {
                throw new RUISDKCreationException("Could not find SDK DLL: " + dllName);
            }
            // Get pointers to functions

            IntPtr funcPtr;
            // On Windows the create export is looked up under ruiCreateInstanceShimToShim, while
            // the Linux and macOS loaders look up ruiCreateInstance for the same delegate.
            funcPtr = GetProcAddress(this.dllHandle, "ruiCreateInstanceShimToShim");
            if (funcPtr == IntPtr.Zero)
            {
                throw new RUISDKCreationException("Could not find function ruiCreateInstanceShimToShim.");
            }
            // GetDelegateForFunctionPointer wraps the raw address in the delegate type, which
            // brings the Cdecl convention and parameter marshalling with it.
            this.ruiCreateInstanceI = (ruiCreateInstanceDelegate)Marshal.GetDelegateForFunctionPointer(funcPtr,
                    typeof(ruiCreateInstanceDelegate));

            funcPtr = GetProcAddress(this.dllHandle, "ruiDestroyInstance");
            if (funcPtr == IntPtr.Zero)
            {
                throw new RUISDKCreationException("Could not find function ruiDestroyInstance.");
            }
            this.ruiDestroyInstanceI = (ruiDestroyInstanceDelegate)Marshal.GetDelegateForFunctionPointer(funcPtr,
                    typeof(ruiDestroyInstanceDelegate));

            funcPtr = GetProcAddress(this.dllHandle, "ruiGetSDKVersion");
            if (funcPtr == IntPtr.Zero)
            {
                throw new RUISDKCreationException("Could not find function ruiGetSDKVersion.");
            }
            this.ruiGetSDKVersionI = (ruiGetSDKVersionDelegate)Marshal.GetDelegateForFunctionPointer(funcPtr,
                    typeof(ruiGetSDKVersionDelegate));

            funcPtr = GetProcAddress(this.dllHandle, "ruiGetState");
            if (funcPtr == IntPtr.Zero)
            {
                throw new RUISDKCreationException("Could not find function ruiGetState.");
            }
            this.ruiGetStateI = (ruiGetStateDelegate)Marshal.GetDelegateForFunctionPointer(funcPtr,
                    typeof(ruiGetStateDelegate));

            funcPtr = GetProcAddress(this.dllHandle, "ruiGetClientID");
            if (funcPtr == IntPtr.Zero)
            {
                throw new RUISDKCreationException("Could not find function ruiGetClientID.");
            }
            this.ruiGetClientIDI = (ruiGetClientIDDelegate)Marshal.GetDelegateForFunctionPointer(funcPtr,
                    typeof(ruiGetClientIDDelegate));

            funcPtr = GetProcAddress(this.dllHandle, "ruiCreateConfig");
            if (funcPtr == IntPtr.Zero)
            {
                throw new RUISDKCreationException("Could not find function ruiCreateConfig.");
            }
            this.ruiCreateConfigI = (ruiCreateConfigDelegate)Marshal.GetDelegateForFunctionPointer(funcPtr,
                    typeof(ruiCreateConfigDelegate));

            funcPtr = GetProcAddress(this.dllHandle, "ruiSetProxy");
            if (funcPtr == IntPtr.Zero)
            {
                throw new RUISDKCreationException("Could not find function ruiSetProxy.");
            }
            this.ruiSetProxyI = (ruiSetProxyDelegate)Marshal.GetDelegateForFunctionPointer(funcPtr,
                    typeof(ruiSetProxyDelegate));

            funcPtr = GetProcAddress(this.dllHandle, "ruiSetReachOutOnAutoSync");
            if (funcPtr == IntPtr.Zero)
            {
                throw new RUISDKCreationException("Count not find function ruiSetReachOutOnAutoSync");
            }
            // Bound the same way as the others, with the delegate type given inline.
            this.ruiSetReachOutOnAutoSyncI = (ruiSetReachOutOnAutoSyncDelegate)Marshal.GetDelegateForFunctionPointer(funcPtr, typeof(ruiSetReachOutOnAutoSyncDelegate));

            funcPtr = GetProcAddress(this.dllHandle, "ruiSetProductData");
            if (funcPtr == IntPtr.Zero)
            {
                throw new RUISDKCreationException("Could not find function ruiProductData.");
            }
            this.ruiSetProductDataI = (ruiSetProductDataDelegate)Marshal.GetDelegateForFunctionPointer(funcPtr,
                    typeof(ruiSetProductDataDelegate));

            funcPtr = GetProcAddress(this.dllHandle, "ruiSetProductEdition");
            if (funcPtr == IntPtr.Zero)
            {
                throw new RUISDKCreationException("Could not find function ruiProductEdition.");
            }
            this.ruiSetProductEditionI = (ruiSetProductEditionDelegate)Marshal.GetDelegateForFunctionPointer(funcPtr,
                    typeof(ruiSetProductEditionDelegate));

            funcPtr = GetProcAddress(this.dllHandle, "ruiSetProductLanguage");
            if (funcPtr == IntPtr.Zero)
            {
                throw new RUISDKCreationException("Could not find function ruiSetProductLanguage.");
            }
            this.ruiSetProductLanguageI = (ruiSetProductLanguageDelegate)Marshal.GetDelegateForFunctionPointer(funcPtr,
                    typeof(ruiSetProductLanguageDelegate));

            funcPtr = GetProcAddress(this.dllHandle, "ruiSetProductVersion");
            if (funcPtr == IntPtr.Zero)
            {
                throw new RUISDKCreationException("Could not find function ruiSetProductVersion.");
            }
            this.ruiSetProductVersionI = (ruiSetProductVersionDelegate)Marshal.GetDelegateForFunctionPointer(funcPtr,
                    typeof(ruiSetProductVersionDelegate));

            funcPtr = GetProcAddress(this.dllHandle, "ruiSetProductBuildNumber");
            if (funcPtr == IntPtr.Zero)
            {
                throw new RUISDKCreationException("Could not find function ruiSetBuildNumber.");
            }
            this.ruiSetProductBuildNumberI = (ruiSetProductBuildNumberDelegate)Marshal.GetDelegateForFunctionPointer(funcPtr,
                    typeof(ruiSetProductBuildNumberDelegate));

            funcPtr = GetProcAddress(this.dllHandle, "ruiSetLicenseData");
            if (funcPtr == IntPtr.Zero)
            {
                throw new RUISDKCreationException("Could not find function ruiSetLicenseData.");
            }
            this.ruiSetLicenseDataI = (ruiSetLicenseDataDelegate)Marshal.GetDelegateForFunctionPointer(funcPtr,
                    typeof(ruiSetLicenseDataDelegate));

            funcPtr = GetProcAddress(this.dllHandle, "ruiSetCustomProperty");
            if (funcPtr == IntPtr.Zero)
            {
                throw new RUISDKCreationException("Could not find function ruiSetCustomProperty.");
            }
            this.ruiSetCustomPropertyI = (ruiSetCustomPropertyDelegate)Marshal.GetDelegateForFunctionPointer(funcPtr,
                    typeof(ruiSetCustomPropertyDelegate));

            // Binding this export is what lets SetReachOutHandler register the three callback
            // pointers.
            funcPtr = GetProcAddress(this.dllHandle, "ruiSetReachOutHandler");
            if (funcPtr == IntPtr.Zero)
            {
                throw new RUISDKCreationException("Could not find function ruiSetReachOutHandler.");
            }
            this.ruiSetReachOutHandlerI = (ruiSetReachOutHandlerDelegate)Marshal.GetDelegateForFunctionPointer(funcPtr,
                    typeof(ruiSetReachOutHandlerDelegate));

            funcPtr = GetProcAddress(this.dllHandle, "ruiStartSDK");
            if (funcPtr == IntPtr.Zero)
            {
                throw new RUISDKCreationException("Could not find function ruiStartSDK.");
            }
            this.ruiStartSDKI = (ruiStartSDKDelegate)Marshal.GetDelegateForFunctionPointer(funcPtr,
                    typeof(ruiStartSDKDelegate));

            funcPtr = GetProcAddress(this.dllHandle, "ruiStopSDK");
            if (funcPtr == IntPtr.Zero)
            {
                throw new RUISDKCreationException("Could not find function ruiStopSDK.");
            }
            this.ruiStopSDKI = (ruiStopSDKDelegate)Marshal.GetDelegateForFunctionPointer(funcPtr,
                    typeof(ruiStopSDKDelegate));

            funcPtr = GetProcAddress(this.dllHandle, "ruiSync");
            if (funcPtr == IntPtr.Zero)
            {
                throw new RUISDKCreationException("Could not find function ruiSync.");
            }
            this.ruiSyncI = (ruiSyncDelegate)Marshal.GetDelegateForFunctionPointer(funcPtr,
                    typeof(ruiSyncDelegate));

            funcPtr = GetProcAddress(this.dllHandle, "ruiStartSession");
            if (funcPtr == IntPtr.Zero)
            {
                throw new RUISDKCreationException("Could not find function ruiStartSession.");
            }
            this.ruiStartSessionI = (ruiStartSessionDelegate)Marshal.GetDelegateForFunctionPointer(funcPtr,
                    typeof(ruiStartSessionDelegate));

            funcPtr = GetProcAddress(this.dllHandle, "ruiStopSession");
            if (funcPtr == IntPtr.Zero)
            {
                throw new RUISDKCreationException("Could not find function ruiStopSession.");
            }
            this.ruiStopSessionI = (ruiStopSessionDelegate)Marshal.GetDelegateForFunctionPointer(funcPtr,
                    typeof(ruiStopSessionDelegate));

            funcPtr = GetProcAddress(this.dllHandle, "ruiTrackException");
            if (funcPtr == IntPtr.Zero)
            {
                throw new RUISDKCreationException("Could not find function ruiTrackException.");
            }
            this.ruiTrackExceptionI = (ruiTrackExceptionDelegate)Marshal.GetDelegateForFunctionPointer(funcPtr,
                    typeof(ruiTrackExceptionDelegate));

            funcPtr = GetProcAddress(this.dllHandle, "ruiTrackEvent");
            if (funcPtr == IntPtr.Zero)
            {
                throw new RUISDKCreationException("Could not find function ruiTrackEvent.");
            }
            this.ruiTrackEventI = (ruiTrackEventDelegate)Marshal.GetDelegateForFunctionPointer(funcPtr,
                    typeof(ruiTrackEventDelegate));

            funcPtr = GetProcAddress(this.dllHandle, "ruiTrackEventNumeric");
            if (funcPtr == IntPtr.Zero)
            {
                throw new RUISDKCreationException("Could not find function ruiTrackEventNumeric.");
            }
            this.ruiTrackEventNumericI = (ruiTrackEventNumericDelegate)Marshal.GetDelegateForFunctionPointer(funcPtr,
                    typeof(ruiTrackEventNumericDelegate));

            funcPtr = GetProcAddress(this.dllHandle, "ruiTrackEventText");
            if (funcPtr == IntPtr.Zero)
            {
                throw new RUISDKCreationException("Could not find function ruiTrackEventText.");
            }
            this.ruiTrackEventTextI = (ruiTrackEventTextDelegate)Marshal.GetDelegateForFunctionPointer(funcPtr,
                    typeof(ruiTrackEventTextDelegate));

            funcPtr = GetProcAddress(this.dllHandle, "ruiTrackEventCustom");
            if (funcPtr == IntPtr.Zero)
            {
                throw new RUISDKCreationException("Could not find function ruiTrackEventCustom.");
            }
            this.ruiTrackEventCustomI = (ruiTrackEventCustomDelegate)Marshal.GetDelegateForFunctionPointer(funcPtr,
                    typeof(ruiTrackEventCustomDelegate));

            funcPtr = GetProcAddress(this.dllHandle, "ruiTestConnection");
            if (funcPtr == IntPtr.Zero)
            {
                throw new RUISDKCreationException("Could not find function ruiTestConnection.");
            }
            this.ruiTestConnectionI = (ruiTestConnectionDelegate)Marshal.GetDelegateForFunctionPointer(funcPtr,
                    typeof(ruiTestConnectionDelegate));

            funcPtr = GetProcAddress(this.dllHandle, "ruiOptOut");
            if (funcPtr == IntPtr.Zero)
            {
                throw new RUISDKCreationException("Could not find function ruiOptOut.");
            }
            this.ruiOptOutI = (ruiOptOutDelegate)Marshal.GetDelegateForFunctionPointer(funcPtr,
                    typeof(ruiOptOutDelegate));

            funcPtr = GetProcAddress(this.dllHandle, "ruiCheckForReachOut");
            if (funcPtr == IntPtr.Zero)
            {
                throw new RUISDKCreationException("Could not find function ruiCheckForReachOut.");
            }
            this.ruiCheckForReachOutI = (ruiCheckForReachOutDelegate)Marshal.GetDelegateForFunctionPointer(funcPtr,
                    typeof(ruiCheckForReachOutDelegate));

            funcPtr = GetProcAddress(this.dllHandle, "ruiCheckForReachOutOfType");
            if (funcPtr == IntPtr.Zero)
            {
                throw new RUISDKCreationException("Could not find function ruiCheckForReachOutOfType.");
            }
            this.ruiCheckForReachOutOfTypeI = (ruiCheckForReachOutOfTypeDelegate)Marshal.GetDelegateForFunctionPointer(funcPtr,
                    typeof(ruiCheckForReachOutOfTypeDelegate));

            // The two license exports are bound next to each other; both hand back a buffer that
            // is later passed to ruiFree.
            funcPtr = GetProcAddress(this.dllHandle, "ruiCheckLicenseKey");
            if (funcPtr == IntPtr.Zero)
            {
                throw new RUISDKCreationException("Could not find function ruiCheckLicenseKey.");
            }
            this.ruiCheckLicenseKeyI = (ruiCheckLicenseKeyDelegate)Marshal.GetDelegateForFunctionPointer(funcPtr,
                    typeof(ruiCheckLicenseKeyDelegate));

            funcPtr = GetProcAddress(this.dllHandle, "ruiSetLicenseKey");
            if (funcPtr == IntPtr.Zero)
            {
                throw new RUISDKCreationException("Could not find function ruiSetLicenseKey.");
            }
            this.ruiSetLicenseKeyI = (ruiSetLicenseKeyDelegate)Marshal.GetDelegateForFunctionPointer(funcPtr,
                    typeof(ruiSetLicenseKeyDelegate));

            // ruiFree is bound last, and every method that reads a native out buffer depends on
            // it.
            funcPtr = GetProcAddress(this.dllHandle, "ruiFree");
            if (funcPtr == IntPtr.Zero)
            {
                throw new RUISDKCreationException("Could not find function ruiFree.");
            }
            this.ruiFreeI = (ruiFreeDelegate)Marshal.GetDelegateForFunctionPointer(funcPtr,
                    typeof(ruiFreeDelegate));

        }

        /// <summary>
        /// Linux counterpart of LoadDLLAndDelegates, using dlopen with RTLD_NOW and dlsym. It binds
        /// the same delegate fields in the same order, and only the create export name differs.
        /// </summary>
        private void LoadDLLAndDelegatesForLinux(string dllName)
        {
            // dlopen returns zero both when the file is missing and when its dependencies cannot
            // be resolved, so both cases raise the same exception text.
            this.dllHandle = dlopen(dllName, RTLD_NOW);
            if (this.dllHandle == IntPtr.Zero)
            {
                throw new RUISDKCreationException("Could not find SDK DLL: " + dllName);
            }
            // Get pointers to functions

            IntPtr funcPtr;
            // Looks up ruiCreateInstance under that name; the exception text below uses the
            // Windows export name.
            funcPtr = dlsym(this.dllHandle, "ruiCreateInstance");
            if (funcPtr == IntPtr.Zero)
            {
                throw new RUISDKCreationException("Could not find function ruiCreateInstanceShimToShim.");
            }
            this.ruiCreateInstanceI = (ruiCreateInstanceDelegate)Marshal.GetDelegateForFunctionPointer(funcPtr,
                    typeof(ruiCreateInstanceDelegate));

              // Writes a fixed line to standard output once the create export is bound; nothing
              // reads it.
              Console.WriteLine("CreateInstance Done");
            funcPtr = dlsym(this.dllHandle, "ruiDestroyInstance");
            if (funcPtr == IntPtr.Zero)
            {
                throw new RUISDKCreationException("Could not find function ruiDestroyInstance.");
            }
            this.ruiDestroyInstanceI = (ruiDestroyInstanceDelegate)Marshal.GetDelegateForFunctionPointer(funcPtr,
                    typeof(ruiDestroyInstanceDelegate));

            funcPtr = dlsym(this.dllHandle, "ruiGetSDKVersion");
            if (funcPtr == IntPtr.Zero)
            {
                throw new RUISDKCreationException("Could not find function ruiGetSDKVersion.");
            }
            this.ruiGetSDKVersionI = (ruiGetSDKVersionDelegate)Marshal.GetDelegateForFunctionPointer(funcPtr,
                    typeof(ruiGetSDKVersionDelegate));

            funcPtr = dlsym(this.dllHandle, "ruiGetState");
            if (funcPtr == IntPtr.Zero)
            {
                throw new RUISDKCreationException("Could not find function ruiGetState.");
            }
            this.ruiGetStateI = (ruiGetStateDelegate)Marshal.GetDelegateForFunctionPointer(funcPtr,
                    typeof(ruiGetStateDelegate));

            funcPtr = dlsym(this.dllHandle, "ruiGetClientID");
            if (funcPtr == IntPtr.Zero)
            {
                throw new RUISDKCreationException("Could not find function ruiGetClientID.");
            }
            this.ruiGetClientIDI = (ruiGetClientIDDelegate)Marshal.GetDelegateForFunctionPointer(funcPtr,
                    typeof(ruiGetClientIDDelegate));

            funcPtr = dlsym(this.dllHandle, "ruiCreateConfig");
            if (funcPtr == IntPtr.Zero)
            {
                throw new RUISDKCreationException("Could not find function ruiCreateConfig.");
            }
            this.ruiCreateConfigI = (ruiCreateConfigDelegate)Marshal.GetDelegateForFunctionPointer(funcPtr,
                    typeof(ruiCreateConfigDelegate));

            funcPtr = dlsym(this.dllHandle, "ruiSetProxy");
            if (funcPtr == IntPtr.Zero)
            {
                throw new RUISDKCreationException("Could not find function ruiSetProxy.");
            }
            this.ruiSetProxyI = (ruiSetProxyDelegate)Marshal.GetDelegateForFunctionPointer(funcPtr,
                    typeof(ruiSetProxyDelegate));

            funcPtr = dlsym(this.dllHandle, "ruiSetReachOutOnAutoSync");
            if (funcPtr == IntPtr.Zero)
            {
                throw new RUISDKCreationException("Count not find function ruiSetReachOutOnAutoSync");
            }
            this.ruiSetReachOutOnAutoSyncI = (ruiSetReachOutOnAutoSyncDelegate)Marshal.GetDelegateForFunctionPointer(funcPtr, typeof(ruiSetReachOutOnAutoSyncDelegate));

            funcPtr = dlsym(this.dllHandle, "ruiSetProductData");
            if (funcPtr == IntPtr.Zero)
            {
                throw new RUISDKCreationException("Could not find function ruiProductData.");
            }
            this.ruiSetProductDataI = (ruiSetProductDataDelegate)Marshal.GetDelegateForFunctionPointer(funcPtr,
                    typeof(ruiSetProductDataDelegate));

            funcPtr = dlsym(this.dllHandle, "ruiSetProductEdition");
            if (funcPtr == IntPtr.Zero)
            {
                throw new RUISDKCreationException("Could not find function ruiProductEdition.");
            }
            this.ruiSetProductEditionI = (ruiSetProductEditionDelegate)Marshal.GetDelegateForFunctionPointer(funcPtr,
                    typeof(ruiSetProductEditionDelegate));

            funcPtr = dlsym(this.dllHandle, "ruiSetProductLanguage");
            if (funcPtr == IntPtr.Zero)
            {
                throw new RUISDKCreationException("Could not find function ruiSetProductLanguage.");
            }
            this.ruiSetProductLanguageI = (ruiSetProductLanguageDelegate)Marshal.GetDelegateForFunctionPointer(funcPtr,
                    typeof(ruiSetProductLanguageDelegate));

            funcPtr = dlsym(this.dllHandle, "ruiSetProductVersion");
            if (funcPtr == IntPtr.Zero)
            {
                throw new RUISDKCreationException("Could not find function ruiSetProductVersion.");
            }
            this.ruiSetProductVersionI = (ruiSetProductVersionDelegate)Marshal.GetDelegateForFunctionPointer(funcPtr,
                    typeof(ruiSetProductVersionDelegate));

            funcPtr = dlsym(this.dllHandle, "ruiSetProductBuildNumber");
            if (funcPtr == IntPtr.Zero)
            {
                throw new RUISDKCreationException("Could not find function ruiSetBuildNumber.");
            }
            this.ruiSetProductBuildNumberI = (ruiSetProductBuildNumberDelegate)Marshal.GetDelegateForFunctionPointer(funcPtr,
                    typeof(ruiSetProductBuildNumberDelegate));

            funcPtr = dlsym(this.dllHandle, "ruiSetLicenseData");
            if (funcPtr == IntPtr.Zero)
            {
                throw new RUISDKCreationException("Could not find function ruiSetLicenseData.");
            }
            this.ruiSetLicenseDataI = (ruiSetLicenseDataDelegate)Marshal.GetDelegateForFunctionPointer(funcPtr,
                    typeof(ruiSetLicenseDataDelegate));

            funcPtr = dlsym(this.dllHandle, "ruiSetCustomProperty");
            if (funcPtr == IntPtr.Zero)
            {
                throw new RUISDKCreationException("Could not find function ruiSetCustomProperty.");
            }
            this.ruiSetCustomPropertyI = (ruiSetCustomPropertyDelegate)Marshal.GetDelegateForFunctionPointer(funcPtr,
                    typeof(ruiSetCustomPropertyDelegate));

            funcPtr = dlsym(this.dllHandle, "ruiSetReachOutHandler");
            if (funcPtr == IntPtr.Zero)
            {
                throw new RUISDKCreationException("Could not find function ruiSetReachOutHandler.");
            }
            this.ruiSetReachOutHandlerI = (ruiSetReachOutHandlerDelegate)Marshal.GetDelegateForFunctionPointer(funcPtr,
                    typeof(ruiSetReachOutHandlerDelegate));

            funcPtr = dlsym(this.dllHandle, "ruiStartSDK");
            if (funcPtr == IntPtr.Zero)
            {
                throw new RUISDKCreationException("Could not find function ruiStartSDK.");
            }
            this.ruiStartSDKI = (ruiStartSDKDelegate)Marshal.GetDelegateForFunctionPointer(funcPtr,
                    typeof(ruiStartSDKDelegate));

            funcPtr = dlsym(this.dllHandle, "ruiStopSDK");
            if (funcPtr == IntPtr.Zero)
            {
                throw new RUISDKCreationException("Could not find function ruiStopSDK.");
            }
            this.ruiStopSDKI = (ruiStopSDKDelegate)Marshal.GetDelegateForFunctionPointer(funcPtr,
                    typeof(ruiStopSDKDelegate));

            funcPtr = dlsym(this.dllHandle, "ruiSync");
            if (funcPtr == IntPtr.Zero)
            {
                throw new RUISDKCreationException("Could not find function ruiSync.");
            }
            this.ruiSyncI = (ruiSyncDelegate)Marshal.GetDelegateForFunctionPointer(funcPtr,
                    typeof(ruiSyncDelegate));

            funcPtr = dlsym(this.dllHandle, "ruiStartSession");
            if (funcPtr == IntPtr.Zero)
            {
                throw new RUISDKCreationException("Could not find function ruiStartSession.");
            }
            this.ruiStartSessionI = (ruiStartSessionDelegate)Marshal.GetDelegateForFunctionPointer(funcPtr,
                    typeof(ruiStartSessionDelegate));

            funcPtr = dlsym(this.dllHandle, "ruiStopSession");
            if (funcPtr == IntPtr.Zero)
            {
                throw new RUISDKCreationException("Could not find function ruiStopSession.");
            }
            this.ruiStopSessionI = (ruiStopSessionDelegate)Marshal.GetDelegateForFunctionPointer(funcPtr,
                    typeof(ruiStopSessionDelegate));

            funcPtr = dlsym(this.dllHandle, "ruiTrackException");
            if (funcPtr == IntPtr.Zero)
            {
                throw new RUISDKCreationException("Could not find function ruiTrackException.");
            }
            this.ruiTrackExceptionI = (ruiTrackExceptionDelegate)Marshal.GetDelegateForFunctionPointer(funcPtr,
                    typeof(ruiTrackExceptionDelegate));

            funcPtr = dlsym(this.dllHandle, "ruiTrackEvent");
            if (funcPtr == IntPtr.Zero)
            {
                throw new RUISDKCreationException("Could not find function ruiTrackEvent.");
            }
            this.ruiTrackEventI = (ruiTrackEventDelegate)Marshal.GetDelegateForFunctionPointer(funcPtr,
                    typeof(ruiTrackEventDelegate));

            funcPtr = dlsym(this.dllHandle, "ruiTrackEventNumeric");
            if (funcPtr == IntPtr.Zero)
            {
                throw new RUISDKCreationException("Could not find function ruiTrackEventNumeric.");
            }
            this.ruiTrackEventNumericI = (ruiTrackEventNumericDelegate)Marshal.GetDelegateForFunctionPointer(funcPtr,
                    typeof(ruiTrackEventNumericDelegate));

            funcPtr = dlsym(this.dllHandle, "ruiTrackEventText");
            if (funcPtr == IntPtr.Zero)
            {
                throw new RUISDKCreationException("Could not find function ruiTrackEventText.");
            }
            this.ruiTrackEventTextI = (ruiTrackEventTextDelegate)Marshal.GetDelegateForFunctionPointer(funcPtr,
                    typeof(ruiTrackEventTextDelegate));

            funcPtr = dlsym(this.dllHandle, "ruiTrackEventCustom");
            if (funcPtr == IntPtr.Zero)
            {
                throw new RUISDKCreationException("Could not find function ruiTrackEventCustom.");
            }
            this.ruiTrackEventCustomI = (ruiTrackEventCustomDelegate)Marshal.GetDelegateForFunctionPointer(funcPtr,
                    typeof(ruiTrackEventCustomDelegate));

            funcPtr = dlsym(this.dllHandle, "ruiTestConnection");
            if (funcPtr == IntPtr.Zero)
            {
                throw new RUISDKCreationException("Could not find function ruiTestConnection.");
            }
            this.ruiTestConnectionI = (ruiTestConnectionDelegate)Marshal.GetDelegateForFunctionPointer(funcPtr,
                    typeof(ruiTestConnectionDelegate));

            funcPtr = dlsym(this.dllHandle, "ruiOptOut");
            if (funcPtr == IntPtr.Zero)
            {
                throw new RUISDKCreationException("Could not find function ruiOptOut.");
            }
            this.ruiOptOutI = (ruiOptOutDelegate)Marshal.GetDelegateForFunctionPointer(funcPtr,
                    typeof(ruiOptOutDelegate));

            funcPtr = dlsym(this.dllHandle, "ruiCheckForReachOut");
            if (funcPtr == IntPtr.Zero)
            {
                throw new RUISDKCreationException("Could not find function ruiCheckForReachOut.");
            }
            this.ruiCheckForReachOutI = (ruiCheckForReachOutDelegate)Marshal.GetDelegateForFunctionPointer(funcPtr,
                    typeof(ruiCheckForReachOutDelegate));

            funcPtr = dlsym(this.dllHandle, "ruiCheckForReachOutOfType");
            if (funcPtr == IntPtr.Zero)
            {
                throw new RUISDKCreationException("Could not find function ruiCheckForReachOutOfType.");
            }
            this.ruiCheckForReachOutOfTypeI = (ruiCheckForReachOutOfTypeDelegate)Marshal.GetDelegateForFunctionPointer(funcPtr,
                    typeof(ruiCheckForReachOutOfTypeDelegate));

            funcPtr = dlsym(this.dllHandle, "ruiCheckLicenseKey");
            if (funcPtr == IntPtr.Zero)
            {
                throw new RUISDKCreationException("Could not find function ruiCheckLicenseKey.");
            }
            this.ruiCheckLicenseKeyI = (ruiCheckLicenseKeyDelegate)Marshal.GetDelegateForFunctionPointer(funcPtr,
                    typeof(ruiCheckLicenseKeyDelegate));

            funcPtr = dlsym(this.dllHandle, "ruiSetLicenseKey");
            if (funcPtr == IntPtr.Zero)
            {
                throw new RUISDKCreationException("Could not find function ruiSetLicenseKey.");
            }
            this.ruiSetLicenseKeyI = (ruiSetLicenseKeyDelegate)Marshal.GetDelegateForFunctionPointer(funcPtr,
                    typeof(ruiSetLicenseKeyDelegate));

            funcPtr = dlsym(this.dllHandle, "ruiFree");
            if (funcPtr == IntPtr.Zero)
            {
                throw new RUISDKCreationException("Could not find function ruiFree.");
            }
            this.ruiFreeI = (ruiFreeDelegate)Marshal.GetDelegateForFunctionPointer(funcPtr,
                    typeof(ruiFreeDelegate));

        }

        /// <summary>
        /// The int result of dlclose is discarded, so a failed unload is not reported.
        /// </summary>
        private void CloseLinuxSpecificDLL(IntPtr libraryHandle)
        {
            dlclose(libraryHandle);
        }

        /// <summary>
        /// macOS counterpart of the Linux loader, using the renamed dlopen_ and dlsym_ imports from
        /// libc.dylib; the fields and their order match the other two loaders.
        /// </summary>
        private void LoadDLLAndDelegatesForMac(string dllName)
        {
            // Uses the same RTLD_NOW flag value as the Linux loader.
            this.dllHandle = dlopen_(dllName, RTLD_NOW);
            if (this.dllHandle == IntPtr.Zero)
            {
                throw new RUISDKCreationException("Could not find SDK DLL: " + dllName);
            }
            // Get pointers to functions

            IntPtr funcPtr;
            // Looks up ruiCreateInstance under that name, as on Linux.
            funcPtr = dlsym_(this.dllHandle, "ruiCreateInstance");
            if (funcPtr == IntPtr.Zero)
            {
                throw new RUISDKCreationException("Could not find function ruiCreateInstanceShimToShim.");
            }
            this.ruiCreateInstanceI = (ruiCreateInstanceDelegate)Marshal.GetDelegateForFunctionPointer(funcPtr,
                    typeof(ruiCreateInstanceDelegate));

             // Writes the same fixed line to standard output as the Linux loader.
             Console.WriteLine("CreateInstance Done");
            funcPtr = dlsym_(this.dllHandle, "ruiDestroyInstance");
            if (funcPtr == IntPtr.Zero)
            {
                throw new RUISDKCreationException("Could not find function ruiDestroyInstance.");
            }
            this.ruiDestroyInstanceI = (ruiDestroyInstanceDelegate)Marshal.GetDelegateForFunctionPointer(funcPtr,
                    typeof(ruiDestroyInstanceDelegate));

            funcPtr = dlsym_(this.dllHandle, "ruiGetSDKVersion");
            if (funcPtr == IntPtr.Zero)
            {
                throw new RUISDKCreationException("Could not find function ruiGetSDKVersion.");
            }
            this.ruiGetSDKVersionI = (ruiGetSDKVersionDelegate)Marshal.GetDelegateForFunctionPointer(funcPtr,
                    typeof(ruiGetSDKVersionDelegate));

            funcPtr = dlsym_(this.dllHandle, "ruiGetState");
            if (funcPtr == IntPtr.Zero)
            {
                throw new RUISDKCreationException("Could not find function ruiGetState.");
            }
            this.ruiGetStateI = (ruiGetStateDelegate)Marshal.GetDelegateForFunctionPointer(funcPtr,
                    typeof(ruiGetStateDelegate));

            funcPtr = dlsym_(this.dllHandle, "ruiGetClientID");
            if (funcPtr == IntPtr.Zero)
            {
                throw new RUISDKCreationException("Could not find function ruiGetClientID.");
            }
            this.ruiGetClientIDI = (ruiGetClientIDDelegate)Marshal.GetDelegateForFunctionPointer(funcPtr,
                    typeof(ruiGetClientIDDelegate));

            funcPtr = dlsym_(this.dllHandle, "ruiCreateConfig");
            if (funcPtr == IntPtr.Zero)
            {
                throw new RUISDKCreationException("Could not find function ruiCreateConfig.");
            }
            this.ruiCreateConfigI = (ruiCreateConfigDelegate)Marshal.GetDelegateForFunctionPointer(funcPtr,
                    typeof(ruiCreateConfigDelegate));

            funcPtr = dlsym_(this.dllHandle, "ruiSetProxy");
            if (funcPtr == IntPtr.Zero)
            {
                throw new RUISDKCreationException("Could not find function ruiSetProxy.");
            }
            this.ruiSetProxyI = (ruiSetProxyDelegate)Marshal.GetDelegateForFunctionPointer(funcPtr,
                    typeof(ruiSetProxyDelegate));

            funcPtr = dlsym_(this.dllHandle, "ruiSetReachOutOnAutoSync");
            if (funcPtr == IntPtr.Zero)
            {
                throw new RUISDKCreationException("Count not find function ruiSetReachOutOnAutoSync");
            }
            this.ruiSetReachOutOnAutoSyncI = (ruiSetReachOutOnAutoSyncDelegate)Marshal.GetDelegateForFunctionPointer(funcPtr, typeof(ruiSetReachOutOnAutoSyncDelegate));

            funcPtr = dlsym_(this.dllHandle, "ruiSetProductData");
            if (funcPtr == IntPtr.Zero)
            {
                throw new RUISDKCreationException("Could not find function ruiProductData.");
            }
            this.ruiSetProductDataI = (ruiSetProductDataDelegate)Marshal.GetDelegateForFunctionPointer(funcPtr,
                    typeof(ruiSetProductDataDelegate));

            funcPtr = dlsym_(this.dllHandle, "ruiSetProductEdition");
            if (funcPtr == IntPtr.Zero)
            {
                throw new RUISDKCreationException("Could not find function ruiProductEdition.");
            }
            this.ruiSetProductEditionI = (ruiSetProductEditionDelegate)Marshal.GetDelegateForFunctionPointer(funcPtr,
                    typeof(ruiSetProductEditionDelegate));

            funcPtr = dlsym_(this.dllHandle, "ruiSetProductLanguage");
            if (funcPtr == IntPtr.Zero)
            {
                throw new RUISDKCreationException("Could not find function ruiSetProductLanguage.");
            }
            this.ruiSetProductLanguageI = (ruiSetProductLanguageDelegate)Marshal.GetDelegateForFunctionPointer(funcPtr,
                    typeof(ruiSetProductLanguageDelegate));

            funcPtr = dlsym_(this.dllHandle, "ruiSetProductVersion");
            if (funcPtr == IntPtr.Zero)
            {
                throw new RUISDKCreationException("Could not find function ruiSetProductVersion.");
            }
            this.ruiSetProductVersionI = (ruiSetProductVersionDelegate)Marshal.GetDelegateForFunctionPointer(funcPtr,
                    typeof(ruiSetProductVersionDelegate));

            funcPtr = dlsym_(this.dllHandle, "ruiSetProductBuildNumber");
            if (funcPtr == IntPtr.Zero)
            {
                throw new RUISDKCreationException("Could not find function ruiSetBuildNumber.");
            }
            this.ruiSetProductBuildNumberI = (ruiSetProductBuildNumberDelegate)Marshal.GetDelegateForFunctionPointer(funcPtr,
                    typeof(ruiSetProductBuildNumberDelegate));

            funcPtr = dlsym_(this.dllHandle, "ruiSetLicenseData");
            if (funcPtr == IntPtr.Zero)
            {
                throw new RUISDKCreationException("Could not find function ruiSetLicenseData.");
            }
            this.ruiSetLicenseDataI = (ruiSetLicenseDataDelegate)Marshal.GetDelegateForFunctionPointer(funcPtr,
                    typeof(ruiSetLicenseDataDelegate));

            funcPtr = dlsym_(this.dllHandle, "ruiSetCustomProperty");
            if (funcPtr == IntPtr.Zero)
            {
                throw new RUISDKCreationException("Could not find function ruiSetCustomProperty.");
            }
            this.ruiSetCustomPropertyI = (ruiSetCustomPropertyDelegate)Marshal.GetDelegateForFunctionPointer(funcPtr,
                    typeof(ruiSetCustomPropertyDelegate));

            funcPtr = dlsym_(this.dllHandle, "ruiSetReachOutHandler");
            if (funcPtr == IntPtr.Zero)
            {
                throw new RUISDKCreationException("Could not find function ruiSetReachOutHandler.");
            }
            this.ruiSetReachOutHandlerI = (ruiSetReachOutHandlerDelegate)Marshal.GetDelegateForFunctionPointer(funcPtr,
                    typeof(ruiSetReachOutHandlerDelegate));

            funcPtr = dlsym_(this.dllHandle, "ruiStartSDK");
            if (funcPtr == IntPtr.Zero)
            {
                throw new RUISDKCreationException("Could not find function ruiStartSDK.");
            }
            this.ruiStartSDKI = (ruiStartSDKDelegate)Marshal.GetDelegateForFunctionPointer(funcPtr,
                    typeof(ruiStartSDKDelegate));

            funcPtr = dlsym_(this.dllHandle, "ruiStopSDK");
            if (funcPtr == IntPtr.Zero)
            {
                throw new RUISDKCreationException("Could not find function ruiStopSDK.");
            }
            this.ruiStopSDKI = (ruiStopSDKDelegate)Marshal.GetDelegateForFunctionPointer(funcPtr,
                    typeof(ruiStopSDKDelegate));

            funcPtr = dlsym_(this.dllHandle, "ruiSync");
            if (funcPtr == IntPtr.Zero)
            {
                throw new RUISDKCreationException("Could not find function ruiSync.");
            }
            this.ruiSyncI = (ruiSyncDelegate)Marshal.GetDelegateForFunctionPointer(funcPtr,
                    typeof(ruiSyncDelegate));

            funcPtr = dlsym_(this.dllHandle, "ruiStartSession");
            if (funcPtr == IntPtr.Zero)
            {
                throw new RUISDKCreationException("Could not find function ruiStartSession.");
            }
            this.ruiStartSessionI = (ruiStartSessionDelegate)Marshal.GetDelegateForFunctionPointer(funcPtr,
                    typeof(ruiStartSessionDelegate));

            funcPtr = dlsym_(this.dllHandle, "ruiStopSession");
            if (funcPtr == IntPtr.Zero)
            {
                throw new RUISDKCreationException("Could not find function ruiStopSession.");
            }
            this.ruiStopSessionI = (ruiStopSessionDelegate)Marshal.GetDelegateForFunctionPointer(funcPtr,
                    typeof(ruiStopSessionDelegate));

            funcPtr = dlsym_(this.dllHandle, "ruiTrackException");
            if (funcPtr == IntPtr.Zero)
            {
                throw new RUISDKCreationException("Could not find function ruiTrackException.");
            }
            this.ruiTrackExceptionI = (ruiTrackExceptionDelegate)Marshal.GetDelegateForFunctionPointer(funcPtr,
                    typeof(ruiTrackExceptionDelegate));

            funcPtr = dlsym_(this.dllHandle, "ruiTrackEvent");
            if (funcPtr == IntPtr.Zero)
            {
                throw new RUISDKCreationException("Could not find function ruiTrackEvent.");
            }
            this.ruiTrackEventI = (ruiTrackEventDelegate)Marshal.GetDelegateForFunctionPointer(funcPtr,
                    typeof(ruiTrackEventDelegate));

            funcPtr = dlsym_(this.dllHandle, "ruiTrackEventNumeric");
            if (funcPtr == IntPtr.Zero)
            {
                throw new RUISDKCreationException("Could not find function ruiTrackEventNumeric.");
            }
            this.ruiTrackEventNumericI = (ruiTrackEventNumericDelegate)Marshal.GetDelegateForFunctionPointer(funcPtr,
                    typeof(ruiTrackEventNumericDelegate));

            funcPtr = dlsym_(this.dllHandle, "ruiTrackEventText");
            if (funcPtr == IntPtr.Zero)
            {
                throw new RUISDKCreationException("Could not find function ruiTrackEventText.");
            }
            this.ruiTrackEventTextI = (ruiTrackEventTextDelegate)Marshal.GetDelegateForFunctionPointer(funcPtr,
                    typeof(ruiTrackEventTextDelegate));

            funcPtr = dlsym_(this.dllHandle, "ruiTrackEventCustom");
            if (funcPtr == IntPtr.Zero)
            {
                throw new RUISDKCreationException("Could not find function ruiTrackEventCustom.");
            }
            this.ruiTrackEventCustomI = (ruiTrackEventCustomDelegate)Marshal.GetDelegateForFunctionPointer(funcPtr,
                    typeof(ruiTrackEventCustomDelegate));

            funcPtr = dlsym_(this.dllHandle, "ruiTestConnection");
            if (funcPtr == IntPtr.Zero)
            {
                throw new RUISDKCreationException("Could not find function ruiTestConnection.");
            }
            this.ruiTestConnectionI = (ruiTestConnectionDelegate)Marshal.GetDelegateForFunctionPointer(funcPtr,
                    typeof(ruiTestConnectionDelegate));

            funcPtr = dlsym_(this.dllHandle, "ruiOptOut");
            if (funcPtr == IntPtr.Zero)
            {
                throw new RUISDKCreationException("Could not find function ruiOptOut.");
            }
            this.ruiOptOutI = (ruiOptOutDelegate)Marshal.GetDelegateForFunctionPointer(funcPtr,
                    typeof(ruiOptOutDelegate));

            funcPtr = dlsym_(this.dllHandle, "ruiCheckForReachOut");
            if (funcPtr == IntPtr.Zero)
            {
                throw new RUISDKCreationException("Could not find function ruiCheckForReachOut.");
            }
            this.ruiCheckForReachOutI = (ruiCheckForReachOutDelegate)Marshal.GetDelegateForFunctionPointer(funcPtr,
                    typeof(ruiCheckForReachOutDelegate));

            funcPtr = dlsym_(this.dllHandle, "ruiCheckForReachOutOfType");
            if (funcPtr == IntPtr.Zero)
            {
                throw new RUISDKCreationException("Could not find function ruiCheckForReachOutOfType.");
            }
            this.ruiCheckForReachOutOfTypeI = (ruiCheckForReachOutOfTypeDelegate)Marshal.GetDelegateForFunctionPointer(funcPtr,
                    typeof(ruiCheckForReachOutOfTypeDelegate));

            funcPtr = dlsym_(this.dllHandle, "ruiCheckLicenseKey");
            if (funcPtr == IntPtr.Zero)
            {
                throw new RUISDKCreationException("Could not find function ruiCheckLicenseKey.");
            }
            this.ruiCheckLicenseKeyI = (ruiCheckLicenseKeyDelegate)Marshal.GetDelegateForFunctionPointer(funcPtr,
                    typeof(ruiCheckLicenseKeyDelegate));

            funcPtr = dlsym_(this.dllHandle, "ruiSetLicenseKey");
            if (funcPtr == IntPtr.Zero)
            {
                throw new RUISDKCreationException("Could not find function ruiSetLicenseKey.");
            }
            this.ruiSetLicenseKeyI = (ruiSetLicenseKeyDelegate)Marshal.GetDelegateForFunctionPointer(funcPtr,
                    typeof(ruiSetLicenseKeyDelegate));

            funcPtr = dlsym_(this.dllHandle, "ruiFree");
            if (funcPtr == IntPtr.Zero)
            {
                throw new RUISDKCreationException("Could not find function ruiFree.");
            }
            this.ruiFreeI = (ruiFreeDelegate)Marshal.GetDelegateForFunctionPointer(funcPtr,
                    typeof(ruiFreeDelegate));

        }

        /// <summary>
        /// The result of dlclose_ is discarded, so a failed unload is not reported.
        /// </summary>
        private void CloseMacSpecificDLL(IntPtr libraryHandle)
        {
            dlclose_(libraryHandle);
        }

        /// <summary>
        /// Reads a zero-terminated UTF-8 string from native memory without knowing its length
        /// beforehand. For "né" the bytes are 6E C3 A9 00, the loop counts 3, three bytes are
        /// copied, and decoding gives the two-character string. A buffer whose first byte is zero
        /// gives "".
        /// </summary>
        public static String PtrToStringUtf8(IntPtr stringPtr)
        {
            // count number of non-null bytes
            int size = 0;
            // Stops at the first zero byte, so UTF-8 text cannot contain an embedded zero; the
            // returned string ends at that byte.
            while (Marshal.ReadByte(stringPtr, size) != 0)
                size++;
            // Buffer should come out as the exact size needed for the string
            byte[] buffer = new byte[size];
            // Copy data from IntPtr
            Marshal.Copy(stringPtr, buffer, 0, buffer.Length);
            // Use UTF8 encoding to convert bytes to unicode string
            return Encoding.UTF8.GetString(buffer);
        }
    }
}
