using System.Collections.Generic;
using Newtonsoft.Json;

namespace PrilaNex.AppModel
{
    /// <summary>
    /// A procedure as ProcedureInfo.json holds it: cells, tables and operations (Objects), and the
    /// inputs that set cells. The object kinds are told apart in JSON by their first property
    /// (ObjectType, ExprType, OpType), read with CSharpDiscUnionJsonConverter.
    /// </summary>
    public class ProcInfo
    {
        public List<ProcObject> Objects { get; set; } = new List<ProcObject>();
        public List<ProcInput> Inputs { get; set; } = new List<ProcInput>();
    }

    public class ProcInput
    {
        public ProcExpr ObjectRef { get; set; }
    }

    public enum ProcObjectType
    {
        Cell,
        Table,
        Operation
    }

    [JsonConverter(typeof(CSharpDiscUnionJsonConverter<ProcObject, ProcObjectType>), "ObjectType")]
    public abstract class ProcObject
    {
        [JsonProperty(Order = int.MinValue)]
        public abstract ProcObjectType ObjectType { get; }
        public long Id { get; set; }
        public string Name { get; set; }

        public static ProcObject Create(ProcObjectType type)
        {
            switch (type)
            {
                case ProcObjectType.Cell: return new ProcCell();
                case ProcObjectType.Table: return new ProcTable();
                case ProcObjectType.Operation: return new ProcOperation();
                default: throw new JsonSerializationException("Unknown object type " + type);
            }
        }
    }

    public class ProcCell : ProcObject
    {
        public override ProcObjectType ObjectType => ProcObjectType.Cell;
        public ProcValueType ValueType { get; set; }
    }

    public class ProcTable : ProcObject
    {
        public override ProcObjectType ObjectType => ProcObjectType.Table;
        public List<ProcTableColumn> Columns { get; set; } = new List<ProcTableColumn>();
    }

    public class ProcTableColumn
    {
        public int ColumnId { get; set; }
    }

    public class ProcOperation : ProcObject
    {
        public override ProcObjectType ObjectType => ProcObjectType.Operation;
        public ProcOperationInfo Info { get; set; }
    }

    public enum ProcOperationType
    {
        DataTableFromExcel,
        ExportToDatabaseTable
    }

    [JsonConverter(typeof(CSharpDiscUnionJsonConverter<ProcOperationInfo, ProcOperationType>), "OpType")]
    public abstract class ProcOperationInfo
    {
        [JsonProperty(Order = int.MinValue)]
        public abstract ProcOperationType OpType { get; }

        public static ProcOperationInfo Create(ProcOperationType type)
        {
            switch (type)
            {
                case ProcOperationType.DataTableFromExcel: return new DataTableFromExcelInfo();
                case ProcOperationType.ExportToDatabaseTable: return new ExportToDatabaseTableInfo();
                default: throw new JsonSerializationException("Unknown operation type " + type);
            }
        }
    }

    /// <summary>Fills a table from a sheet of an Excel file, each column from the sheet column headed ValueToFind.</summary>
    public class DataTableFromExcelInfo : ProcOperationInfo
    {
        public override ProcOperationType OpType => ProcOperationType.DataTableFromExcel;
        public ProcExpr SingleFilePath { get; set; }
        public ProcExpr SingleSheetName { get; set; }
        public ProcTableRefExpr DstTable { get; set; }
        public List<DataTableFromExcelColumn> Columns { get; set; } = new List<DataTableFromExcelColumn>();
    }

    public class DataTableFromExcelColumn
    {
        public ProcExpr ValueToFind { get; set; }
        public int DstTableColumnId { get; set; }
    }

    /// <summary>Writes a table into a database table; Mode: TableReplace, BatchReplace (by BatchColumns) or append.</summary>
    public class ExportToDatabaseTableInfo : ProcOperationInfo
    {
        public override ProcOperationType OpType => ProcOperationType.ExportToDatabaseTable;
        public ProcExpr DbSchema { get; set; }
        public ProcExpr DbTable { get; set; }
        public ProcExpr Mode { get; set; }
        public ProcTableRefExpr SrcTable { get; set; }
        public List<ExportToDatabaseColumn> Columns { get; set; } = new List<ExportToDatabaseColumn>();
        public string[] BatchColumns { get; set; }
    }

    public class ExportToDatabaseColumn
    {
        public int SrcTableColumnId { get; set; }
        public string DbColumnName { get; set; }
    }

    public enum ProcExprType
    {
        Constant,
        CellRef,
        TableRef,
        ColumnRef
    }

    [JsonConverter(typeof(CSharpDiscUnionJsonConverter<ProcExpr, ProcExprType>), "ExprType")]
    public abstract class ProcExpr
    {
        [JsonProperty(Order = int.MinValue)]
        public abstract ProcExprType ExprType { get; }

        public static ProcExpr Create(ProcExprType type)
        {
            switch (type)
            {
                case ProcExprType.Constant: return new ProcConstantExpr();
                case ProcExprType.CellRef: return new ProcCellRefExpr();
                case ProcExprType.TableRef: return new ProcTableRefExpr();
                case ProcExprType.ColumnRef: return new ProcColumnRefExpr();
                default: throw new JsonSerializationException("Unknown expression type " + type);
            }
        }
    }

    public class ProcConstantExpr : ProcExpr
    {
        public override ProcExprType ExprType => ProcExprType.Constant;
        public object Value { get; set; }
    }

    public class ProcCellRefExpr : ProcExpr
    {
        public override ProcExprType ExprType => ProcExprType.CellRef;
        public long ObjectId { get; set; }
    }

    public class ProcTableRefExpr : ProcExpr
    {
        public override ProcExprType ExprType => ProcExprType.TableRef;
        public long ObjectId { get; set; }
    }

    public class ProcColumnRefExpr : ProcExpr
    {
        public override ProcExprType ExprType => ProcExprType.ColumnRef;
        public long ObjectId { get; set; }
        public int ColumnId { get; set; }
    }
}
