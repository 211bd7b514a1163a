/*
 * Wraps one native function object, held as the pointer Ptr, in a class that raises
 * property-change notifications for views. The static Initialize(ref CallbackInfo) must run first:
 * it turns each native function pointer in CallbackInfo into a delegate kept in a static field.
 * Each underscore-prefixed method then calls its delegate with Ptr and turns an SEHException into
 * a NativeException. Load asks DefFuncManager._loadFunction to load "<Name>.ssf" from a library
 * folder, maps the returned code to an Error message and stores the pointer it gets back, and
 * SetUnloaded clears that pointer. While Ptr is zero, the name and text properties fall back to
 * the stored Name or an empty string and call no native code.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace PrilaNex.net
{
    internal class DefFuncInfo : PropertyChangedNotifier
    {
        #region Fields

        /// <summary>
        /// The property-name constants are what the setters pass to RaisePropertyChanged, and
        /// nameof keeps them in step with the property names.
        /// </summary>
        public const string ErrorProperty = nameof(DefFuncInfo.Error);
        private string _Error;

        /// <summary>
        /// Set by Load to the .ssf path it tried, whether or not loading succeeded.
        /// </summary>
        public string FullPath;

        #endregion

        /// <summary>
        /// When a native object is present, the name and visibility are read from native code and
        /// the argument is ignored; otherwise the argument becomes Name. _Visibility is written
        /// directly, so no change notification is raised here.
        /// </summary>
        public void Initialize(string name)
        {
            if(Ptr != IntPtr.Zero)
            {
                _Visibility = _getVisibility();
                Name = _name();
            }
            else
                Name = name;
        }

        /// <summary>
        /// True exactly when Ptr is non-zero; the constructor, Load and SetUnloaded are the only
        /// places that set Ptr.
        /// </summary>
        public bool IsLoaded => Ptr != IntPtr.Zero;

        #region Properties

        /// <summary>
        /// Set only by Initialize(string), so it stays null until that runs.
        /// </summary>
        public string Name { get; private set; }

        public string Error
        {
            get => _Error;
            private set { _Error = value; RaisePropertyChanged(ErrorProperty); }
        }

        /// <summary>
        /// For folder "lib" and Name "Sum", FullPath becomes "lib\Sum.ssf" on Windows. Any code
        /// other than the four listed becomes "Unknown error". Ptr takes whatever pointer the call
        /// returned, even on error, so a failed load that hands back zero leaves the object
        /// unloaded.
        /// </summary>
        public void Load(string libraryPath, IntPtr libraryPtr)
        {
            var defFuncPtr = IntPtr.Zero;
            FullPath = System.IO.Path.Combine(libraryPath, Name + ".ssf");
            switch (DefFuncManager._loadFunction(libraryPtr, FullPath, out defFuncPtr))
            {
                case PrilaNexErrorCode.NoError:                           Error = null; break;
                case PrilaNexErrorCode.FunctionExistsInAnotherLibrary:    Error = "A function with the same name already exists in another library"; break;
                case PrilaNexErrorCode.FunctionExistsInSameLibrary:       Error = "A function with the same name already exists in this library"; break;
                case PrilaNexErrorCode.UnsupportedVersion:                Error = "The function was created by an unsupported version"; break;
                default:                                                    Error = "Unknown error"; break;
            }
            Ptr = defFuncPtr;
            // Visibility is re-read from native code only when a non-zero pointer came back, and
            // because the field is written directly the notification is raised by hand.
            if(IsLoaded)
            { 
                _Visibility = _getVisibility(); 
                RaisePropertyChanged(nameof(Visibility));
            }
            // NameAndDetails is computed from Ptr on each read, so it is announced after every
            // load attempt so that bound views read it again.
            RaisePropertyChanged(nameof(NameAndDetails));
        }

        public const string VisibilityProperty = nameof(DefFuncInfo.Visibility);
        private FunctionVisibility _Visibility;

        /// <summary>
        /// The setter only updates the managed field and notifies; it does not call _setVisibility.
        /// </summary>
        public FunctionVisibility Visibility
        {
            get => _Visibility;
            set { _Visibility = value; RaisePropertyChanged(VisibilityProperty); }
        }

        public const string ExportMessageProperty = nameof(DefFuncInfo.ExportMessage);
        private string _ExportMessage;

        /// <summary>
        /// ExportMessage and ExportMessageType are plain notifying properties with no native call
        /// behind them.
        /// </summary>
        public string ExportMessage
        {
            get => _ExportMessage;
            set { _ExportMessage = value; RaisePropertyChanged(ExportMessageProperty); }
        }

        public const string ExportMessageTypeProperty = nameof(DefFuncInfo.ExportMessageType);
        private ExportMessageType _ExportMessageType;

        public ExportMessageType ExportMessageType
        {
            get => _ExportMessageType;
            set { _ExportMessageType = value; RaisePropertyChanged(ExportMessageTypeProperty); }
        }

        #endregion

        /// <summary>
        /// Drops the pointer without calling native code and clears Error; Name is kept, so
        /// NameAndDetails falls back to it.
        /// </summary>
        internal void SetUnloaded()
        {
            Ptr = IntPtr.Zero;
            Error = null;
            RaisePropertyChanged(nameof(IsLoaded));
        }

        /// <summary>
        /// Computed on every read: native text while loaded, otherwise the stored Name.
        /// </summary>
        public string NameAndDetails
            => Ptr != IntPtr.Zero ? _getNameAndDetails() : Name;

        public string ParametersDescription
            => Ptr != IntPtr.Zero ? _getParametersDescription() : string.Empty;

        public string Description
            => Ptr != IntPtr.Zero ? _getDescription() : string.Empty;

        /// <summary>
        /// True while unloaded, since Description is then the empty string; while loaded, each read
        /// calls native code.
        /// </summary>
        public bool IsDescriptionEmpty => string.IsNullOrEmpty(Description);

        /// <summary>
        /// Always the inverse of IsLoaded.
        /// </summary>
        public bool IsPtrZero => Ptr == IntPtr.Zero;

        /// <summary>
        /// ptr may be zero for a function that is not yet loaded.
        /// </summary>
        public DefFuncInfo(IntPtr ptr) { Ptr = ptr; }

        public IntPtr Ptr { get; private set; }

        #region instance functions

        /// <summary>
        /// These delegates are static and shared by all instances. They stay null until the static
        /// Initialize runs, so an underscore method called before that throws
        /// NullReferenceException, which the SEHException handlers do not catch.
        /// </summary>
        private static cellDelegate d_cell;
        private static getRegionsInGraphDelegate d_getRegionsInGraph;
        private static getDefFuncCapturedRegionsDelegate d_getDefFuncCapturedRegions;
        private static getReferencedFunctionsDelegate d_getReferencedFunctions;
        private static nameDelegate d_name;
        private static openAsWorkbookDelegate d_openAsWorkbook;
        private static getVisibilityDelegate d_getVisibility;
        private static setVisibilityDelegate d_setVisibility;
        private static getLibraryDelegate d_getLibrary;
        private static getMacroDelegate d_getMacro;
        private static getNameAndDetailsDelegate d_getNameAndDetails;
        private static getDescriptionDelegate d_getDescription;
        private static getParametersDescriptionDelegate d_getParametersDescription;

        /// <summary>
        /// Calling this again replaces every delegate for all instances at once.
        /// </summary>
        public static void Initialize(ref CallbackInfo callbackInfo)
        {
            d_cell = (cellDelegate)Marshal.GetDelegateForFunctionPointer(callbackInfo.DefFuncInfo_cell, typeof(cellDelegate));
            d_getRegionsInGraph = (getRegionsInGraphDelegate)Marshal.GetDelegateForFunctionPointer(callbackInfo.DefFuncInfo_getRegionsInGraph, typeof(getRegionsInGraphDelegate));
            d_getDefFuncCapturedRegions = (getDefFuncCapturedRegionsDelegate)Marshal.GetDelegateForFunctionPointer(callbackInfo.DefFuncInfo_getDefFuncCapturedRegions, typeof(getDefFuncCapturedRegionsDelegate));
            d_getReferencedFunctions = (getReferencedFunctionsDelegate)Marshal.GetDelegateForFunctionPointer(callbackInfo.DefFuncInfo_getReferencedFunctions, typeof(getReferencedFunctionsDelegate));
            d_name = (nameDelegate)Marshal.GetDelegateForFunctionPointer(callbackInfo.DefFuncInfo_name, typeof(nameDelegate));
            d_openAsWorkbook = (openAsWorkbookDelegate)Marshal.GetDelegateForFunctionPointer(callbackInfo.DefFuncInfo_openAsWorkbook, typeof(openAsWorkbookDelegate));
            d_getVisibility = (getVisibilityDelegate)Marshal.GetDelegateForFunctionPointer(callbackInfo.DefFuncInfo_getVisibility, typeof(getVisibilityDelegate));
            d_setVisibility = (setVisibilityDelegate)Marshal.GetDelegateForFunctionPointer(callbackInfo.DefFuncInfo_setVisibility, typeof(setVisibilityDelegate));
            d_getLibrary = (getLibraryDelegate)Marshal.GetDelegateForFunctionPointer(callbackInfo.DefFuncInfo_getLibrary, typeof(getLibraryDelegate));
            d_getMacro = (getMacroDelegate)Marshal.GetDelegateForFunctionPointer(callbackInfo.DefFuncInfo_getMacro, typeof(getMacroDelegate));
            d_getNameAndDetails = (getNameAndDetailsDelegate)Marshal.GetDelegateForFunctionPointer(callbackInfo.DefFuncInfo_getNameAndDetails, typeof(getNameAndDetailsDelegate));
            d_getDescription = (getDescriptionDelegate)Marshal.GetDelegateForFunctionPointer(callbackInfo.DefFuncInfo_getDescription, typeof(getDescriptionDelegate));
            d_getParametersDescription = (getParametersDescriptionDelegate)Marshal.GetDelegateForFunctionPointer(callbackInfo.DefFuncInfo_getParametersDescription, typeof(getParametersDescriptionDelegate));
        }

        /// <summary>
        /// ThisCall matches native member functions: the instance pointer is passed as the implicit
        /// this. String results go through the custom StringMarshaler.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.ThisCall)]
        [return: MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "PrilaNex.net.StringMarshaler")]
        private delegate string cellDelegate(System.IntPtr instance, out int row, out int col);

        /// <summary>
        /// Row and column come back through out parameters next to the returned string. A native
        /// SEHException becomes a NativeException without the original as inner exception, and the
        /// same pattern is used by every wrapper below.
        /// </summary>
        [DebuggerNonUserCode]
        public string _cell(out int row, out int col) { try { return d_cell(Ptr, out row, out col); } catch (System.Runtime.InteropServices.SEHException) { throw new NativeException(); } }

        [UnmanagedFunctionPointer(CallingConvention.ThisCall)]
        private delegate System.IntPtr getRegionsInGraphDelegate(System.IntPtr instance);

        [DebuggerNonUserCode]
        public IntPtr _getRegionsInGraph() { try { return d_getRegionsInGraph(Ptr); } catch (System.Runtime.InteropServices.SEHException) { throw new NativeException(); } }

        /// <summary>
        /// Unlike the others, this delegate has no UnmanagedFunctionPointer attribute and takes no
        /// instance, so it uses the platform default calling convention. The array is marshaled as
        /// a C array, and count is passed separately and not checked against its length here.
        /// </summary>
        private delegate System.IntPtr getDefFuncCapturedRegionsDelegate([MarshalAs(UnmanagedType.LPArray)] IntPtr[] ptrsArray, int count);

        [DebuggerNonUserCode]
        public static IntPtr _getDefFuncCapturedRegions(IntPtr[] ptrsArray, int count) { try { return d_getDefFuncCapturedRegions(ptrsArray, count); } catch (System.Runtime.InteropServices.SEHException) { throw new NativeException(); } }

        [UnmanagedFunctionPointer(CallingConvention.ThisCall)]
        [return: MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "PrilaNex.net.StringMarshaler")]
        private delegate string getReferencedFunctionsDelegate(System.IntPtr instance);

        [DebuggerNonUserCode]
        public string _getReferencedFunctions() { try { return d_getReferencedFunctions(Ptr); } catch (System.Runtime.InteropServices.SEHException) { throw new NativeException(); } }

        [UnmanagedFunctionPointer(CallingConvention.ThisCall)]
        [return: MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "PrilaNex.net.StringMarshaler")]
        private delegate string nameDelegate(System.IntPtr instance);

        [DebuggerNonUserCode]
        public string _name() { try { return d_name(Ptr); } catch (System.Runtime.InteropServices.SEHException) { throw new NativeException(); } }

        /// <summary>
        /// The path is marshaled as a UTF-16 string, and the int result is returned unchanged.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.ThisCall)]
        private delegate int openAsWorkbookDelegate(System.IntPtr instance, [MarshalAs(UnmanagedType.LPWStr)] string ssfPath);

        [DebuggerNonUserCode]
        public int _openAsWorkbook(string ssfPath) { try { return d_openAsWorkbook(Ptr, ssfPath); } catch (System.Runtime.InteropServices.SEHException) { throw new NativeException(); } }

        /// <summary>
        /// The enum crosses the boundary as its underlying integer value.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.ThisCall)]
        private delegate FunctionVisibility getVisibilityDelegate(System.IntPtr instance);

        [DebuggerNonUserCode]
        public FunctionVisibility _getVisibility() { try { return d_getVisibility(Ptr); } catch (System.Runtime.InteropServices.SEHException) { throw new NativeException(); } }

        [UnmanagedFunctionPointer(CallingConvention.ThisCall)]
        private delegate void setVisibilityDelegate(System.IntPtr instance, FunctionVisibility value);

        /// <summary>
        /// Writes only to the native side; the cached _Visibility and its notification are left
        /// unchanged.
        /// </summary>
        [DebuggerNonUserCode]
        public void _setVisibility(FunctionVisibility value) { try { d_setVisibility(Ptr, value); } catch (System.Runtime.InteropServices.SEHException) { throw new NativeException(); } }

        /// <summary>
        /// Returns the raw native pointer without wrapping it.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.ThisCall)]
        private delegate System.IntPtr getLibraryDelegate(System.IntPtr instance);

        [DebuggerNonUserCode]
        public IntPtr _getLibrary() { try { return d_getLibrary(Ptr); } catch (System.Runtime.InteropServices.SEHException) { throw new NativeException(); } }

        [UnmanagedFunctionPointer(CallingConvention.ThisCall)]
        [return: MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "PrilaNex.net.StringMarshaler")]
        private delegate string getMacroDelegate(System.IntPtr instance);

        [DebuggerNonUserCode]
        public string _getMacro() { try { return d_getMacro(Ptr); } catch (System.Runtime.InteropServices.SEHException) { throw new NativeException(); } }

        [UnmanagedFunctionPointer(CallingConvention.ThisCall)]
        [return: MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "PrilaNex.net.StringMarshaler")]
        private delegate string getNameAndDetailsDelegate(System.IntPtr instance);

        [DebuggerNonUserCode]
        public string _getNameAndDetails() { try { return d_getNameAndDetails(Ptr); } catch (System.Runtime.InteropServices.SEHException) { throw new NativeException(); } }

        [UnmanagedFunctionPointer(CallingConvention.ThisCall)]
        [return: MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "PrilaNex.net.StringMarshaler")]
        private delegate string getDescriptionDelegate(System.IntPtr instance);

        [DebuggerNonUserCode]
        public string _getDescription() { try { return d_getDescription(Ptr); } catch (System.Runtime.InteropServices.SEHException) { throw new NativeException(); } }

        [UnmanagedFunctionPointer(CallingConvention.ThisCall)]
        [return: MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "PrilaNex.net.StringMarshaler")]
        private delegate string getParametersDescriptionDelegate(System.IntPtr instance);

        [DebuggerNonUserCode]
        public string _getParametersDescription() { try { return d_getParametersDescription(Ptr); } catch (System.Runtime.InteropServices.SEHException) { throw new NativeException(); } }
        
        #endregion
    }
}
