/*
 * Lets native code hold managed TLS objects through opaque pointers: Tls_CreateContext wraps a new
 * TLS in a Normal GCHandle and returns the handle as a void*, and each Tls_* function turns that
 * pointer back into the object with GetInterop and forwards the call, returning -2 or false when
 * it cannot resolve it. Module1 also keeps module startup and shutdown state: progress fields, a
 * reference count changed with Interlocked, a GCHandle slot whose string is the message reported
 * if loading fails, a counted lock, and two encoded at-exit lists of 32 entries.
 * ConstructLanguageSupport must fill a slot before SetHandleString or GetHandleString use it, and
 * DestructLanguageSupport frees it. SocketTimeoutSuppressedStream wraps a NetworkStream,
 * forwarding each member except Read, which turns a receive timeout into a 0-byte result.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.ConstrainedExecution;
using System.Runtime.InteropServices;
using System.Security;
using System.Threading;
using b;

namespace vc.cppcli.attributes.e {
  /// <summary>
  /// May be applied many times to an assembly; the constructor discards its name argument, so an
  /// instance carries no data beyond its presence.
  /// </summary>
  [AttributeUsage (AttributeTargets.Assembly, AllowMultiple = true)]
  internal class CppInlineNamespaceAttribute : Attribute {
    public CppInlineNamespaceAttribute (string name)
    {
    }
  }
}
namespace vc.cppcli.modopts {
  /// <summary>
  /// IsChar16_t, IsChar32_t and ThisPointer are empty classes with only a parameterless constructor
  /// and hold no state.
  /// </summary>
  internal class IsChar16_t {
    public IsChar16_t ()
    {
    }
  }
  internal class IsChar32_t {
    public IsChar32_t ()
    {
    }
  }
  internal class ThisPointer {
    public ThisPointer ()
    {
    }
  }
}
partial class Module1 {
  /// <summary>
  /// FixedAddressValueType keeps each of these static fields at one address for its lifetime.
  /// DomainUnload swaps this field to 1 with Interlocked.Exchange, so only the first unload after
  /// initialization does the release work until ResetUninitialized sets it back to 0.
  /// </summary>
  [FixedAddressValueType]
  internal static int Uninitialized;
  [FixedAddressValueType]
  internal static Progress InitializedVtables;
  [FixedAddressValueType]
  internal static Progress InitializedNative;
  /// <summary>
  /// DomainUnload does nothing while this is 0.
  /// </summary>
  [FixedAddressValueType]
  internal static int Initialized;
  [FixedAddressValueType]
  internal static bool IsDefaultDomain;
  [FixedAddressValueType]
  internal static Progress InitializedPerProcess;
  [FixedAddressValueType]
  internal static Progress InitializedPerAppDomain;
  /// <summary>
  /// Start of the app-domain exit list, stored as an EncodePointer value, so it must go through
  /// DecodePointer before it is used as an address.
  /// </summary>
  [FixedAddressValueType]
  internal unsafe static delegate*<void>* __onexitbegin_app_domain;
  internal const int NO_ERROR = 0x0;
  /// <summary>
  /// Set equal to the start by _initatexit_app_domain, so begin == end marks an empty list.
  /// </summary>
  [FixedAddressValueType]
  internal unsafe static delegate*<void>* __onexitend_app_domain;
  /// <summary>
  /// Capacity of the list in entries; 32 after _initatexit_app_domain.
  /// </summary>
  [FixedAddressValueType]
  internal static ulong __exit_list_size_app_domain;
  /// <summary>
  /// Counts AddLockRef calls not yet matched by RemoveLockRef; reset to 0 whenever a new lock is
  /// created.
  /// </summary>
  [FixedAddressValueType]
  internal static int LockRefCount = 0;
  /// <summary>
  /// GetLockHandle treats a non-null value as the address of a GCHandle; null means no handle.
  /// </summary>
  [FixedAddressValueType]
  internal unsafe static void* LockHandle;
  /// <summary>
  /// Windows encodes a pointer value with EncodePointer; DecodePointer must be applied to the
  /// result to get the original address back.
  /// </summary>
  [DllImport ("KERNEL32.dll", EntryPoint = "DecodePointer")]
  [SuppressUnmanagedCodeSecurity]
  [ReliabilityContract (Consistency.WillNotCorruptState, Cer.Success)]
  [SecurityCritical]
  public static extern unsafe void* DecodePointer (void* _Ptr);
  [DllImport ("KERNEL32.dll", EntryPoint = "EncodePointer")]
  [SuppressUnmanagedCodeSecurity]
  [SecurityCritical]
  [ReliabilityContract (Consistency.WillNotCorruptState, Cer.Success)]
  public static extern unsafe void* EncodePointer (void* _Ptr);
  /// <summary>
  /// C runtime bounded copy: copies at most the count of characters, null-terminates the
  /// destination, and returns 0 on success or an error code.
  /// </summary>
  [DllImport ("", EntryPoint = "", CharSet = CharSet.Ansi, SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
  [SuppressUnmanagedCodeSecurity]
  [MethodImpl (MethodImplOptions.Unmanaged)]
  internal static extern unsafe int strncpy_s (sbyte* p0, ulong p1, sbyte* p2, ulong p3);
  /// <summary>
  /// Reverses Tls_CreateContext. A null pointer returns null directly; any exception while turning
  /// the address into a GCHandle or casting its target to TLS is caught and also gives null, so
  /// callers see a single failure value.
  /// </summary>
  internal unsafe static TLS GetInterop (void* tlsContext)
  {
    if (tlsContext == null) {
      return null;
    }

    TLS context = null;
    try {
      IntPtr addr = new IntPtr (tlsContext);
      GCHandle handle = (GCHandle)addr;
      context = (TLS)handle.Target;
    }
    catch (Exception) {
      return null;
    }

    return context;
  }
  /// <summary>
  /// StringToHGlobalAnsi allocates an unmanaged ANSI copy that the caller owns and must free with
  /// Marshal.FreeHGlobal; a null string yields a null pointer.
  /// </summary>
  internal unsafe static sbyte* ConvertString2CharPtr (string Message)
  {
    IntPtr p1 = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi (Message);
    sbyte* ptr;
    ptr = (sbyte*)(((void*)p1));
    return ptr;
  }
  /// <summary>
  /// A Normal GCHandle keeps the new TLS alive and reachable through the returned address for as
  /// long as the handle stays allocated.
  /// </summary>
  internal unsafe static void* Tls_CreateContext ()
  {
    System.IntPtr p2 = System.Runtime.InteropServices.GCHandle.ToIntPtr (GCHandle.Alloc (
              new TLS {},
              System.Runtime.InteropServices.GCHandleType.Normal));
    return (((IntPtr)(void*)(Int64)(p2)).ToPointer ());
  }
  /// <summary>
  /// -2 is the sentinel for an unresolved context; any other value comes from the TLS object.
  /// </summary>
  internal unsafe static int Tls_Get_Cipher (void* tlsContext)
  {
    TLS context = GetInterop (tlsContext);
    if (context == null) {
      return -2;
    }
    return context.Get_Cipher ();
  }
  /// <summary>
  /// Same -2 sentinel as Tls_Get_Cipher when the context cannot be resolved.
  /// </summary>
  internal unsafe static int Tls_Get_Protocol (void* tlsContext)
  {
    TLS context = GetInterop (tlsContext);
    if (context == null) {
      return -2;
    }
    return context.Get_TlsProtocol ();
  }
  /// <summary>
  /// Returns false for an unresolved context, which callers cannot tell apart from a context that
  /// cannot write.
  /// </summary>
  [return : MarshalAs (UnmanagedType.U1)]
  internal unsafe static bool Tls_CanWrite (void* tlsContext)
  {
    TLS context = GetInterop (tlsContext);
    if (context == null) {
      return false;
    }
    return context.CanWrite ();
  }
  [return : MarshalAs (UnmanagedType.U1)]
  internal unsafe static bool Tls_CanRead (void* tlsContext)
  {
    TLS context = GetInterop (tlsContext);
    if (context == null) {
      return false;
    }
    return context.CanRead ();
  }
  /// <summary>
  /// The sentinel -2 becomes 18446744073709551614 after the unchecked cast to ulong; a real socket
  /// value is widened from its 64-bit IntPtr form.
  /// </summary>
  internal unsafe static ulong Tls_GetLocalSocket (void* tlsContext)
  {
    TLS context = GetInterop (tlsContext);
    if (context == null) {
      return unchecked((ulong)(-2));
    }
    System.IntPtr t = context.GetLocalSocket ();
    return unchecked((ulong)(t.ToInt64 ()));
  }
  /// <summary>
  /// The destination size passed to strncpy_s is always 256 bytes whatever _Count is; the result is
  /// strncpy_s's code, 0 on success.
  /// </summary>
  internal unsafe static int CopyToFixedBuffer (a.k* _Destination, sbyte* _Source, ulong _Count)
  {
    return strncpy_s((sbyte*)_Destination, 256UL, _Source, _Count);
  }
  /// <summary>
  /// Always throws; keeps both the first failure and the one raised while cleaning up after it.
  /// </summary>
  internal static void ThrowNestedModuleLoadException (Exception innerException, Exception nestedException)
  {
    throw new ModuleLoadExceptionHandlerException (
         "A nested exception occurred after the primary exception that caused the C++ module to fail to load.\n",
         innerException,
         nestedException);
  }
  internal static void ThrowModuleLoadException (string errorMessage)
  {
    throw new ModuleLoadException (errorMessage);
  }
  internal static void ThrowModuleLoadException (string errorMessage, Exception innerException)
  {
    throw new ModuleLoadException (errorMessage, innerException);
  }
  /// <summary>
  /// Adds the handler to the shared ModuleUninitializer list; InitializeUninitializer uses it to
  /// register DomainUnload.
  /// </summary>
  internal static void RegisterModuleUninitializer (System.EventHandler handler)
  {
    ModuleUninitializer._ModuleUninitializer.AddHandler (handler);
  }
  /// <summary>
  /// Managed code is treated as unsafe only during those two loader notifications; any other reason
  /// value, such as 2 or 3, yields true.
  /// </summary>
  [return : MarshalAs (UnmanagedType.U1)]
  internal static bool __scrt_is_safe_for_managed_code ()
  {
    switch (__scrt_native_dllmain_reason) {
    case 0: // DLL_PROCESS_DETACH
    case 1: // DLL_PROCESS_ATTACH
      return false;
    default:
      return true;
    }
  }
  [MethodImpl (MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
  [SuppressUnmanagedCodeSecurity]
  internal static extern void __security_init_cookie ();
  [DllImport ("", EntryPoint = "", CharSet = CharSet.Ansi, SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
  [SuppressUnmanagedCodeSecurity]
  [MethodImpl (MethodImplOptions.Unmanaged)]
  internal static extern unsafe int __FrameUnwindFilter (_EXCEPTION_POINTERS* p0);
  /// <summary>
  /// Ignores the cookie and always returns NO_ERROR (0), matching the int(void*) shape of
  /// UninitializeDefaultDomain.
  /// </summary>
  [SecuritySafeCritical]
  internal unsafe static int DoNothing (void* cookie)
  {
    GC.KeepAlive (int.MaxValue);
    return NO_ERROR;
  }
  /// <summary>
  /// The second branch also needs the native startup state to be __scrt_uninitialized, which
  /// UninitializeDefaultDomain restores, so after that teardown the check can report true again.
  /// </summary>
  [return : MarshalAs (UnmanagedType.U1)]
  [SecuritySafeCritical]
  internal static bool IsInitializationNeeded ()
  {
    return (gb () && !cg)
         || (gc () && !cm
             && __scrt_current_native_startup_state == __scrt_native_startup_state.__scrt_uninitialized);
  }
  [return : MarshalAs (UnmanagedType.U1)]
  internal static bool IsEntered ()
  {
    return ce;
  }
  /// <summary>
  /// Each Reset method returns one progress field to its starting value: 0, false or
  /// Progress.NotStarted.
  /// </summary>
  internal static void ResetInitialized ()
  {
    Initialized = 0;
  }
  internal static void ResetUninitialized ()
  {
    Uninitialized = 0;
  }
  internal static void ResetIsDefaultDomain ()
  {
    IsDefaultDomain = false;
  }
  internal static void ResetInitializedPerProcess ()
  {
    InitializedPerProcess = Progress.NotStarted;
  }
  internal static void ResetInitializedVtables ()
  {
    InitializedVtables = Progress.NotStarted;
  }
  internal static void ResetInitializedPerAppDomain ()
  {
    InitializedPerAppDomain = Progress.NotStarted;
  }
  internal static void ResetInitializedNative ()
  {
    InitializedNative = Progress.NotStarted;
  }
  /// <summary>
  /// The message is stored before gf() runs so that, if a later step fails, GetHandleString on the
  /// same slot yields this text for the ModuleLoadException.
  /// </summary>
  [SecuritySafeCritical]
  internal unsafe static void InitializeDefaultAppDomain (LanguageSupport* t)
  {
    SetHandleString((((w*)t)), (
             "The C++ module failed to load while attempting to initialize the default appdomain.\n"));
    gf ();
  }
  /// <summary>
  /// Same pattern: the message is set first, then DomainUnload is added to the module's unload
  /// handlers.
  /// </summary>
  [SecurityCritical]
  [DebuggerStepThrough]
  internal unsafe static void InitializeUninitializer (LanguageSupport* t)
  {
    SetHandleString((((w*)t)), (
             "The C++ module failed to load during registration for the unload events.\n"));
    RegisterModuleUninitializer (DomainUnload);
  }
  [SecurityCritical]
  internal static void TriggerAppExitCallbacks ()
  {
    _app_exit_callback ();
  }
  /// <summary>
  /// _cexit runs and the startup state is reset only when cj is set; clearing cj afterwards keeps a
  /// second call from running _cexit again. Always returns NO_ERROR.
  /// </summary>
  [SecurityCritical]
  internal unsafe static int UninitializeDefaultDomain (void* cookie)
  {
    _exit_callback ();
    cg = false;
    if (cj) {
      _cexit ();
      __scrt_current_native_startup_state = __scrt_native_startup_state.__scrt_uninitialized;
      cj = false;
    }
    cm = false;
    return NO_ERROR;
  }
  /// <summary>
  /// The release runs once per initialization. Example: with ch at 2 the decrement leaves 1, the
  /// app-exit callbacks run, and gw() is skipped; only the call that brings ch to 0 calls gw().
  /// </summary>
  [SecurityCritical]
  [PrePrepareMethod]
  [ReliabilityContract (Consistency.WillNotCorruptState, Cer.Success)]
  internal static void DomainUnload (object sender, System.EventArgs e)
  {
    if ((Initialized != 0) && (Interlocked.Exchange (ref Uninitialized, value: 1) == 0)) {
      bool isZero = Interlocked.Decrement (ref ch) == 0;
      TriggerAppExitCallbacks ();
      if (isZero) {
        gw ();
      }
    }
  }
  /// <summary>
  /// Undoes the increment made in InitializeLanguageSupport without DomainUnload's one-shot guard.
  /// Any failure here is rethrown as a nested exception that keeps innerException, so the original
  /// load error is not lost; a non-Exception throw is reported with a null nested exception.
  /// </summary>
  [DebuggerStepThrough]
  [SecurityCritical]
  [ReliabilityContract (Consistency.WillNotCorruptState, Cer.Success)]
  internal unsafe static void Cleanup (LanguageSupport* t, Exception innerException)
  {
    try {
      bool isZero = Interlocked.Decrement (ref ch) == 0;
      TriggerAppExitCallbacks ();
      if (isZero) {
        gw ();
      }
    }
    catch (Exception exception) {
      ThrowNestedModuleLoadException (innerException, exception);
    }
    catch {
      ThrowNestedModuleLoadException (innerException, null);
    }
  }
  /// <summary>
  /// Writes the address of a fresh empty GCHandle into the first 8 bytes of t; this must happen
  /// before any SetHandleString or GetHandleString on the same slot.
  /// </summary>
  [SecurityCritical]
  internal unsafe static LanguageSupport* ConstructLanguageSupport (LanguageSupport* t)
  {
    AllocateHandle(((w*)t));
    return t;
  }
  /// <summary>
  /// Frees the handle and zeroes the slot; the slot must not be read afterwards.
  /// </summary>
  [SecurityCritical]
  internal unsafe static void DestructLanguageSupport (LanguageSupport* t)
  {
    FreeHandle(((w*)t));
  }
  /// <summary>
  /// Sets a generic failure message, counts itself into ch, then runs gt(t). On failure the count
  /// is undone through Cleanup only if the increment happened, and a ModuleLoadException is thrown
  /// carrying whatever message is in the slot at that moment, which may be a more specific one set
  /// during gt(t).
  /// </summary>
  [ReliabilityContract (Consistency.WillNotCorruptState, Cer.Success)]
  [DebuggerStepThrough]
  [SecurityCritical]
  internal unsafe static void InitializeLanguageSupport (LanguageSupport* t)
  {
    bool decRefCount = false;
    RuntimeHelpers.PrepareConstrainedRegions ();
    try {
      SetHandleString((((w*)t)), (
              "The C++ module failed to load.\n"));
      // The increment and the flag are set inside a finally of a constrained region, a block a
      // thread abort cannot interrupt, so decRefCount is true exactly when ch was incremented.
      RuntimeHelpers.PrepareConstrainedRegions ();
      try {
      }
      finally {
        Interlocked.Increment (ref ch);
        decRefCount = true;
      }
      gt (t);
    }
    catch (Exception exception) {
      if (decRefCount) {
        Cleanup (t, exception);
      }
      // Cleanup may itself throw a nested exception, in which case this line is not reached.
      ThrowModuleLoadException ((GetHandleString(((w*)t))), exception);
    }
    catch {
      if (decRefCount) {
        Cleanup (t, null);
      }

      ThrowModuleLoadException ((GetHandleString(((w*)t))), (Exception)null);
    }
  }
  /// <summary>
  /// Reads the 64-bit value at t as a GCHandle address, so t must hold a handle from AllocateHandle
  /// that has not been freed.
  /// </summary>
  [SecuritySafeCritical]
  internal unsafe static string GetHandleString (w* t)
  {
    IntPtr addr = new IntPtr (*((Int64*)t));
    GCHandle handle = (GCHandle)addr;
    return (String)handle.Target;
  }
  /// <summary>
  /// Replaces the handle's target in place; the handle address in the slot does not change. Returns
  /// the slot so calls can be chained.
  /// </summary>
  [DebuggerStepThrough]
  [SecurityCritical]
  internal unsafe static w* SetHandleString (w* slot, string t)
  {
    IntPtr addr = new IntPtr (*((Int64*)slot));
    GCHandle handle = (GCHandle)addr;
    handle.Target = t;
    return slot;
  }
  /// <summary>
  /// Zeroing the slot after Free keeps a stale handle address from remaining in it.
  /// </summary>
  [DebuggerStepThrough]
  [SecurityCritical]
  internal unsafe static void FreeHandle (w* t)
  {
    IntPtr addr = new IntPtr (*((Int64*)t));
    GCHandle handle = (GCHandle)addr;
    handle.Free ();
    *((Int64*)t) = 0;
  }
  /// <summary>
  /// GCHandle.Alloc(null) makes a Normal handle with no target; SetHandleString fills in the string
  /// later.
  /// </summary>
  [DebuggerStepThrough]
  [SecuritySafeCritical]
  internal unsafe static w* AllocateHandle (w* t)
  {
    IntPtr ptr = GCHandle.ToIntPtr (GCHandle.Alloc (null));
    *((Int64*)t) = ptr.ToInt64 ();
    return t;
  }
  /// <summary>
  /// Returns the GCHandle boxed as a ValueType, or null when LockHandle is null, so callers must
  /// unbox it.
  /// </summary>
  [DebuggerStepThrough]
  [SecurityCritical]
  internal unsafe static ValueType GetLockHandle ()
  {
    if (LockHandle != null)
    {
      IntPtr addr = new IntPtr (LockHandle);
      GCHandle handle = (GCHandle)addr;
      return handle;
    }
    return null;
  }
  /// <summary>
  /// LockHandle is cleared before hi(value) is called with the new lock object.
  /// </summary>
  [DebuggerStepThrough]
  [SecurityCritical]
  internal unsafe static void CreateLock (object value)
  {
    LockHandle = null;
    hi (value);
  }
  [DebuggerStepThrough]
  [SecurityCritical]
  [return : MarshalAs (UnmanagedType.U1)]
  internal static bool IsLockValid ()
  {
    return hj () != null;
  }
  /// <summary>
  /// When no valid lock exists one is created and the count restarts at 0, so the first caller
  /// leaves it at 1; later callers only increment.
  /// </summary>
  [DebuggerStepThrough]
  [SecurityCritical]
  internal static void AddLockRef ()
  {
    if (!IsLockValid ()) {
      CreateLock (new object ());
      LockRefCount = 0;
    }
    ++LockRefCount;
  }
  /// <summary>
  /// Example: at 2 the count drops to 1 and nothing else happens; at 1 it drops to 0 and hk() is
  /// called.
  /// </summary>
  [DebuggerStepThrough]
  [SecurityCritical]
  internal static void RemoveLockRef ()
  {
    --LockRefCount;
    if (LockRefCount == 0)
    {
      hk ();
    }
  }
  /// <summary>
  /// EnterLock and ExitLock pass the same hj() object to Monitor and must be balanced on one
  /// thread.
  /// </summary>
  [DebuggerStepThrough]
  [SecurityCritical]
  internal static void EnterLock ()
  {
    Monitor.Enter (hj ());
  }
  [DebuggerStepThrough]
  [SecurityCritical]
  internal static void ExitLock ()
  {
    Monitor.Exit (hj ());
  }
  /// <summary>
  /// Without a valid lock this returns false at once; with one it blocks in Monitor.Enter until the
  /// lock is taken.
  /// </summary>
  [DebuggerStepThrough]
  [return : MarshalAs (UnmanagedType.U1)]
  [SecurityCritical]
  internal static bool TryEnterLock ()
  {
    bool isLocked = false;
    if (IsLockValid ())
    {
      EnterLock ();
      isLocked = true;
    }
    return isLocked;
  }
  [return : MarshalAs (UnmanagedType.U1)]
  [SecurityCritical]
  [DebuggerStepThrough]
  internal static bool TryExitLock ()
  {
    bool isLocked = false;
    if (IsLockValid ())
    {
      ExitLock ();
      isLocked = true;
    }
    return isLocked;
  }
  /// <summary>
  /// Adds a reference, creating the lock if needed, and reports whether a lock now exists;
  /// ReleaseLock removes that reference.
  /// </summary>
  [return : MarshalAs (UnmanagedType.U1)]
  [SecurityCritical]
  [DebuggerStepThrough]
  internal static bool AcquireLock ()
  {
    AddLockRef ();
    return IsLockValid ();
  }
  [DebuggerStepThrough]
  [SecurityCritical]
  internal static void ReleaseLock ()
  {
    RemoveLockRef ();
  }
  /// <summary>
  /// Allocates 32 × 8 = 256 bytes, room for 32 pointer entries, stores the start encoded in eh,
  /// sets el to the same value so the list starts empty, and records 32 in ei. Returns 1 only when
  /// AcquireLock succeeds, otherwise 0. No ReleaseLock happens here, so the lock reference stays
  /// counted.
  /// </summary>
  [SecurityCritical]
  [DebuggerStepThrough]
  internal unsafe static int _initatexit_m ()
  {
    bool isLocked = true;
    int failed = 0;
    if (AcquireLock () == isLocked)
    {
      IntPtr ptrList = Marshal.AllocHGlobal (((int)(32 * sizeof (Int64))));
      eh = (delegate*<void>*)EncodePointer (ptrList.ToPointer ());
      el = eh;
      ei = 32;
      failed = 1;
    }
    return failed;
  }
  /// <summary>
  /// Same 256-byte, 32-entry setup for the app-domain list, but the result is 1 whether or not the
  /// lock was acquired.
  /// </summary>
  [DebuggerStepThrough]
  [SecurityCritical]
  internal unsafe static int _initatexit_app_domain ()
  {
    bool isLocked = true;
    if (AcquireLock () == isLocked)
    {
      IntPtr ptrList = Marshal.AllocHGlobal (((int)(32 * sizeof (Int64))));
      __onexitbegin_app_domain =
              (delegate*<void>*)EncodePointer (ptrList.ToPointer ());
      __onexitend_app_domain = __onexitbegin_app_domain;
      __exit_list_size_app_domain = 32;
    }
    return 1;
  }
  /// <summary>
  /// Uses the module that defines ThisModule, so tokens are resolved against that module's
  /// metadata.
  /// </summary>
  [DebuggerStepThrough]
  internal static ModuleHandle GetThisModuleHandle ()
  {
    return typeof (ThisModule).Module.ModuleHandle;
  }
  /// <summary>
  /// The argument carries a metadata token, not an address; the (int) cast keeps its low 32 bits,
  /// which are resolved in this module, and the returned pointer is the method's callable entry
  /// point.
  /// </summary>
  [DebuggerStepThrough]
  [SecurityCritical]
  internal unsafe static delegate*<void*> ResolveMethodToken (delegate*<void*> methodToken)
  {
    ModuleHandle module = GetThisModuleHandle ();
    RuntimeMethodHandle rtmh = module.ResolveMethodHandle ((int)(Int64)methodToken);
    IntPtr ptr = rtmh.GetFunctionPointer ();
    return (delegate*<void*>)ptr.ToPointer ();
  }
  /// <summary>
  /// Native runtime entry points for C++ exception handling; only their signatures are declared
  /// here.
  /// </summary>
  [DllImport ("", EntryPoint = "", CharSet = CharSet.Ansi, SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
  [MethodImpl (MethodImplOptions.Unmanaged)]
  [SuppressUnmanagedCodeSecurity]
  internal static extern unsafe void _CxxThrowException (void* p0, _s__ThrowInfo* p1);
  [DllImport ("", EntryPoint = "", CharSet = CharSet.Ansi, SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
  [MethodImpl (MethodImplOptions.Unmanaged)]
  [SuppressUnmanagedCodeSecurity]
  internal static extern unsafe void __CxxUnregisterExceptionObject (void* p0, int p1);
  [DllImport ("", EntryPoint = "", CharSet = CharSet.Ansi, SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
  [SuppressUnmanagedCodeSecurity]
  [MethodImpl (MethodImplOptions.Unmanaged)]
  internal static extern int __CxxQueryExceptionSize ();
  [DllImport ("", EntryPoint = "", CharSet = CharSet.Ansi, SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
  [SuppressUnmanagedCodeSecurity]
  [MethodImpl (MethodImplOptions.Unmanaged)]
  internal static extern unsafe int __CxxDetectRethrow (void* p0);
  [DllImport ("", EntryPoint = "", CharSet = CharSet.Ansi, SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
  [MethodImpl (MethodImplOptions.Unmanaged)]
  [SuppressUnmanagedCodeSecurity]
  internal static extern unsafe int __CxxRegisterExceptionObject (void* p0, void* p1);
  [DllImport ("", EntryPoint = "", CharSet = CharSet.Ansi, SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
  [MethodImpl (MethodImplOptions.Unmanaged)]
  [SuppressUnmanagedCodeSecurity]
  internal static extern unsafe int __CxxExceptionFilter (void* p0, void* p1, int p2, void* p3);
  [DllImport ("", EntryPoint = "", CharSet = CharSet.Ansi, SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
  [MethodImpl (MethodImplOptions.Unmanaged)]
  [SuppressUnmanagedCodeSecurity]
  internal static extern void _invalid_parameter_noinfo ();
  /// <summary>
  /// Standard C: returns a pointer to the calling thread's errno value.
  /// </summary>
  [DllImport ("", EntryPoint = "", CharSet = CharSet.Ansi, SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
  [SuppressUnmanagedCodeSecurity]
  [MethodImpl (MethodImplOptions.Unmanaged)]
  internal static extern unsafe int* _errno ();
  [SuppressUnmanagedCodeSecurity]
  [MethodImpl (MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
  internal static extern unsafe void* _getFiberPtrId ();
  /// <summary>
  /// Standard C runtime: runs registered exit handlers and flushes streams without ending the
  /// process; UninitializeDefaultDomain calls it.
  /// </summary>
  [DllImport ("", EntryPoint = "", CharSet = CharSet.Ansi, SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
  [SuppressUnmanagedCodeSecurity]
  [MethodImpl (MethodImplOptions.Unmanaged)]
  internal static extern void _cexit ();
  [DllImport ("", EntryPoint = "", CharSet = CharSet.Ansi, SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
  [MethodImpl (MethodImplOptions.Unmanaged)]
  [SuppressUnmanagedCodeSecurity]
  internal static extern void Sleep (uint p0);
  [DllImport ("", EntryPoint = "", CharSet = CharSet.Ansi, SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
  [SuppressUnmanagedCodeSecurity]
  [MethodImpl (MethodImplOptions.Unmanaged)]
  internal static extern void abort ();
}
/// <summary>
/// Each forwarding member calls GC.KeepAlive(this) after the inner call, so the wrapper stays
/// reachable until that call returns. Only Read changes behavior; timeouts raised by Write or other
/// members pass through unchanged.
/// </summary>
internal class SocketTimeoutSuppressedStream : System.IO.Stream {
  private System.Net.Sockets.NetworkStream mStream = null;
  private bool mIsClosed = false;
  /// <summary>
  /// Sets a 1000 ms read timeout and a 1500 ms write timeout on the inner stream. If either setter
  /// throws, the finally calls Dispose(true) before the exception leaves the constructor.
  /// </summary>
  public SocketTimeoutSuppressedStream (System.Net.Sockets.NetworkStream pStream)
  {
    mIsClosed = false;
    bool initialized = false;
    try {
      mStream = pStream;
      ReadTimeout = 1000;
      WriteTimeout = 1500;
      initialized = true;
    }
    finally {
      if (!initialized) {
        this.Dispose (true);
      }
    }
  }
  /// <summary>
  /// A 0 from the inner stream means the peer closed the connection, so IsClosed is set. A receive
  /// timeout, an IOException wrapping a SocketException with TimedOut, also returns 0 but leaves
  /// IsClosed false, so callers must check IsClosed to tell the two apart. Any other IOException is
  /// rethrown with its stack trace kept by throw.
  /// </summary>
  public override int Read (byte[] buffer, int offset, int count)
  {
    try {
      int num = this.mStream.Read (buffer, offset, count);
      if (num == 0) {
        this.IsClosed = true;
      }
      return num;
    }
    catch (IOException ioException) {
      System.Net.Sockets.SocketException socketException = ioException.InnerException as System.Net.Sockets.SocketException;
      if ((socketException != null) &&
              (socketException.SocketErrorCode == System.Net.Sockets.SocketError.TimedOut)) {
        return 0;
      }
      throw;
    }
  }
  public override bool CanSeek {
    [return : MarshalAs (UnmanagedType.U1)]
    get {
      bool result = this.mStream.CanSeek;
      GC.KeepAlive (this);
      return result;
    }
  }
  public override bool CanWrite {
    [return : MarshalAs (UnmanagedType.U1)]
    get {
      bool result = this.mStream.CanWrite;
      GC.KeepAlive (this);
      return result;
    }
  }
  public override bool CanRead {
    [return : MarshalAs (UnmanagedType.U1)]
    get {
      bool result = this.mStream.CanRead;
      GC.KeepAlive (this);
      return result;
    }
  }
  public bool CanTimeout {
    [return : MarshalAs (UnmanagedType.U1)]
    get {
      bool result = this.mStream.CanTimeout;
      GC.KeepAlive (this);
      return result;
    }
  }
  /// <summary>
  /// True when bytes are already waiting, letting callers poll before calling Read.
  /// </summary>
  public bool DataAvailable {
    [return : MarshalAs (UnmanagedType.U1)]
    get {
      bool result = this.mStream.DataAvailable;
      GC.KeepAlive (this);
      return result;
    }
  }
  /// <summary>
  /// NetworkStream does not support seeking, so Length, Seek, SetLength and Position throw
  /// NotSupportedException from the inner stream.
  /// </summary>
  public override long Length {
    get {
      long result = this.mStream.Length;
      GC.KeepAlive (this);
      return result;
    }
  }
  public override System.IAsyncResult BeginRead (byte[] buffer, int offset, int size,
          System.AsyncCallback callback, object state)
  {
    System.IAsyncResult result = this.mStream.BeginRead (buffer, offset, size, callback, state);
    GC.KeepAlive (this);
    return result;
  }
  public override System.IAsyncResult BeginWrite (byte[] buffer, int offset, int size,
          System.AsyncCallback callback, object state)
  {
    System.IAsyncResult result = this.mStream.BeginWrite (buffer, offset, size, callback, state);
    GC.KeepAlive (this);
    return result;
  }
  public override long Seek (long offset, System.IO.SeekOrigin origin)
  {
    long result = this.mStream.Seek (offset, origin);
    GC.KeepAlive (this);
    return result;
  }
  public override void SetLength (long value)
  {
    this.mStream.SetLength (value);
    GC.KeepAlive (this);
  }
  /// <summary>
  /// Forwards to NetworkStream.Close(int), which waits up to the given milliseconds for pending
  /// data to be sent before closing.
  /// </summary>
  public void Close (int timeout)
  {
    this.mStream.Close (timeout);
    GC.KeepAlive (this);
  }
  public override int EndRead (System.IAsyncResult asyncResult)
  {
    int result = this.mStream.EndRead (asyncResult);
    GC.KeepAlive (this);
    return result;
  }
  public override void EndWrite (System.IAsyncResult asyncResult)
  {
    this.mStream.EndWrite (asyncResult);
    GC.KeepAlive (this);
  }
  public override void Flush ()
  {
    this.mStream.Flush ();
    GC.KeepAlive (this);
  }
  public override System.Threading.Tasks.Task FlushAsync (System.Threading.CancellationToken cancellationToken)
  {
    System.Threading.Tasks.Task result = this.mStream.FlushAsync (cancellationToken);
    GC.KeepAlive (this);
    return result;
  }
  public override void Write (byte[] buffer, int offset, int count)
  {
    this.mStream.Write (buffer, offset, count);
    GC.KeepAlive (this);
  }
  public override long Position {
    get {
      long position = this.mStream.Position;
      GC.KeepAlive (this);
      return position;
    }
    set {
      this.mStream.Position = value;
      GC.KeepAlive (this);
    }
  }
  /// <summary>
  /// In milliseconds; with the constructor's 1000, a Read that gets no data for one second returns
  /// 0 through the timeout path.
  /// </summary>
  public override int ReadTimeout {
    get {
      int readTimeout = this.mStream.ReadTimeout;
      GC.KeepAlive (this);
      return readTimeout;
    }
    set {
      this.mStream.ReadTimeout = value;
      GC.KeepAlive (this);
    }
  }
  public override int WriteTimeout {
    get {
      int writeTimeout = this.mStream.WriteTimeout;
      GC.KeepAlive (this);
      return writeTimeout;
    }
    set {
      this.mStream.WriteTimeout = value;
      GC.KeepAlive (this);
    }
  }
  /// <summary>
  /// Set by Read when the peer closes; the public setter lets callers reset it.
  /// </summary>
  public bool IsClosed {
    [return : MarshalAs (UnmanagedType.U1)]
    get {
      return this.mIsClosed;
    }
    [param : MarshalAs (UnmanagedType.U1)]
    set {
      this.mIsClosed = value;
    }
  }
}
