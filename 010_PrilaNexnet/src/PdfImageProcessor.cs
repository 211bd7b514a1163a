/*
 * Finds where a template image occurs in another image by calling a native library, choosing its
 * 32- or 64-bit build from the process bitness. PdfImageAnalyzer.MatchTemplate drives the whole
 * exchange: the native MatchTemplate returns an opaque result handle, the point count is read from
 * that handle, a managed array of that size is filled, and then the handle is freed. The handle
 * must not be used after FreeMatchResult. Before any of these calls, the static constructor of
 * PdfImageAnalyzerMethods looks for the library beside the assembly or under a tools folder and
 * records its version.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;

namespace PrilaNex.net
{
    /// <summary>
    /// Sequential layout keeps the four ints in their declared order, so an array of these
    /// rectangles reaches the native MatchTemplate as one contiguous block.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct PdfImageRect
    {
        public PdfImageRect(int x, int y, int width, int height)
        {
            X = x;
            Y = y;
            Width = width;
            Height = height;
        }
        public int X;
        public int Y;
        public int Width;
        public int Height;
        /// <summary>
        /// The room a match of this area's image needs to the right of (below) its top-left
        /// point: a match at X fits the page when X is at most the page width less this.
        /// </summary>
        public int RightMargin => Width;
        /// <summary>
        /// Vertical counterpart of RightMargin, equal to Height.
        /// </summary>
        public int BottomMargin => Height;
    }

    internal class PdfImageAnalyzer
    {
        /// <summary>
        /// Returns the points the native matcher reports for the template within the image, leaving
        /// out the mask areas. maskAreas must not be null, because its Length is read. An empty
        /// array sends a count of zero. The result is a plain managed array, so the native result
        /// can be freed before returning.
        /// </summary>
        public static PdfImagePoint[] MatchTemplate(string imagePath, string templatePath, PdfImageRect[] maskAreas)
        {
            IntPtr ptr = PdfImageAnalyzerMethods.MatchTemplate(imagePath, templatePath, maskAreas, maskAreas.Length);
            int pointCount = PdfImageAnalyzerMethods.GetMatchResultPointsCount(ptr);
            // Sized from the native count: for example, 3 reported points give a 3-element array
            // for FillMatchResultPoints to write into.
            PdfImagePoint[] points = new PdfImagePoint[pointCount];
            PdfImageAnalyzerMethods.FillMatchResultPoints(ptr, points);
            // Freed only after the points are copied out, because freeing earlier would leave
            // FillMatchResultPoints reading released memory.
            PdfImageAnalyzerMethods.FreeMatchResult(ptr);
            return points;
        }

    }

    internal class PdfImageAnalyzerMethods
    {
        /// <summary>
        /// Set only when the library is loaded from the tools folder.
        /// </summary>
        static IntPtr dllPtr;
        public static readonly Version DllVersion;
        static PdfImageAnalyzerMethods()
        {
            // The process bitness decides both which file is searched for here and which DllImport
            // set every wrapper below calls.
            var dllName = Environment.Is64BitProcess ? "PdfImageAnalyzer64.dll" : "PdfImageAnalyzer32.dll";

            var execPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            var dllFilePath = Path.Combine(execPath, dllName);
            if (!File.Exists(dllFilePath))
            {
                // This is the fallback location under the tools parent path. Loading it explicitly
                // puts the module in the process before the DllImport calls, which name the
                // library without a directory.
                dllFilePath = Path.Combine(PrilaNexNative._getToolsParentPath(), "Tools", "PrilaNexPdf", dllName);
                if (!File.Exists(dllFilePath))
                    return;

                dllPtr = NativeMethods.LoadLibrary(dllFilePath);
            }

            // Reached only when a library file was found; when neither location has it, DllVersion
            // stays null and the later native calls fail at first use.
            // A library without a version resource (a shared library on Linux) gives its version
            // through its DllVersion export.
            DllVersion = new Version(FileVersionInfo.GetVersionInfo(dllFilePath).FileVersion
                ?? Marshal.PtrToStringAnsi(Environment.Is64BitProcess ? DllVersion64() : DllVersion32()));
        }

        [DllImport("PdfImageAnalyzer32.dll", EntryPoint = "DllVersion")]
        private static extern IntPtr DllVersion32();

        [DllImport("PdfImageAnalyzer64.dll", EntryPoint = "DllVersion")]
        private static extern IntPtr DllVersion64();

        [DllImport("PdfImageAnalyzer32.dll", EntryPoint = "MatchTemplate")]
        private static extern IntPtr MatchTemplate32(
            [MarshalAs(UnmanagedType.LPWStr)] string imagePath,
            [MarshalAs(UnmanagedType.LPWStr)] string templatePath,
            [MarshalAs(UnmanagedType.LPArray)] PdfImageRect[] maskAreas,
            int maskAreaCount);


        [DllImport("PdfImageAnalyzer64.dll", EntryPoint = "MatchTemplate")]
        private static extern IntPtr MatchTemplate64(
            [MarshalAs(UnmanagedType.LPWStr)] string imagePath,
            [MarshalAs(UnmanagedType.LPWStr)] string templatePath,
            [MarshalAs(UnmanagedType.LPArray)] PdfImageRect[] maskAreas,
            int maskAreaCount);

        [DllImport("PdfImageAnalyzer32.dll", EntryPoint = "FreeMatchResult")]
        private static extern void FreeMatchResult32(IntPtr resultPtr);

        [DllImport("PdfImageAnalyzer64.dll", EntryPoint = "FreeMatchResult")]
        private static extern void FreeMatchResult64(IntPtr resultPtr);

        [DllImport("PdfImageAnalyzer32.dll", EntryPoint = "GetMatchResultPointsCount")]
        private static extern int GetMatchResultPointsCount32(IntPtr resultPtr);

        [DllImport("PdfImageAnalyzer64.dll", EntryPoint = "GetMatchResultPointsCount")]
        private static extern int GetMatchResultPointsCount64(IntPtr resultPtr);

        [DllImport("PdfImageAnalyzer32.dll", EntryPoint = "FillMatchResultPoints")]
        private static extern void FillMatchResultPoints32(IntPtr resultPtr, [Out] PdfImagePoint[] points);

        [DllImport("PdfImageAnalyzer64.dll", EntryPoint = "FillMatchResultPoints")]
        private static extern void FillMatchResultPoints64(IntPtr resultPtr, [Out] PdfImagePoint[] points);

        /// <summary>
        /// Each wrapper repeats the same bitness test, so callers never choose between the 32- and
        /// 64-bit entry points themselves.
        /// </summary>
        public static IntPtr MatchTemplate(string imagePath, string templatePath,
            PdfImageRect[] maskAreas, int maskAreaCount)
        {
            if (Environment.Is64BitProcess)
            {
                return MatchTemplate64(imagePath, templatePath, maskAreas, maskAreaCount);
            }
            else
            {
                return MatchTemplate32(imagePath, templatePath, maskAreas, maskAreaCount);
            }
        }

        /// <summary>
        /// Releases the native result behind the handle, so it must be called exactly once per
        /// MatchTemplate result and only after its points are read.
        /// </summary>
        public static void FreeMatchResult(IntPtr resultPtr)
        {
            if (Environment.Is64BitProcess)
            {
                FreeMatchResult64(resultPtr);
            }
            else
            {
                FreeMatchResult32(resultPtr);
            }
        }

        /// <summary>
        /// Reports how many points the result holds, which sets the array size that
        /// FillMatchResultPoints expects.
        /// </summary>
        public static int GetMatchResultPointsCount(IntPtr resultPtr)
        {
            if (Environment.Is64BitProcess)
            {
                return GetMatchResultPointsCount64(resultPtr);
            }
            else
            {
                return GetMatchResultPointsCount32(resultPtr);
            }
        }

        /// <summary>
        /// points must already hold as many elements as GetMatchResultPointsCount reported. [Out]
        /// marshals the native writes back into the managed array.
        /// </summary>
        public static void FillMatchResultPoints(IntPtr resultPtr, [Out] PdfImagePoint[] points)
        {
            if (Environment.Is64BitProcess)
            {
                FillMatchResultPoints64(resultPtr, points);
            }
            else
            {
                FillMatchResultPoints32(resultPtr, points);
            }
        }
    }
}
