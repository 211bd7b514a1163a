using System.Runtime.InteropServices;

namespace PrilaNex.net
{
    /// <summary>What a row visitor tells the reader to do next.</summary>
    public enum VisitCommand
    {
        NEXT_CELL,
        NEXT_ROW,
        ABORT,
    }

    /// <summary>How a formula region's reference is taken: as written, or grown down, right or across.</summary>
    public enum RegionFuncType
    {
        RawRef,
        RawRange,
        RegionDown,
        RegionRight,
        RegionAcross,
    }

    /// <summary>The six border lines of a cell block, as indices into per-border lists.</summary>
    public enum _CellBorders
    {
        LEFT,
        TOP,
        RIGHT,
        BOTTOM,
        INNER_V,
        INNER_H,
    }

    /// <summary>Kinds of character runs a text pattern is made of.</summary>
    public enum PatternBlockType
    {
        Number,
        Alphabet,
    }

    /// <summary>Kinds of Word content controls a custom-XML binding walks through.</summary>
    public enum SDTType
    {
        None,
        Normal,
        RepeatingSection,
        RepeatingSectionItem,
    }

    /// <summary>How a formula node's result is used, as the engine's code for it (formulaNodeUsage).</summary>
    public enum ResultUsage
    {
    }

    /// <summary>Licence kinds (LicenseContext).</summary>
    public enum SKU
    {
        Trial,
        Perpetual,
    }

    /// <summary>Results of loading a defined function into a library.</summary>
    public enum PrilaNexErrorCode
    {
        NoError = 0,
        FunctionExistsInAnotherLibrary = 1,
        FunctionExistsInSameLibrary = 2,
        UnsupportedVersion = 3,
    }

    /// <summary>
    /// One match of the PDF image analyzer: the top-left point, the match score and the number
    /// of matching points. Sequential, as the native analyzer fills arrays of it.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct PdfImagePoint
    {
        public int X;
        public int Y;
        public double Max;
        public int Points;
    }
}
