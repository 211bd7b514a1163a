/*
 * Binds the Oracle collection SYS.ODCIVARCHAR2LIST to a .NET string array through
 * Oracle.DataAccess custom-type mapping. The attributed factory gives the provider new instances
 * and correctly sized value and status arrays. ToCustomObject reads the collection's attribute 0
 * into Array with its element statuses, and FromCustomObject writes the pair back in the same
 * position. Null returns a fresh instance flagged by IsNull to represent a database null.
 */
using System;
using Oracle.DataAccess.Client;
using Oracle.DataAccess.Types;

namespace PrilaNex.AppModel.Sql
{
    public class OdciVarchar2List : IOracleCustomType, INullable
    {
        [OracleArrayMapping()]
        public string[] Array;

        public Oracle.DataAccess.Types.OracleUdtStatus[] StatusArray { get; set; }

        public void FromCustomObject(Oracle.DataAccess.Client.OracleConnection con, IntPtr pUdt)
        {

            Oracle.DataAccess.Types.OracleUdt.SetValue(con, pUdt, 0, Array, StatusArray);
        }


        public void ToCustomObject(OracleConnection con, IntPtr pUdt)
        {
            object statusArray;
            this.Array = (string[])Oracle.DataAccess.Types.OracleUdt.GetValue(con, pUdt, 0, out statusArray);
            this.StatusArray = (OracleUdtStatus[])statusArray;
        }

        /// <summary>
        /// Only the Null property sets this flag; instances made by the factory start with it
        /// false.
        /// </summary>
        public bool IsNull { get; private set; }

        public static OdciVarchar2List Null
        {
            get { return new OdciVarchar2List { IsNull = true }; }
        }

    }


    [OracleCustomTypeMapping("SYS.ODCIVARCHAR2LIST")]
    public class OdciVarchar2ListFactory : IOracleCustomTypeFactory, IOracleArrayTypeFactory
    {
        public IOracleCustomType CreateObject()
        {
            return new OdciVarchar2List();
        }


        public Array CreateArray(int numElems)
        {
            return new string[numElems];
        }


        public Array CreateStatusArray(int numElems)
        {
            return new OracleUdtStatus[numElems];
        }
    }
}
