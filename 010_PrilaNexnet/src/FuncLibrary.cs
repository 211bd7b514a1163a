/*
 * Keeps a process-wide sorted list of function libraries, each a folder of .ssf files, and records
 * in an XML index which folders are known and which are loaded. The static Initialize() must run
 * first: it sets the native temp path, fixes the index path and rebuilds the list from the index,
 * loading the libraries marked for loading. Each library wraps a native handle, Ptr, obtained from
 * DefFuncManager and handed to each function's Load. Unloading and function updates call native
 * code through delegates that Initialize(ref CallbackInfo) must bind first. Load, Unload,
 * AddLibrary and RemoveLibrary rewrite the whole index.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Xml.Linq;
using PrilaNex.AppModel;

namespace PrilaNex.net
{
    internal class FuncLibrary : PropertyChangedNotifier
    {
        public static void Initialize()
        {
            // Libraries wraps the same backing list, so later inserts and removals on libraries
            // show through it; it stays null until this method runs.
            Libraries = new ReadOnlySafeObservableList<FuncLibrary>(libraries);

            string localAppDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PrilaNex");
            string tempDir = Path.Combine(localAppDir, "Temp");
            Directory.CreateDirectory(tempDir);

            PrilaNexNative._setTempDataPath(tempDir, 0);

            LibraryIndexPath = Path.Combine(localAppDir, "Libraries.xml");
            // This comes after LibraryIndexPath is set, because reading the index and each Load's
            // save both use that path.
            LoadLibrariesInfoFromIndex();
        }

        public static ReadOnlySafeObservableList<FuncLibrary> Libraries { get; private set; }

        public string Name { get; set; }
        public string FolderPath { get; set; }        

        public const string IsLoadedProperty = "IsLoaded";

        /// <summary>
        /// There is no backing field, so code that changes Ptr must raise IsLoadedProperty itself,
        /// as Load and Unload do.
        /// </summary>
        public bool IsLoaded
        {
            get { return Ptr != IntPtr.Zero; }
        }

        /// <summary>
        /// The native library is looked up by Name, the folder's last segment, not by FolderPath.
        /// Only functions not yet loaded get the folder and handle. Saving afterwards makes the
        /// index's Load attribute match the new state.
        /// </summary>
        public void Load()
        {
            Ptr = DefFuncManager._loadLibrary(Name);
            
            foreach(DefFuncInfo info in functions)
            {
                if (!info.IsLoaded)
                {
                    info.Load(FolderPath, Ptr);
                }
            }

            RaisePropertyChanged(IsLoadedProperty);
            SaveLibraryIndex();
        }

        public void Unload()
        {
            // This runs before Ptr is cleared because _unload passes Ptr to native code; the
            // functions are then only marked unloaded, with no native calls.
            _unload();
            Ptr = IntPtr.Zero;

            foreach(DefFuncInfo info in functions)
            {
                info.SetUnloaded();
            }

            RaisePropertyChanged(IsLoadedProperty);
            SaveLibraryIndex();
        }

        public string Error { get; private set; }

        private SafeObservableList<DefFuncInfo> functions;
        public ReadOnlySafeObservableList<DefFuncInfo> Functions { get; private set; }

        /// <summary>
        /// Replaces the function list on every call. Name is the directory's last segment, e.g.
        /// "C:\Libs\Math" gives "Math". Directory errors are stored in Error rather than thrown,
        /// and functions found before the failure stay in the list.
        /// </summary>
        public void Initialize(string path)
        {            
            functions = new SafeObservableList<DefFuncInfo>();
            Functions = new ReadOnlySafeObservableList<DefFuncInfo>(functions);            

            try
            {
                DirectoryInfo root = new DirectoryInfo(path);
                Name = root.Name;
                FolderPath = path;

                foreach (FileInfo file in root.EnumerateFiles("*.ssf"))
                {                    
                    // Each file becomes an entry with no handle, named by its file name without
                    // extension, e.g. "sin.ssf" gives "sin". Entries are kept sorted by Name so
                    // RescanFunctions can binary search them.
                    DefFuncInfo info = new DefFuncInfo(IntPtr.Zero);
                    info.Initialize(Path.GetFileNameWithoutExtension(file.Name));

                    functions.SortedInsert(f => f.Name, info);
                }
            }
            catch (System.Security.SecurityException e)
            {
                Error = e.Message;
            }
            catch (ArgumentException)
            {
                Error = "Path contains invalid characters";
            }
            catch (PathTooLongException)
            {
                Error = "The path is too long";
            }
            catch (DirectoryNotFoundException e)
            {
                Error = e.Message;
            }
            catch (UnauthorizedAccessException e)
            {
                Error = e.Message;
            }
        }      

        /// <summary>
        /// LoadLibrariesInfoFromIndex reads back this Path and Load pair, with Load written as a
        /// boolean.
        /// </summary>
        public XElement ToXElement()
        {
            XElement element = new XElement("Library");

            element.SetAttributeValue("Path", FolderPath);
            element.SetAttributeValue("Load", IsLoaded);

            return element;
        }

        /// <summary>
        /// Adds only .ssf files whose name is not yet in the list and leaves existing entries
        /// alone, including those whose files are gone. A handle is fetched first if there is none,
        /// so the load step below runs only when at least one file was added and the handle is
        /// nonzero.
        /// </summary>
        public void RescanFunctions()
        {
            if (Ptr == IntPtr.Zero)
            {
                Ptr = DefFuncManager._loadLibrary(Name);
            }

            DirectoryInfo root = new DirectoryInfo(FolderPath);            

            int newFilesCount = 0;

            foreach (FileInfo file in root.EnumerateFiles("*.ssf"))
            {
                int index = functions.BinarySearch(f => f.Name, Path.GetFileNameWithoutExtension(file.Name));
                
                // BinarySearch returns a negative index when no entry has this name.
                if (index < 0)
                {
                    newFilesCount++;

                    DefFuncInfo info = new DefFuncInfo(IntPtr.Zero);
                    info.Initialize(Path.GetFileNameWithoutExtension(file.Name));

                    functions.SortedInsert(f => f.Name, info);
                }
            }

            if (newFilesCount > 0 && IsLoaded)
            {
                foreach (DefFuncInfo info in functions)
                {
                    if (!info.IsLoaded)
                    {
                        info.Load(FolderPath, Ptr);
                    }
                }
            }
        }

        /// <summary>
        /// The entry and file are removed even for an unloaded library; the native delete happens
        /// only while a handle exists.
        /// </summary>
        public void DeleteFunction(string name)
        {
            functions.RemoveWhere(f => f.Name == name);
            File.Delete(Path.Combine(FolderPath, name + ".ssf"));

            if (Ptr != IntPtr.Zero)
            {
                _deleteFunction(name);
            }
        }

        /// <summary>
        /// Native code returns a handle for the updated function. Every entry with this name is
        /// then replaced by a new one built from that handle and the file's full path.
        /// </summary>
        public void UpdateFunction(string name)
        {
            IntPtr funcPtr = IntPtr.Zero;
            _updateFunction(name, Path.Combine(FolderPath, name + ".ssf"), out funcPtr);
            functions.RemoveWhere(f => f.Name == name);

            DefFuncInfo info = new DefFuncInfo(funcPtr);
            info.Initialize(null);
            info.FullPath= Path.Combine(FolderPath, name + ".ssf");

            functions.SortedInsert(f => f.Name, info);
        }

        private static SafeObservableList<FuncLibrary> libraries = new SafeObservableList<FuncLibrary>();

        /// <summary>
        /// Libraries flagged Load="true" are loaded only after the whole index is read. Each Load
        /// saves the index from the libraries list, so loading mid-read would rewrite the file with
        /// only the entries read so far. A missing or non-true Load attribute leaves the library
        /// unloaded. Any read error is swallowed, keeping the libraries added before it.
        /// </summary>
        private static void LoadLibrariesInfoFromIndex()
        {
            List<FuncLibrary> toLoad = new List<FuncLibrary>();

            try
            {
                XElement root = XElement.Load(LibraryIndexPath);

                foreach (XElement element in root.Elements("Library"))
                {
                    string path = (string)element.Attribute("Path");

                    FuncLibrary library = new FuncLibrary(IntPtr.Zero);
                    library.Initialize(path);

                    if ((bool?)element.Attribute("Load") == true)
                    {
                        toLoad.Add(library);
                    }

                    libraries.SortedInsert(l => l.Name, library);
                }                
            }
            catch(FileNotFoundException) { /* File not found, ignore since we already created the directory */ }
            catch (Exception)
            {
            }

            foreach (FuncLibrary library in toLoad)
            {
                library.Load();
            }
        }

        public static string LibraryIndexPath { get; private set; }        

        /// <summary>
        /// For a library not in the list, a handle is fetched before the rescan so new functions
        /// load with it; the library is then inserted and the index saved. A library already listed
        /// is only rescanned.
        /// </summary>
        public static void OnFunctionsExported(FuncLibrary library)
        {
            if (!Libraries.Contains(library))
            {
                library.Ptr = DefFuncManager._loadLibrary(library.Name);
            }

            library.RescanFunctions();

            if (!Libraries.Contains(library))
            {                
                libraries.SortedInsert(l => l.Name, library);
                SaveLibraryIndex();
            }
        }

        /// <summary>
        /// Overwrites the index file with every library in the list; LibraryIndexPath must already
        /// be set by Initialize().
        /// </summary>
        public static void SaveLibraryIndex()
        {            
            XElement root = new XElement("Libraries");

            foreach (FuncLibrary library in libraries)
            {
                root.Add(library.ToXElement());
            }

            root.Save(LibraryIndexPath);
        }

        public static void AddLibrary(FuncLibrary library)
        {
            libraries.SortedInsert(l => l.Name, library);
            SaveLibraryIndex();
        }

        /// <summary>
        /// Unloading first lets native code release the library while its handle is still valid;
        /// the folder and its files are left in place.
        /// </summary>
        public static void RemoveLibrary(FuncLibrary library)
        {
            if (library.IsLoaded)
            {
                library.Unload();                
            }

            libraries.Remove(library);
            SaveLibraryIndex();
        }

        /// <summary>
        /// Only records the handle; the instance Initialize(path) must run before functions are
        /// used, because the function list is null until then.
        /// </summary>
        public FuncLibrary(IntPtr ptr)
        {
            Ptr = ptr;
        }

        public IntPtr Ptr { get; private set; }

        #region Interop

        /// <summary>
        /// These are shared by all instances and stay null until Initialize(ref CallbackInfo) binds
        /// them from the native function pointers.
        /// </summary>
        private static unloadDelegate d_unload;
        private static deleteFunctionDelegate d_deleteFunction;
        private static updateFunctionDelegate d_updateFunction;        

        /// <summary>
        /// With ThisCall the first argument, Ptr, is passed as the native object's this pointer.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.ThisCall)]
        private delegate void unloadDelegate(IntPtr instance);

        [UnmanagedFunctionPointer(CallingConvention.ThisCall)]
        private delegate void deleteFunctionDelegate(IntPtr instance, [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "PrilaNex.net.StringMarshaler")] string name);

        [UnmanagedFunctionPointer(CallingConvention.ThisCall)]
        private delegate void updateFunctionDelegate(IntPtr instance, [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "PrilaNex.net.StringMarshaler")] string name, [MarshalAs(UnmanagedType.LPWStr)] string path, out IntPtr ptr);

        public static void Initialize(ref CallbackInfo callbackInfo)
        {
            d_unload = (unloadDelegate)Marshal.GetDelegateForFunctionPointer(callbackInfo.FuncLibrary_unload, typeof(unloadDelegate));
            d_deleteFunction = (deleteFunctionDelegate)Marshal.GetDelegateForFunctionPointer(callbackInfo.FuncLibrary_deleteFunction, typeof(deleteFunctionDelegate));
            d_updateFunction = (updateFunctionDelegate)Marshal.GetDelegateForFunctionPointer(callbackInfo.FuncLibrary_updateFunction, typeof(updateFunctionDelegate));
        }

        /// <summary>
        /// Each wrapper turns an SEHException raised in native code into a NativeException,
        /// dropping the original exception.
        /// </summary>
        [DebuggerNonUserCode]
        public void _unload()
        {
            try
            {
                d_unload(Ptr);
            }
            catch (SEHException)
            {                
                throw new NativeException();
            }
        }

        [DebuggerNonUserCode]
        public void _deleteFunction(string name)
        {
            try
            {
                d_deleteFunction(Ptr, name);
            }
            catch (SEHException)
            {                
                throw new NativeException();
            }
        }

        [DebuggerNonUserCode]
        public void _updateFunction(string name, string path, out IntPtr ptr)
        {
            try
            {
                d_updateFunction(Ptr, name, path, out ptr);
            }
            catch (SEHException)
            {                
                throw new NativeException();
            }
        }                

        #endregion
    }
}
