using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace PrilaNex
{
    /// <summary>
    /// This class solves assembly loading problems. The default AssemblyResolve event handler first tries to resolve
    /// each assembly by searching the AppDomain's ApplicationBase directories and then by searching the AppDomain's
    /// PrivateBinPath directories. This means sub folders called DirectoryA and DirectoryB, and both have an Extensions.dll,
    /// and DirectoryA also has some files that reference Version 3 of the Extensions.dll and DirectoryB has files that
    /// reference Version two of the Extensions.dll. 
    /// </summary>
    public static class SimpleAssemblyResolver
    {
        /// <summary>
        /// Checked outside the lock so calls after the first skip locking; volatile makes the write
        /// at the end of setup visible to other threads.
        /// </summary>
        private static volatile bool _isInitialized = false;
        private static readonly object _lock = new object();

        /// <summary>
        /// Keyed by simple name, ignoring case, holding the highest version seen so far in this
        /// AppDomain.
        /// </summary>
        private static readonly ConcurrentDictionary<string, Assembly> _loadedAssembliesCache
            = new ConcurrentDictionary<string, Assembly>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Lazy makes sure each folder is scanned once even when two threads race in GetOrAdd.
        /// </summary>
        private static readonly ConcurrentDictionary<string, Lazy<DirectoryCache>> _dirCaches
            = new ConcurrentDictionary<string, Lazy<DirectoryCache>>();
        /// <summary>
        /// AsyncLocal keeps the override per async flow, so parallel operations can each resolve
        /// from a different folder.
        /// </summary>
        private static readonly AsyncLocal<string> _scopedBaseDir = new AsyncLocal<string>();

        private static string _StartupAssemblyDir;

        public static void Attach(Assembly assembly)
        {
            if (!_isInitialized)
            {
                lock (_lock)
                {
                    if (!_isInitialized)
                    {
                        // Location is empty for assemblies loaded from bytes, so the folder is
                        // then taken from the AppDomain base, preferring a "bin" subfolder if
                        // present.
                        if (!String.IsNullOrEmpty(assembly.Location))
                            _StartupAssemblyDir = Path.GetDirectoryName(new Uri(assembly.Location).LocalPath);
                        else
                        {
                            _StartupAssemblyDir = AppDomain.CurrentDomain.BaseDirectory;
                            if (Directory.Exists(Path.Combine(_StartupAssemblyDir, "bin")))
                                _StartupAssemblyDir = Path.Combine(_StartupAssemblyDir, "bin");
                        }

                        // Seeds the cache with assemblies loaded before the handler was hooked;
                        // the AssemblyLoad event only reports later loads.
                        PopulateLoadedAssemblies();
                        AppDomain.CurrentDomain.AssemblyLoad += OnAssemblyLoad;
                        AppDomain.CurrentDomain.AssemblyResolve += OnAssemblyResolve;
                        // Set last so that other threads never see the flag until both handlers
                        // are attached.
                        _isInitialized = true;
                    }
                }
            }
        }

        private static void PopulateLoadedAssemblies()
        {
            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
                OnAssemblyLoad(null, new AssemblyLoadEventArgs(assembly));
        }

        private static void OnAssemblyLoad(object sender, AssemblyLoadEventArgs args)
        {
            var assembly = args.LoadedAssembly;
            var name = new AssemblyName(assembly.FullName);
            // On a duplicate simple name the higher version wins; an equal version replaces the
            // existing entry.
            _loadedAssembliesCache.AddOrUpdate(name.Name, assembly,
                (key, existing) =>
                    new AssemblyName(existing.FullName).Version > name.Version
                        ? existing
                        : assembly);
        }

        /// <summary>
        /// Set an AsyncLocal base directory for resolution on the current async flow.
        /// Dispose the returned IDisposable to restore.
        /// </summary>
        public static IDisposable UseBaseDirectory(string path)
        {
            // capture existing scoped value and replace it
            string old = _scopedBaseDir.Value;
            // Setting a null or empty path disables the override, because resolution ignores empty
            // scoped values.
            _scopedBaseDir.Value = path;
            // Restores the value that was in place before, so nested scopes unwind correctly if
            // disposed in reverse order.
            return new Disposable(() => _scopedBaseDir.Value = old);
        }

        /// <summary>
        /// Directory precedence, lowest to highest: startup folder, scoped folder, requesting
        /// assembly's folder. If the chosen folder has no match, the startup folder is tried next.
        /// </summary>
        public static Assembly OnAssemblyResolve(object sender, ResolveEventArgs args)
        {
            var requested = new AssemblyName(args.Name);

            // 1) fast path: already loaded assembly
            if (_loadedAssembliesCache.TryGetValue(requested.Name, out var loaded))
            {
                var loadedName = new AssemblyName(loaded.FullName);
                // A loaded copy satisfies any request for the same or an older version, or for
                // no version, so one loaded build can serve several referencing versions.
                if (requested.Version == null || loadedName.Version >= requested.Version)
                    return loaded;
            }

            // 2) choose directory: startup dir, replaced by scoped dir, replaced by requesting assembly location
            var dir = _StartupAssemblyDir;

            var scoped = _scopedBaseDir.Value;
            if (!string.IsNullOrEmpty(scoped))
            {
                dir = scoped;
            }

            var reqAsm = args.RequestingAssembly;
            if (reqAsm != null && !string.IsNullOrEmpty(reqAsm.Location))
            {
                // A malformed Location makes Uri throw; in that case the folder chosen so far is
                // kept.
                try
                {
                    // Use requesting assembly's directory as a strong hint
                    dir = Path.GetDirectoryName(new Uri(reqAsm.Location).LocalPath);
                }
                catch { /* keep the directory chosen so far */ }
            }

            // 3) get or create per-directory cache (assembly simple name -> (assemblyName, path))
            var dirCache = _dirCaches.GetOrAdd(dir, d => new Lazy<DirectoryCache>(() => new DirectoryCache(d)));
            var assembly = dirCache.Value.Resolve(requested);
            // Returning null lets the runtime continue its own failure path.
            if (assembly == null && dir !=_StartupAssemblyDir){
                //fallback to _StartupAssemblyDir
                var startupCache = _dirCaches.GetOrAdd(_StartupAssemblyDir, d => new Lazy<DirectoryCache>(() => new DirectoryCache(d)));
                assembly  = startupCache.Value.Resolve(requested);
            }
            return assembly;
        }

        // per-directory metadata cache: assemblyName.Name (ordinal) -> (assemblyName, absolute path)
        private class DirectoryCache
        {
            private readonly Dictionary<string, (AssemblyName Name, string Path)> _cache
                = new Dictionary<string, (AssemblyName, string)>(StringComparer.OrdinalIgnoreCase);

            public DirectoryCache(string baseDir)
            {
                // When a .dll and an .exe share a simple name, the .exe overwrites the .dll
                // because it is enumerated later.
                var files = Directory.EnumerateFiles(baseDir, "*.dll").Concat(Directory.EnumerateFiles(baseDir, "*.exe"));
                foreach (var path in files)
                {
                    try
                    {
                        var assemblyName = AssemblyName.GetAssemblyName(path);
                        _cache[assemblyName.Name] = (assemblyName, path);
                    }
                    catch
                    {
                        // ignore non-assembly files or malformed metadata
                    }
                }
            }

            public Assembly Resolve(AssemblyName name)
            {
                // Versions are matched by simple name only, and culture is never compared.
                if (_cache.TryGetValue(name.Name, out var found))
                {
                    var (foundName, path) = found;

                    // If requester asked for a PublicKeyToken, verify it matches
                    var reqToken = name.GetPublicKeyToken();
                    // A request without a token accepts signed and unsigned candidates alike.
                    if (reqToken != null)
                    {
                        var foundToken = foundName.GetPublicKeyToken();
                        if (foundToken == null || !reqToken.SequenceEqual(foundToken))
                            return null; // token mismatch -> do not satisfy
                    }

                // Accept exact or newer version, or any when none is asked for
                if (name.Version == null || foundName.Version >= name.Version)
                    return Assembly.LoadFrom(path);
                }

                // Also returned when the file on disk is older than requested.
                return null;
            }
        }

        private class Disposable : IDisposable
        {
            private Action _Dispose;

            public Disposable(Action dispose)
            {
                this._Dispose = dispose;
            }

            public void Dispose()
            {
                this._Dispose?.Invoke();
            }
        }
    }
}
