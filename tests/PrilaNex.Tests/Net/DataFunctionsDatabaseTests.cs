using System;
using PrilaNex.AppModel;
using PrilaNex.net;
using Xunit;
using static PrilaNex.Tests.Net.DataFunctionsEngine;

namespace PrilaNex.Tests.Net
{
    // DataFromDatabase.SK on the local PostgreSQL: a range argument of the query becomes a temporary
    // table of the session, typed from its cells, and the query reads it.
    [Collection("NativeEngine")]
    public class DataFunctionsDatabaseTests
    {
        [Fact]
        public void RangeParameterBecomesATemporaryTableTheQueryReads()
        {
            Load();
            DataFunctions.ConnectionProvider = new ConnectionProvider(null, null, null, null, null, null, null);
            using (var values = new ExpressionValue(1, 1, false, true))
            using (var names = Array(new object[,] { { "items" } }))
            using (var result = new ExpressionValue())
            {
                var table = new ExpressionValue(values.Address).Sequence[0];
                table.ConvertToArray(3, 2);
                object[,] rows = { { 1.0, "pen" }, { 2.0, "ink" }, { 4.5, "pad" } };
                for (int r = 0; r < 3; r++)
                    for (int c = 0; c < 2; c++)
                        table.SetArrayCellValue(r, c, rows[r, c]);

                var code = DataFunctions.QueryDatabase(IntPtr.Zero, "PostgreSQL", TestDb.ServerConnectionString, "Parameterized",
                    "select sum(\"Column1\"), string_agg(\"Column2\", ',' order by \"Column1\") from items", "",
                    values.Address, names.Address, IntPtr.Zero, IntPtr.Zero, result.Address, out _, out int length);

                Assert.Equal(ErrorCode.Success, code);
                Assert.Equal(0, length);
                var cells = Cells(result);
                Assert.Equal(7.5, cells[0, 0]);
                Assert.Equal("pen,ink,pad", cells[0, 1]);
            }
        }

        [Fact]
        public void ACodeNameInAnyCaseNamesItsConnector()
        {
            // As ConnectionProvider opens a connection named by code name, not by a configured one.
            using (var conn = DatabaseConnectorInfo.CreateConnection("postgresql", null, TestDb.ServerConnectionString, true))
                Assert.Equal(DatabaseType.PostgreSQL, conn.Type);
        }
    }
}
