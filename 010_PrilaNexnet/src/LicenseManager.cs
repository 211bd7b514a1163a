/*
 * Gives managed code access to a few native license functions in the same way as the other
 * managers. Initialize turns five function pointers from CallbackInfo into static delegates. Each
 * public wrapper calls one of them and replaces SEHException with a NativeException that has no
 * arguments. The wrappers read the static fields directly, so Initialize has to run first.
 */
using System;
using System.Runtime.InteropServices;

namespace PrilaNex.net
{
    class LicenseManager
    {
        /// <summary>
        /// When a return value is marked LPWStr, the interop marshaler copies the native UTF-16
        /// text into a managed string and then frees the native buffer with CoTaskMemFree. Native
        /// code must therefore allocate returned strings with CoTaskMemAlloc. A null pointer comes
        /// back as null.
        /// </summary>
        [return: MarshalAs(UnmanagedType.LPWStr)]
        private delegate string activateDelegate([MarshalAs(UnmanagedType.LPWStr)] string name, [MarshalAs(UnmanagedType.LPWStr)] string email, [MarshalAs(UnmanagedType.LPWStr)] string organization, [MarshalAs(UnmanagedType.LPWStr)] string jobTitle, [MarshalAs(UnmanagedType.LPWStr)] string industry, [MarshalAs(UnmanagedType.LPWStr)] string city, [MarshalAs(UnmanagedType.LPWStr)] string country, [MarshalAs(UnmanagedType.LPWStr)] string activationKey);
        /// <summary>
        /// Each LPWStr out string follows the same rule: it is copied and its buffer freed with
        /// CoTaskMemFree. The SKU enum is marshaled as its underlying integer. All thirteen outputs
        /// must match the native order and types exactly.
        /// </summary>
        private delegate void getDetailsDelegate([MarshalAs(UnmanagedType.LPWStr)] out string validity, out int validityDay, out int validityMonth, out int validityYear, [MarshalAs(UnmanagedType.LPWStr)] out string name, [MarshalAs(UnmanagedType.LPWStr)] out string email, [MarshalAs(UnmanagedType.LPWStr)] out string organization, [MarshalAs(UnmanagedType.LPWStr)] out string jobTitle, [MarshalAs(UnmanagedType.LPWStr)] out string industry, [MarshalAs(UnmanagedType.LPWStr)] out string city, [MarshalAs(UnmanagedType.LPWStr)] out string country, out SKU sku, [MarshalAs(UnmanagedType.LPWStr)] out string activationKey);
        /// <summary>
        /// Returns a string and also writes the debug int, so one call yields both values.
        /// </summary>
        [return: MarshalAs(UnmanagedType.LPWStr)]
        private delegate string getIdentifierDelegate(out int debug);
        [return: MarshalAs(UnmanagedType.LPWStr)]
        private delegate string loadLicenseResponseDelegate([MarshalAs(UnmanagedType.LPWStr)] string path);
        [return: MarshalAs(UnmanagedType.LPWStr)]
        private delegate string getVersionStrDelegate();

        /// <summary>
        /// Stores the pointer only; it has no effect on the static delegates.
        /// </summary>
        public LicenseManager(IntPtr ptr)
        {
            Ptr = ptr;
        }

        public IntPtr Ptr { get; private set; }

        private static getDetailsDelegate d_getDetails;
        private static activateDelegate d_activate;
        private static getIdentifierDelegate d_getIdentifier;
        private static loadLicenseResponseDelegate d_loadLicenseResponse;
        private static getVersionStrDelegate d_getVersionStr;

        /// <summary>
        /// Assigns the fields in order. A zero pointer makes GetDelegateForFunctionPointer throw
        /// ArgumentNullException, which leaves the earlier fields set and the later ones unset.
        /// </summary>
        public static void Initialize(ref CallbackInfo callbackInfo)
        {
            d_getDetails = Marshal.GetDelegateForFunctionPointer<getDetailsDelegate>(callbackInfo.LicenseManager_getDetails);
            d_activate = Marshal.GetDelegateForFunctionPointer<activateDelegate>(callbackInfo.LicenseManager_activate);
            d_getIdentifier = Marshal.GetDelegateForFunctionPointer<getIdentifierDelegate>(callbackInfo.LicenseManager_getIdentifier);
            d_loadLicenseResponse = Marshal.GetDelegateForFunctionPointer<loadLicenseResponseDelegate>(callbackInfo.LicenseManager_loadLicenseResponse);
            d_getVersionStr = Marshal.GetDelegateForFunctionPointer<getVersionStrDelegate>(callbackInfo.LicenseManager_getVersionStr);
        }

        #region Wrappers

        /// <summary>
        /// Every out value comes from the native call. If that call fails, the wrapper throws, so
        /// the caller never reads partial results.
        /// </summary>
        [System.Diagnostics.DebuggerNonUserCode()]
        public static void _getDetails(out string validity, out int validityDay, out int validityMonth, out int validityYear, out string name, out string email, out string organization, out string jobTitle, out string industry, out string city, out string country, out SKU sku, out string activationKey)
        {
            try
            {
                d_getDetails(out validity, out validityDay, out validityMonth, out validityYear, out name, out email, out organization, out jobTitle, out industry, out city, out country, out sku, out activationKey);
            }
            catch (SEHException)
            {
                throw new NativeException();
            }
        }

        /// <summary>
        /// The returned string is passed back unchanged; this wrapper does not interpret it.
        /// </summary>
        [System.Diagnostics.DebuggerNonUserCode()]
        public static string _activate(string name, string email, string organization, string jobTitle, string industry, string city, string country, string activationKey)
        {
            try
            {
                return d_activate(name, email, organization, jobTitle, industry, city, country, activationKey);
            }
            catch (SEHException)
            {
                throw new NativeException();
            }
        }

        [System.Diagnostics.DebuggerNonUserCode()]
        public static string _getIdentifier(out int debug)
        {
            try
            {
                return d_getIdentifier(out debug);
            }
            catch (SEHException)
            {
                throw new NativeException();
            }
        }

        /// <summary>
        /// path is sent as a UTF-16 buffer that is valid only for this call.
        /// </summary>
        [System.Diagnostics.DebuggerNonUserCode()]
        public static string _loadLicenseResponse(string path)
        {
            try
            {
                return d_loadLicenseResponse(path);
            }
            catch (SEHException)
            {
                throw new NativeException();
            }
        }

        [System.Diagnostics.DebuggerNonUserCode()]
        public static string _getVersionStr()
        {
            try
            {
                return d_getVersionStr();
            }
            catch (SEHException)
            {
                throw new NativeException();
            }
        }
        #endregion
    }
}
