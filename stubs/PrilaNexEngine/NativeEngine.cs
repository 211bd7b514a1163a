// Stand-in for the native engine (the .xll that Excel loads, and CalmeTor64.dll on servers). It is
// no worksheet engine: it fills the engine's half of the CallbackInfo table with the functions of
// NativeFunctions below (values, strings, file paths, status reports, Excel C API registration,
// and the licence calls, which answer that no licence is held), every other engine function with
// one that throws NotSupportedException, and calls InteropHelper.Initialize, which adds the
// managed exports. The managed exports are then called through the table as the engine calls them.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using PrilaNex.net;

namespace PrilaNex.Engine
{
    public static class NativeEngine
    {
        static readonly Assembly managed = typeof(CallbackInfo).Assembly;
        static readonly List<Delegate> roots = new List<Delegate>();
        static CallbackInfo table;
        static bool loaded;

        /// <summary>The table after Load: engine functions and managed exports.</summary>
        public static CallbackInfo Table => table;

        /// <summary>Engine functions that are no part of this stand-in (they throw when called).</summary>
        public static List<string> Missing { get; } = new List<string>();

        /// <summary>The engine's half of the table: the functions of NativeFunctions, the rest throwing.</summary>
        static void FillTable()
        {
            object boxed = table;
            foreach (FieldInfo field in typeof(CallbackInfo).GetFields())
            {
                int split = field.Name.IndexOf('_');
                Type owner = managed.GetType("PrilaNex.net." + field.Name.Substring(0, split));
                Type delegateType = owner?.GetNestedType(field.Name.Substring(split + 1) + "Delegate", BindingFlags.Public | BindingFlags.NonPublic);
                if (delegateType == null)
                    continue; // a managed export, or a class not built
                bool passesBuffer = IsMono && delegateType.GetMethod("Invoke").GetParameters().Any(IsBuffer);
                if (passesBuffer)
                {
                    // Mono makes no native entry for a delegate with a buffer parameter (a
                    // StringBuilder, an [Out] array of structs): the function takes the buffer as
                    // a pointer, behind the forwarder CalmeTor64.dll exports for it.
                    delegateType = BufferAsPointer(delegateType);
                }
                MethodInfo impl = typeof(NativeFunctions).GetMethod(field.Name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
                Delegate d = impl != null ? Delegate.CreateDelegate(delegateType, impl) : NotInStandIn(delegateType, field.Name);
                if (impl == null)
                    Missing.Add(field.Name);
                roots.Add(d);
                IntPtr entry = Marshal.GetFunctionPointerForDelegate(d);
                field.SetValue(boxed, passesBuffer ? Forwarder(field.Name, entry) : entry);
            }
            table = (CallbackInfo)boxed;
            loaded = true;
        }

        /// <summary>
        /// Fills the table and initializes the managed side (InteropHelper.Initialize; while that
        /// class is not built, the Initialize of each wrapper class that is). Loads once.
        /// </summary>
        public static void Load()
        {
            if (loaded)
                return;
            FillTable();
            Type interop = managed.GetType("PrilaNex.net.InteropHelper");
            if (interop == null)
            {
                InitializeWrappers();
                return;
            }
            try
            {
                var args = new object[] { table };
                interop.GetMethod("Initialize", BindingFlags.Public | BindingFlags.Static).Invoke(null, args);
                table = (CallbackInfo)args[0];
            }
            catch (TargetInvocationException e) when (CannotLoad(e.InnerException))
            {
                // A runtime without WPF (Mono) cannot load the window types InteropHelper
                // names: the wrappers are initialized one by one and exports are called by name.
                InitializeWrappers();
            }
        }

        delegate void InitializeInteropCallback(ref CallbackInfo callbackInfo);

        /// <summary>
        /// The export of CalmeTor64.dll (CalmeTor64.c hands it on here): fills the table and calls
        /// the managed callback Workbook.Initialize gives (InteropHelper.Initialize) with it.
        /// </summary>
        public static void InitializeInterop(IntPtr callback)
        {
            if (!loaded)
                FillTable();
            // Mono hands back the add-in's own delegate for its pointer, whatever type is asked for.
            var args = new object[] { table };
            try
            {
                Marshal.GetDelegateForFunctionPointer(callback, typeof(InitializeInteropCallback)).DynamicInvoke(args);
                table = (CallbackInfo)args[0];
            }
            catch (TargetInvocationException e) when (CannotLoad(e.InnerException))
            {
                InitializeWrappers();
            }
        }

        /// <summary>Each wrapper class's Initialize (the classes this runtime can load).</summary>
        static void InitializeWrappers()
        {
            foreach (string name in typeof(CallbackInfo).GetFields().Select(f => f.Name.Substring(0, f.Name.IndexOf('_'))).Distinct())
            {
                try
                {
                    MethodInfo init = managed.GetType("PrilaNex.net." + name)?.GetMethod("Initialize", BindingFlags.Public | BindingFlags.Static, null, new[] { typeof(CallbackInfo).MakeByRefType() }, null);
                    if (init == null)
                        continue;
                    var args = new object[] { table };
                    init.Invoke(null, args);
                    table = (CallbackInfo)args[0];
                }
                catch (Exception e) when (CannotLoad(e))
                {
                }
                catch (TargetInvocationException e) when (CannotLoad(e.InnerException))
                {
                }
            }
        }

        /// <summary>
        /// Calls a managed export of the table (for example "DataFunctions_QueryJsonFile") with
        /// the arguments the engine passes; out and ref arguments come back in args.
        /// </summary>
        public static object Call(string export, params object[] args)
        {
            Load();
            IntPtr ptr = (IntPtr)typeof(CallbackInfo).GetField(export).GetValue(table);
            if (ptr == IntPtr.Zero)
                return CallByName(export, args);
            string name = export.Substring(export.IndexOf('_') + 1) + "Delegate";
            Type delegateType = managed.GetType("PrilaNex.net.InteropHelper")?.GetNestedType(name, BindingFlags.Public | BindingFlags.NonPublic)
                ?? LoadableTypes().Select(t => t.GetNestedType(name, BindingFlags.Public | BindingFlags.NonPublic)).First(t => t != null);
            Delegate d = Marshal.GetDelegateForFunctionPointer(ptr, delegateType);
            try
            {
                return d.DynamicInvoke(args);
            }
            catch (TargetInvocationException e)
            {
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                throw;
            }
        }

        /// <summary>The add-in's types this runtime can load (under Mono, none that need WPF).</summary>
        static IEnumerable<Type> LoadableTypes()
        {
            try
            {
                return managed.GetTypes();
            }
            catch (ReflectionTypeLoadException e)
            {
                return e.Types.Where(t => t != null);
            }
        }

        /// <summary>A type this runtime cannot load (Mono: TypeLoadException, and for a type that failed before, BadImageFormatException).</summary>
        static bool CannotLoad(Exception e) => e is TypeLoadException || e is BadImageFormatException;

        static bool IsMono => Type.GetType("Mono.Runtime") != null;

        /// <summary>The forwarder of the engine function that CalmeTor64.dll (beside this assembly) exports, set to call target.</summary>
        static IntPtr Forwarder(string name, IntPtr target)
        {
            IntPtr library = NativeMethods.LoadLibrary(System.IO.Path.Combine(System.IO.Path.GetDirectoryName(typeof(NativeEngine).Assembly.Location), "CalmeTor64.dll"));
            IntPtr forwarder = NativeMethods.GetProcAddress(library, name);
            if (forwarder == IntPtr.Zero)
                throw new InvalidOperationException("CalmeTor64.dll exports no forwarder " + name);
            Marshal.WriteIntPtr(NativeMethods.GetProcAddress(library, name + "_target"), target);
            return forwarder;
        }

        static bool IsBuffer(ParameterInfo p) => p.ParameterType == typeof(StringBuilder) || (p.ParameterType.IsArray && p.IsOut && !p.ParameterType.IsByRef);

        /// <summary>The delegate type with each buffer parameter taken as a pointer.</summary>
        static Type BufferAsPointer(Type delegateType)
        {
            MethodInfo invoke = delegateType.GetMethod("Invoke");
            var types = invoke.GetParameters().Select(p => IsBuffer(p) ? typeof(IntPtr) : p.ParameterType).ToList();
            types.Add(invoke.ReturnType);
            return Expression.GetDelegateType(types.ToArray());
        }

        /// <summary>
        /// An export InteropHelper did not publish (it could not run here) is the static method of
        /// the same name of its class, called with the same arguments.
        /// </summary>
        static object CallByName(string export, object[] args)
        {
            int split = export.IndexOf('_');
            Type owner = managed.GetType("PrilaNex.net." + export.Substring(0, split));
            MethodInfo method = owner?.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static)
                .FirstOrDefault(m => m.Name == export.Substring(split + 1) && m.GetParameters().Length == args.Length);
            if (method == null)
                throw new InvalidOperationException("The add-in exports no " + export);
            try
            {
                return method.Invoke(null, args);
            }
            catch (TargetInvocationException e)
            {
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                throw;
            }
        }

        static Delegate NotInStandIn(Type delegateType, string name)
        {
            MethodInfo invoke = delegateType.GetMethod("Invoke");
            var parameters = invoke.GetParameters().Select(p => Expression.Parameter(p.ParameterType, p.Name)).ToArray();
            var body = Expression.Throw(Expression.New(typeof(NotSupportedException).GetConstructor(new[] { typeof(string) }),
                Expression.Constant("The engine stand-in has no " + name)), invoke.ReturnType);
            return Expression.Lambda(delegateType, body, parameters).Compile();
        }
    }
}
