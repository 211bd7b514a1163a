// Stand-in for Oracle.DataAccess.Types (ODP.NET): the user-defined type interfaces and attributes
// PrilaNex's collection types implement. The provider that would call them is not here.
using System;
using Oracle.DataAccess.Client;

namespace Oracle.DataAccess.Types
{
    public enum OracleUdtStatus { NotNull, Null }

    public interface INullable
    {
        bool IsNull { get; }
    }

    public interface IOracleCustomType
    {
        void FromCustomObject(OracleConnection con, IntPtr pUdt);
        void ToCustomObject(OracleConnection con, IntPtr pUdt);
    }

    public interface IOracleCustomTypeFactory
    {
        IOracleCustomType CreateObject();
    }

    public interface IOracleArrayTypeFactory
    {
        Array CreateArray(int numElems);
        Array CreateStatusArray(int numElems);
    }

    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
    public sealed class OracleArrayMappingAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class OracleCustomTypeMappingAttribute : Attribute
    {
        public OracleCustomTypeMappingAttribute(string udtTypeName) { UdtTypeName = udtTypeName; }
        public string UdtTypeName { get; }
    }

    public static class OracleUdt
    {
        public static void SetValue(OracleConnection con, IntPtr pUdt, int attrIndex, object value, object statusArray) => throw OracleConnection.NoClient();
        public static object GetValue(OracleConnection con, IntPtr pUdt, int attrIndex, out object statusArray) => throw OracleConnection.NoClient();
    }
}
