/*
 * Checks how ColumnInfo turns one schema row into a column definition for a CREATE statement.
 * Definition builds a one-row table shaped like information_schema.columns, reads it through a
 * data reader, and returns ColumnInfo's text. The test then compares that text for several data
 * types.
 */
namespace PlantUpdate.Tests
{
    using System;
    using System.Data;
    using PlantUpdate.Classes;
    using Xunit;

    public class ColumnInfoTests
    {
        /// <summary>
        /// Reads one row laid out like information_schema.columns through ColumnInfo, as
        /// CreateTempTable does, and returns its column definition.
        /// </summary>
        private static string Definition(string name, string dataType, object maxLength, object precision, object scale, string isNullable)
        {
            using (DataTable columns = new DataTable())
            {
                columns.Columns.Add("COLUMN_NAME", typeof(string));
                columns.Columns.Add("IS_NULLABLE", typeof(string));
                columns.Columns.Add("DATA_TYPE", typeof(string));
                columns.Columns.Add("CHARACTER_MAXIMUM_LENGTH", typeof(int));
                // Precision is typed byte, so the tests pass precision values cast to byte to
                // match it.
                columns.Columns.Add("NUMERIC_PRECISION", typeof(byte));
                columns.Columns.Add("NUMERIC_SCALE", typeof(int));
                // Null arguments are stored as DBNull, so the reader sees those cells as database
                // nulls rather than values.
                columns.Rows.Add(name, isNullable, dataType, maxLength ?? DBNull.Value, precision ?? DBNull.Value, scale ?? DBNull.Value);
                using (IDataReader reader = columns.CreateDataReader())
                {
                    // Read must return true before the reader sits on the only row ColumnInfo
                    // reads from.
                    Assert.True(reader.Read());
                    return new ColumnInfo().ReadFromReader(reader).ToString();
                }
            }
        }

        [Fact]
        public void TypesGetLengthOnlyWhereTheyTakeOne()
        {
            Assert.Equal("[ID_S] varchar(20) NOT NULL", Definition("ID_S", "varchar", 20, null, null, "NO"));
            // A length of -1 comes out as max, as in nvarchar(max).
            Assert.Equal("[Notes] nvarchar(max) NULL", Definition("Notes", "nvarchar", -1, null, null, "YES"));
            Assert.Equal("[Rate] decimal(9,2) NULL", Definition("Rate", "decimal", null, (byte)9, 2, "YES"));
            // int reports a precision, and text a length, that the CREATE must not repeat.
            Assert.Equal("[MachineID] int NOT NULL", Definition("MachineID", "int", null, (byte)10, 0, "NO"));
            Assert.Equal("[Remark] text NULL", Definition("Remark", "text", 2147483647, null, null, "YES"));
        }
    }
}
