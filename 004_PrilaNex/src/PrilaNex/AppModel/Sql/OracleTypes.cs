/*
 * Maps Oracle's SYS.ODCIVARCHAR2LIST and SYS.ODCINUMBERLIST collection types to .NET string and
 * double arrays for ODP.NET, so lists can be passed as collection-typed parameters or read back
 * from them. The attributed factories let the provider create list instances and element and
 * status arrays of a requested size. Each list class copies its Array to or from the native
 * collection at attribute index 0.
 */
using System;
using Oracle.DataAccess.Client;
using Oracle.DataAccess.Types;

namespace PrilaNex.AppModel.Sql {
    public class OdciVarchar2List : IOracleCustomType, INullable {
        [OracleArrayMapping]
        public string[] Array;
        public OracleUdtStatus[] StatusArray { get; set; }

        /// <summary>
        /// Writes Array and its per-element StatusArray into the native collection; ToCustomObject
        /// does the reverse and replaces both from the database value.
        /// </summary>
        public void FromCustomObject(OracleConnection con, IntPtr pUdt) {
            OracleUdt.SetValue(con, pUdt, 0, Array, StatusArray);
        }

        public void ToCustomObject(OracleConnection con, IntPtr pUdt) {
            object stat;
            Array = (string[])OracleUdt.GetValue(con, pUdt, 0, out stat);
            StatusArray = (OracleUdtStatus[])stat;
        }

        /// <summary>
        /// Each access builds a new instance flagged IsNull, for binding a database NULL instead of
        /// a list.
        /// </summary>
        public static OdciVarchar2List Null { get { return new OdciVarchar2List { IsNull = true }; } }
        public bool IsNull { get; private set; }
    }

    [OracleCustomTypeMapping("SYS.ODCIVARCHAR2LIST")]
    public class OdciVarchar2ListFactory : IOracleCustomTypeFactory, IOracleArrayTypeFactory {
        public IOracleCustomType CreateObject() {
            return new OdciVarchar2List();
        }

        public Array CreateArray(int numElems) {
            return new string[numElems];
        }

        public Array CreateStatusArray(int numElems) {
            return new OracleUdtStatus[numElems];
        }
    }

    /// <summary>
    /// Same mapping as OdciVarchar2List, with elements carried as double.
    /// </summary>
    public class OdciNumberList : IOracleCustomType, INullable {
        [OracleArrayMapping]
        public double[] Array;
        public OracleUdtStatus[] StatusArray { get; set; }

        public void FromCustomObject(OracleConnection con, IntPtr pUdt) {
            OracleUdt.SetValue(con, pUdt, 0, Array, StatusArray);
        }

        public void ToCustomObject(OracleConnection con, IntPtr pUdt) {
            object stat;
            Array = (double[])OracleUdt.GetValue(con, pUdt, 0, out stat);
            StatusArray = (OracleUdtStatus[])stat;
        }

        public static OdciNumberList Null { get { return new OdciNumberList { IsNull = true }; } }
        public bool IsNull { get; private set; }
    }

    [OracleCustomTypeMapping("SYS.ODCINUMBERLIST")]
    public class OdciNumberListFactory : IOracleCustomTypeFactory, IOracleArrayTypeFactory {
        public IOracleCustomType CreateObject() {
            return new OdciNumberList();
        }

        public Array CreateArray(int numElems) {
            return new double[numElems];
        }

        public Array CreateStatusArray(int numElems) {
            return new OracleUdtStatus[numElems];
        }
    }
}
