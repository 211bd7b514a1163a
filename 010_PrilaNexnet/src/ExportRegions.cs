/*
 * Wraps a native collection of export regions behind a handle and copies it into managed
 * ExportRegion objects. Initialize must run first: it turns the function pointers in CallbackInfo
 * into thiscall delegates stored in static fields shared by every instance. Load then asks for the
 * count, fills an array of item pointers, reads each item's fields through the underscore
 * accessors, and finally destroys the native collection. Every accessor passes the stored handle
 * as the native instance and turns an SEHException from the call into a NativeException.
 */
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System.Diagnostics;
using System;

namespace PrilaNex.net
{
  using fmt = System.String;

  internal class ExportRegions
  {
    /// <summary>
    /// Set only after a Load that reached the end. From then on Load returns the cached list and
    /// makes no native calls, which matters because the handle has already been destroyed.
    /// </summary>
    private bool loaded;

    //delegate declarations

    [UnmanagedFunctionPointer(CallingConvention.ThisCall)]
    [return: MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(StringMarshaler))]
    private delegate fmt sheetNameDelegate(System.IntPtr instance, System.IntPtr ptr);
    /// <summary>
    /// Each delegate uses ThisCall, so its first argument is the native collection behind the
    /// handle; where a second pointer appears, it selects one item that Load took from the get
    /// call.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.ThisCall)]
    [return: MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(StringMarshaler))]
    private delegate fmt namedVarDelegate(System.IntPtr instance, System.IntPtr ptr);
    [UnmanagedFunctionPointer(CallingConvention.ThisCall)]
    [return: MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(StringMarshaler))]
    private delegate fmt convertedFormulaDelegate(System.IntPtr instance, System.IntPtr ptr);
    [UnmanagedFunctionPointer(CallingConvention.ThisCall)]
    private delegate FormulaConversionType conversionTypeDelegate(System.IntPtr instance, System.IntPtr ptr);
    /// <summary>
    /// Returns the area and the row and column where values start through out parameters instead of
    /// a return value.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.ThisCall)]
    private delegate void areaDelegate(System.IntPtr instance, System.IntPtr ptr, out Area area, out int valueStartRow,
                                       out int valueStartCol);
    [UnmanagedFunctionPointer(CallingConvention.ThisCall)]
    private delegate int isArrayFormulaDelegate(System.IntPtr instance, System.IntPtr ptr);
    [UnmanagedFunctionPointer(CallingConvention.ThisCall)]
    private delegate System.IntPtr valuePtrDelegate(System.IntPtr instance, System.IntPtr ptr);
    [UnmanagedFunctionPointer(CallingConvention.ThisCall)]
    private delegate int formatTypeDelegate(System.IntPtr instance, System.IntPtr ptr);
    [UnmanagedFunctionPointer(CallingConvention.ThisCall)]
    private delegate int countDelegate(System.IntPtr instance);
    /// <summary>
    /// The caller allocates the array and it is passed as a plain pointer, so its length must come
    /// from count.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.ThisCall)]
    private delegate void getDelegate(System.IntPtr instance, [MarshalAs(UnmanagedType.LPArray)] System.IntPtr[] ptrArray);
    [UnmanagedFunctionPointer(CallingConvention.ThisCall)]
    private delegate void destroyDelegate(System.IntPtr instance);

    //delegate static fields

    static sheetNameDelegate d_sheetName;
    
    /// <summary>
    /// These static delegates stay null until Initialize runs; calling an accessor before then
    /// throws NullReferenceException, which the SEHException handlers do not catch.
    /// </summary>
    static namedVarDelegate d_namedVar;
    
    static convertedFormulaDelegate d_convertedFormula;
    
    static conversionTypeDelegate d_conversionType;
    
    static areaDelegate d_area;
    
    static isArrayFormulaDelegate d_isArrayFormula;
    
    static valuePtrDelegate d_valuePtr;
    
    static formatTypeDelegate d_formatType;
    
    static countDelegate d_count;
    
    static getDelegate d_get;
    
    static destroyDelegate d_destroy;

    //loader

    public ExportRegions Load()
    {
      if (loaded)
        return this;

      var count = _count();

      var ptrArray = new System.IntPtr[count];

      // With a count of zero the native get is skipped and Value ends up an empty list.
      if (count > 0)
      {
        _get(ptrArray);
      }

      Value = new List<ExportRegion>();

      foreach (var ptr in ptrArray)
      {
        Area area = new Area();

        int r, c;

        _area(ptr, out area, out r, out c);

        // Arguments run left to right, so each item is queried in the order sheet name, named
        // variable, converted formula, conversion type, value pointer, array flag, format type;
        // the raw format int is cast to CopyFormatType without a range check.
        var region = new ExportRegion(_sheetName(ptr), _namedVar(ptr), _convertedFormula(ptr), area, r, c, 
                                      _conversionType(ptr), _valuePtr(ptr), _isArrayFormula(ptr), (CopyFormatType)_formatType(ptr));

        Value.Add(region);
      }

      // Reached only when every item was read; if an accessor throws, destroy and the loaded flag
      // are skipped, so a later Load reads the collection again from the start.
      _destroy();

      loaded = true;

      return this;
    }
    
    /// <summary>
    /// Null until the first Load that completes.
    /// </summary>
    public List<ExportRegion> Value { get; private set; }

    /// <summary>
    /// Only stores the handle; no native call happens until Load.
    /// </summary>
    public ExportRegions(System.IntPtr ptr)
    {
      Ptr = ptr;
    }
    
    public System.IntPtr Ptr { get; private set; }

    /// <summary>
    /// Replaces the delegates for all instances at once, so it must run before any instance is
    /// loaded.
    /// </summary>
    public static void Initialize(ref CallbackInfo callbackInfo)
    {
      d_sheetName = (sheetNameDelegate)Marshal.GetDelegateForFunctionPointer(callbackInfo.ExportRegions_sheetName, 
                                                                             typeof(sheetNameDelegate));
      d_namedVar = (namedVarDelegate)Marshal.GetDelegateForFunctionPointer(callbackInfo.ExportRegions_namedVar, 
                                                                           typeof(namedVarDelegate));
      d_convertedFormula = (convertedFormulaDelegate)Marshal.GetDelegateForFunctionPointer(callbackInfo.ExportRegions_convertedFormula, 
                                                                                           typeof(convertedFormulaDelegate));
      d_conversionType = (conversionTypeDelegate)Marshal.GetDelegateForFunctionPointer(callbackInfo.ExportRegions_conversionType, 
                                                                                       typeof(conversionTypeDelegate));
      d_area = (areaDelegate)Marshal.GetDelegateForFunctionPointer(callbackInfo.ExportRegions_area, typeof(areaDelegate));
      d_isArrayFormula = (isArrayFormulaDelegate)Marshal.GetDelegateForFunctionPointer(callbackInfo.ExportRegions_isArrayFormula, 
                                                                                       typeof(isArrayFormulaDelegate));
      d_valuePtr = (valuePtrDelegate)Marshal.GetDelegateForFunctionPointer(callbackInfo.ExportRegions_valuePtr, 
                                                                           typeof(valuePtrDelegate));
      d_formatType = (formatTypeDelegate)Marshal.GetDelegateForFunctionPointer(callbackInfo.ExportRegions_formatType, 
                                                                               typeof(formatTypeDelegate));
      d_count = (countDelegate)Marshal.GetDelegateForFunctionPointer(callbackInfo.ExportRegions_count, typeof(countDelegate));
      d_get = (getDelegate)Marshal.GetDelegateForFunctionPointer(callbackInfo.ExportRegions_get, typeof(getDelegate));
      d_destroy = (destroyDelegate)Marshal.GetDelegateForFunctionPointer(callbackInfo.ExportRegions_destroy, typeof(destroyDelegate));
    }

    //delegate callable functions

    [DebuggerNonUserCode]
    public fmt _sheetName(System.IntPtr ptr)
    {
      // DebuggerNonUserCode makes the debugger step over these wrappers; the NativeException is
      // thrown without the SEHException as its inner exception, so the native error details are
      // dropped.
      try
      {
        return d_sheetName(Ptr, ptr);
      }
      catch (SEHException)
      {
        throw new NativeException();
      }
    }

    [DebuggerNonUserCode]
    public fmt _namedVar(System.IntPtr ptr)
    {
      try
      {
        return d_namedVar(Ptr, ptr);
      }
      catch (SEHException)
      {
        throw new NativeException();
      }
    }

    [DebuggerNonUserCode]
    public fmt _convertedFormula(System.IntPtr ptr)
    {
      try
      {
        return d_convertedFormula(Ptr, ptr);
      }
      catch (SEHException)
      {
        throw new NativeException();
      }
    }

    [DebuggerNonUserCode]
    public FormulaConversionType _conversionType(System.IntPtr ptr)
    {
      try
      {
        return d_conversionType(Ptr, ptr);
      }
      catch (SEHException)
      {
        throw new NativeException();
      }
    }

    [DebuggerNonUserCode]
    public void _area(System.IntPtr ptr, out Area area, out int valueStartRow, out int valueStartCol)
    {
      try
      {
        d_area(Ptr, ptr, out area, out valueStartRow, out valueStartCol);
      }
      catch (SEHException)
      {
        throw new NativeException();
      }
    }

    [DebuggerNonUserCode]
    public int _isArrayFormula(System.IntPtr ptr)
    {
      try
      {
        // Returns the raw native int; ExportRegion counts only 1 as an array formula.
        return d_isArrayFormula(Ptr, ptr);
      }
      catch (SEHException)
      {
        throw new NativeException();
      }
    }

    [DebuggerNonUserCode]
    public System.IntPtr _valuePtr(System.IntPtr ptr)
    {
      try
      {
        return d_valuePtr(Ptr, ptr);
      }
      catch (SEHException)
      {
        throw new NativeException();
      }
    }

    [DebuggerNonUserCode]
    public int _formatType(System.IntPtr ptr)
    {
      try
      {
        return d_formatType(Ptr, ptr);
      }
      catch (SEHException)
      {
        throw new NativeException();
      }
    }

    [DebuggerNonUserCode]
    public int _count()
    {
      try
      {
        // Load uses this to size the item array; a negative result would make that allocation
        // throw OverflowException.
        return d_count(Ptr);
      }
      catch (SEHException)
      {
        throw new NativeException();
      }
    }

    [DebuggerNonUserCode]
    public void _get(IntPtr[] ptrArray)
    {
      try
      {
        // Native code fills the array that Load sized from _count.
        d_get(Ptr, ptrArray);
      }
      catch (SEHException)
      {
        throw new NativeException();
      }
    }

    [DebuggerNonUserCode]
    public void _destroy()
    {
      try
      {
        // Load calls this once after copying every item, and the handle is not reset afterwards.
        d_destroy(Ptr);
      }
      catch (SEHException)
      {
        throw new NativeException();
      }
    }
  }
}
