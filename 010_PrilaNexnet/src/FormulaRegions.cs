/*
 * Wraps a native object, known only by the pointer Ptr, whose member functions are reached through
 * static delegates that Initialize binds once from CallbackInfo. Every delegate uses the thiscall
 * convention and receives Ptr as its instance. Load walks the native regions: it reads the count
 * and fetches the region pointers, then reads each region's areas and attributes. It sorts the
 * results as CellRegion objects into RootNodes, Formulas, NamedVarSheet and NamedVarWorkbook, and
 * can also build Constants from a native table. Each public wrapper turns an SEHException from
 * native code into a NativeException. Initialize must run before any instance method, because the
 * delegates are null until then.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using PrilaNex.AppModel;

namespace PrilaNex.net
{
	internal class FormulaRegions
	{
		#region Properties

		/// <summary>
		/// These lists are null until Load runs. Each Load replaces them with new lists rather than
		/// adding to the old ones.
		/// </summary>
		public List<CellRegion> Formulas { get; set; }

		public List<CellRegion> NamedVarSheet { get; set; }

		public List<CellRegion> NamedVarWorkbook { get; set; }

		public List<CellRegion> RootNodes { get; private set; }

		/// <summary>
		/// Only assigned when Load is called with getConstants true, so otherwise it keeps its
		/// previous value, which is null before the first such call.
		/// </summary>
		public List<CellRegion> Constants { get; private set; }
		#endregion

		/// <summary>
		/// The pointer is stored without checks and passed as the instance argument to every native
		/// call.
		/// </summary>
		public FormulaRegions(IntPtr ptr)
		{
			Ptr = ptr;
		}


        #region Pointer Handling
        public IntPtr Ptr { get; private set; }
		#endregion

		#region Load Callback
		/// <summary>
		/// getFormula is passed on to each CellRegion so that it reads formulas from Excel.
		/// skipConvFormCheck turns off the routing of "VALUE" and "FORMULA" regions to RootNodes,
		/// and getConstants also builds Constants.
		/// </summary>
		public void Load(bool getFormula, bool skipConvFormCheck, bool getConstants = false)
		{
			int regionCount = _regionCount();
			// The array is sized from the count, so the native fill must write no more than
			// regionCount pointers. With zero regions the fill is skipped and the loop below does
			// not run.
			IntPtr[] regionPtrArray = new IntPtr[regionCount];
		
			if(regionCount > 0)
			{
				_getRegions(regionPtrArray);
			}


            Formulas = new List<CellRegion>();
            NamedVarSheet = new List<CellRegion>();
            NamedVarWorkbook = new List<CellRegion>();
            RootNodes = new List<CellRegion>();

            for (int i = 0; i < regionCount; i++)
			{
				int areaCount = _areaCount(regionPtrArray[i]);
				// The caller allocates the area array and the native side fills it in place
				// through the [Out] marshalling of getAreas.
				Area[] areaArray = new Area[_areaCount(regionPtrArray[i])];
				_getAreas(regionPtrArray[i], areaArray);
                string sheetName = _regionSheetName(regionPtrArray[i]);
                string namedVar = _regionNamedVar(regionPtrArray[i]);
                string convRC = _regionConvFormulaRC(regionPtrArray[i]);
                string remarks = _regionRemarks(regionPtrArray[i]);
                FormulaClassification classification = _regionClassification(regionPtrArray[i]);
                // Any value other than 1 counts as no array formula.
                bool containsArrayFormula = (_regionContainsArrayFormula(regionPtrArray[i]) == 1 ? true : false);

                FormulaConversionType convDebugTrace = _regionfType(regionPtrArray[i]);

				// A region whose conversion string is exactly "VALUE" or "FORMULA" yields one
				// RootNodes entry per area and is kept out of every other list. These entries are
				// built without remarks or classification, so the defaults apply. With
				// skipConvFormCheck true, such regions fall through to the checks below.
				if (!skipConvFormCheck)
                {
                    if(convRC == "VALUE")
                    {
                        for (int j = 0; j < areaCount; j++)
                        {
                            RootNodes.Add(new CellRegion(areaArray[j], sheetName, namedVar, convDebugTrace, convRC, getFormula));
                        }

                        continue;
                    }
                    else if(convRC == "FORMULA")
                    {
                        for (int j = 0; j < areaCount; j++)
                        {
                            RootNodes.Add(new CellRegion(areaArray[j], sheetName, namedVar, convDebugTrace, convRC, getFormula));
                        }

                        continue;
                    }
                }

				// its a formula
				if (string.IsNullOrEmpty(namedVar))
				{
                    for (int j = 0; j < areaCount; j++)
                    {
						// The two calls differ only in the isArrayFormula argument.
						if (containsArrayFormula)
						{
                            Formulas.Add(new CellRegion(areaArray[j], sheetName, namedVar, convDebugTrace, convRC, getFormula, remarks, classification, true));
						}
						else
						{
                            Formulas.Add(new CellRegion(areaArray[j], sheetName, namedVar, convDebugTrace, convRC, getFormula, remarks, classification));
                        }
                    }

                    continue;
                }

                // A named variable gives one entry per region whatever its area count, with a
                // default Area, and CellRegion then reads the name's value instead of a range. An
                // empty sheet name marks a workbook-level name.
                if (string.IsNullOrEmpty(sheetName))
                {
                    NamedVarWorkbook.Add(new CellRegion(new Area(), sheetName, namedVar, convDebugTrace, convRC, getFormula));
                }
                else
                {
                    NamedVarSheet.Add(new CellRegion(new Area(), sheetName, namedVar, convDebugTrace, convRC, getFormula));
                }
            }

            if (getConstants)
            {
				Constants = new List<CellRegion>();
                // The native table is read row by row: column 0 is the sheet, 1 the row, 2 the
                // column, 3 the cell content, and 4 and 5 the row and column extents.
                ExpressionValue exp = new ExpressionValue(_getConstants());

                for (int i = 0; i < exp.Rows; i++)
                {
					string namedVar = CellValueFormatter.CellValueToStr(exp.GetArrayCellValue(i, 3));
                    // The casts unbox, so these cells must hold doubles or an InvalidCastException
                    // is thrown.
                    double row = (double)exp.GetArrayCellValue(i, 1);
                    double col = (double)exp.GetArrayCellValue(i, 2);
                    string sheet = Convert.ToString(exp.GetArrayCellValue(i, 0), System.Globalization.CultureInfo.InvariantCulture);
                    double freq = (double)exp.GetArrayCellValue(i, 4);
                    double freq2 = (double)exp.GetArrayCellValue(i, 5);

                    // Extents become inclusive end coordinates: row 3 with extent 2 and column 5
                    // with extent 1 give rows 3 to 4 and column 5 only. The int casts truncate any
                    // fractional part.
                    Area area = new Area((int)row, (int)(row + freq - 1), (int)col, (int)(col + freq2 - 1));
					// Column 3 is formatted to text by CellValueFormatter and stored as the
					// region's Value.
					Constants.Add(new CellRegion(sheet, area, namedVar.ToString()));
                }
            }

		}
		#endregion

        #region Callbacks

        /// <summary>
        /// Each delegate type mirrors one native member function. ThisCall passes the first
        /// argument as the native this, which is why every signature starts with the instance
        /// pointer. String results are converted by the custom marshaler named in the attribute.
        /// </summary>
        static regionSheetNameDelegate d_regionSheetName;
        [UnmanagedFunctionPointer(CallingConvention.ThisCall)]
        [return: MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "PrilaNex.net.StringMarshaler")]
        delegate string regionSheetNameDelegate(IntPtr instance, IntPtr regionPtr);

        static regionNamedVarDelegate d_regionNamedVar;
        [UnmanagedFunctionPointer(CallingConvention.ThisCall)]
        [return: MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "PrilaNex.net.StringMarshaler")]
        delegate string regionNamedVarDelegate(IntPtr instance, IntPtr regionPtr);

        static regionConvFormulaRCDelegate d_regionConvFormulaRC;
        [UnmanagedFunctionPointer(CallingConvention.ThisCall)]
        [return: MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "PrilaNex.net.StringMarshaler")]
        delegate string regionConvFormulaRCDelegate(IntPtr instance, IntPtr regionPtr);

        static regionRemarksDelegate d_regionRemarks;
        [UnmanagedFunctionPointer(CallingConvention.ThisCall)]
        [return: MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "PrilaNex.net.StringMarshaler")]
        delegate string regionRemarksDelegate(IntPtr instance, IntPtr regionPtr);

        /// <summary>
        /// The enum is taken directly from the native integer, so values the enum does not define
        /// pass through unchecked.
        /// </summary>
        static regionClassificationDelegate d_regionClassification;
        [UnmanagedFunctionPointer(CallingConvention.ThisCall)]
        delegate FormulaClassification regionClassificationDelegate(IntPtr instance, IntPtr regionPtr);

        static regionContainsArrayFormulaDelegate d_regionContainsArrayFormula;
        [return: MarshalAs(UnmanagedType.I4)]
        [UnmanagedFunctionPointer(CallingConvention.ThisCall)]
        delegate int regionContainsArrayFormulaDelegate(IntPtr instance, IntPtr regionPtr);

        static getConstantsDelegate d_getConstants;
        [UnmanagedFunctionPointer(CallingConvention.ThisCall)]
        delegate IntPtr getConstantsDelegate(IntPtr instance);


        static regionfTypeDelegate d_regionfType;
        [UnmanagedFunctionPointer(CallingConvention.ThisCall)]
        delegate FormulaConversionType regionfTypeDelegate(IntPtr instance, IntPtr regionPtr);


        static regionCountDelegate d_regionCount;
        [return: MarshalAs(UnmanagedType.I4)]
        [UnmanagedFunctionPointer(CallingConvention.ThisCall)]
        delegate int regionCountDelegate(IntPtr instance);

        /// <summary>
        /// The caller-allocated pointer array is passed as a C array for the native side to fill.
        /// </summary>
        static getRegionsDelegate d_getRegions;
        [UnmanagedFunctionPointer(CallingConvention.ThisCall)]
        delegate void getRegionsDelegate(IntPtr instance,
                                         [MarshalAs(UnmanagedType.LPArray)]
										 IntPtr[] regionPtrArray);


        static areaCountDelegate d_areaCount;
        [return: MarshalAs(UnmanagedType.I4)]
        [UnmanagedFunctionPointer(CallingConvention.ThisCall)]
        delegate int areaCountDelegate(IntPtr instance, IntPtr regionPtr);

        /// <summary>
        /// [Out] copies the Area structs written natively back into the managed array after the
        /// call.
        /// </summary>
        static getAreasDelegate d_getAreas;
        [UnmanagedFunctionPointer(CallingConvention.ThisCall)]
        delegate void getAreasDelegate(IntPtr instance, IntPtr regionPtr,
                                       [Out]
                                       [MarshalAs(UnmanagedType.LPArray)]
                                       Area[] areaArray);


        /// <summary>
        /// Only _destroy invokes this; Load never does.
        /// </summary>
        static destroyDelegate d_destroy;
        [UnmanagedFunctionPointer(CallingConvention.ThisCall)]
        delegate void destroyDelegate(IntPtr instance);
		#endregion

		#region Vtable Functions

		/// <summary>
		/// Binds every native function pointer in callbackInfo to its static delegate, and these
		/// delegates are shared by all instances. Marshal.GetDelegateForFunctionPointer throws on a
		/// zero pointer, so each entry must be set.
		/// </summary>
		public static void Initialize( ref CallbackInfo callbackInfo)
		{

            d_regionSheetName = (regionSheetNameDelegate)Marshal.GetDelegateForFunctionPointer(callbackInfo.FormulaRegions_regionSheetName,
                                                                                    typeof(regionSheetNameDelegate));

            d_regionNamedVar = (regionNamedVarDelegate)Marshal.GetDelegateForFunctionPointer(callbackInfo.FormulaRegions_regionNamedVar,
                                                                                typeof(regionNamedVarDelegate));

            d_regionConvFormulaRC = (regionConvFormulaRCDelegate)Marshal.GetDelegateForFunctionPointer(callbackInfo.FormulaRegions_regionConvFormulaRC,
                                                                            typeof(regionConvFormulaRCDelegate));

            d_regionRemarks = (regionRemarksDelegate)Marshal.GetDelegateForFunctionPointer(callbackInfo.FormulaRegions_regionRemarks,
                                                                            typeof(regionRemarksDelegate));

            d_regionClassification = (regionClassificationDelegate)Marshal.GetDelegateForFunctionPointer(callbackInfo.FormulaRegions_regionClassification,
                                                                            typeof(regionClassificationDelegate));

            d_regionContainsArrayFormula = (regionContainsArrayFormulaDelegate)Marshal.GetDelegateForFunctionPointer(callbackInfo.FormulaRegions_regionContainsArrayFormula,
                                                                            typeof(regionContainsArrayFormulaDelegate));

            d_getConstants = (getConstantsDelegate)Marshal.GetDelegateForFunctionPointer(callbackInfo.FormulaRegions_getConstants,
                                                                            typeof(getConstantsDelegate));






            d_regionfType = (regionfTypeDelegate)Marshal.GetDelegateForFunctionPointer(callbackInfo.FormulaRegions_regionfType,
																			typeof(regionfTypeDelegate));


			d_regionCount = (regionCountDelegate)Marshal.GetDelegateForFunctionPointer(callbackInfo.FormulaRegions_regionCount,
																			typeof(regionCountDelegate));

			d_getRegions = (getRegionsDelegate)Marshal.GetDelegateForFunctionPointer(callbackInfo.FormulaRegions_getRegions,
																			typeof(getRegionsDelegate));

			d_areaCount = (areaCountDelegate)Marshal.GetDelegateForFunctionPointer(callbackInfo.FormulaRegions_areaCount,
																			typeof(areaCountDelegate));

			d_getAreas = (getAreasDelegate)Marshal.GetDelegateForFunctionPointer(callbackInfo.FormulaRegions_getAreas,
																			typeof(getAreasDelegate));

			d_destroy = (destroyDelegate)Marshal.GetDelegateForFunctionPointer(callbackInfo.FormulaRegions_destroy,
																			typeof(destroyDelegate));
		}
		#endregion

        /// <summary>
        /// Each wrapper below follows this pattern: it calls the delegate with Ptr and replaces an
        /// SEHException with a new NativeException that does not carry the caught exception.
        /// DebuggerNonUserCode makes the debugger step over these wrappers.
        /// </summary>
        [System.Diagnostics.DebuggerNonUserCode()]
        public string _regionSheetName(IntPtr regionPtr)
        {
            try
            { return d_regionSheetName(this.Ptr, regionPtr); }

            catch (System.Runtime.InteropServices.SEHException)
            {
                throw new NativeException();
            }
        }

		[System.Diagnostics.DebuggerNonUserCode()]
        public string _regionNamedVar(IntPtr regionPtr)
        {
            try
            { return d_regionNamedVar(this.Ptr, regionPtr); }

            catch (System.Runtime.InteropServices.SEHException)
            {
                throw new NativeException();
            }
        }

        [System.Diagnostics.DebuggerNonUserCode()]
        public string _regionConvFormulaRC(IntPtr regionPtr)
        {
            try
            { return d_regionConvFormulaRC(this.Ptr, regionPtr); }

            catch (System.Runtime.InteropServices.SEHException)
            {
                throw new NativeException();
            }
        }

        [System.Diagnostics.DebuggerNonUserCode()]
        public string _regionRemarks(IntPtr regionPtr)
        {
            try
            { return d_regionRemarks(this.Ptr, regionPtr); }

            catch (System.Runtime.InteropServices.SEHException)
            {
                throw new NativeException();
            }
        }


        [System.Diagnostics.DebuggerNonUserCode()]
        public FormulaClassification _regionClassification(IntPtr regionPtr)
        {
            try
            { return d_regionClassification(this.Ptr, regionPtr); }

            catch (System.Runtime.InteropServices.SEHException)
            {
                throw new NativeException();
            }
        }

		
        /// <summary>
        /// Returns the raw integer; Load treats only 1 as true.
        /// </summary>
        [System.Diagnostics.DebuggerNonUserCode()]
        public int _regionContainsArrayFormula(IntPtr regionPtr)
        {
            try
            { return d_regionContainsArrayFormula(this.Ptr, regionPtr); }

            catch (System.Runtime.InteropServices.SEHException)
            {
                throw new NativeException();
            }
        }

        /// <summary>
        /// The returned pointer is handed straight to ExpressionValue in Load.
        /// </summary>
        [System.Diagnostics.DebuggerNonUserCode()]
        public IntPtr _getConstants()
        {
            try
            { return d_getConstants(this.Ptr); }

            catch (System.Runtime.InteropServices.SEHException)
            {
                throw new NativeException();
            }
        }


        [System.Diagnostics.DebuggerNonUserCode()]
        public FormulaConversionType _regionfType(IntPtr regionPtr)
        {
            try
            { return d_regionfType(this.Ptr, regionPtr); }

            catch (System.Runtime.InteropServices.SEHException)
            {
                throw new NativeException();
            }
        }


        /// <summary>
        /// Load sizes its region array from this result.
        /// </summary>
        [System.Diagnostics.DebuggerNonUserCode()]
        public int _regionCount()
        {
            try
            { return d_regionCount(this.Ptr); }

            catch (System.Runtime.InteropServices.SEHException)
            {
                throw new NativeException();
            }
        }
        [System.Diagnostics.DebuggerNonUserCode()]
        public void _getRegions(IntPtr[] regionPtrArray)
        {
            try
            { d_getRegions(this.Ptr, regionPtrArray); }

            catch (System.Runtime.InteropServices.SEHException)
            {
                throw new NativeException();
            }
        }
        [System.Diagnostics.DebuggerNonUserCode()]
        public int _areaCount(IntPtr regionPtr)
        {
            try
            { return d_areaCount(this.Ptr, regionPtr); }

            catch (System.Runtime.InteropServices.SEHException)
            {
                throw new NativeException();
            }
        }
        [System.Diagnostics.DebuggerNonUserCode()]
        public void _getAreas(IntPtr regionPtr, Area[] areaArray)
        {
            try
            { d_getAreas(this.Ptr, regionPtr, areaArray); }

            catch (System.Runtime.InteropServices.SEHException)
            {
                throw new NativeException();
            }
        }
        [System.Diagnostics.DebuggerNonUserCode()]
        public void _destroy()
        {
            try
            { d_destroy(this.Ptr); }

            catch (System.Runtime.InteropServices.SEHException)
            {
                throw new NativeException();
            }
        }
    }
}
