namespace PlantUpdate.Classes
{
    using System;
    using System.Data;

    /// <summary>
    /// One row of information_schema.columns, as CreateTempTable reads it to build the column
    /// list of a staging table.
    /// </summary>
    public class ColumnInfo
    {
        private string Name;
        private string DataType;
        private object MaxLength;
        private object Precision;
        private object Scale;
        private bool IsNullable;

        /// <summary>
        /// Reads the reader's current row and returns this object, so that the caller can add it
        /// in one line.
        /// </summary>
        public ColumnInfo ReadFromReader(IDataRecord reader)
        {
            Name = (string)reader["COLUMN_NAME"];
            DataType = (string)reader["DATA_TYPE"];
            MaxLength = reader["CHARACTER_MAXIMUM_LENGTH"];
            Precision = reader["NUMERIC_PRECISION"];
            Scale = reader["NUMERIC_SCALE"];
            IsNullable = (string)reader["IS_NULLABLE"] == "YES";
            return this;
        }

        /// <summary>
        /// The column's definition in a CREATE TABLE, such as "[ID_S] varchar(20) NOT NULL".
        /// </summary>
        public override string ToString()
        {
            string type = DataType;
            switch (DataType.ToLowerInvariant())
            {
                // Only these types take a length. text, ntext and image report one too, but the
                // CREATE rejects it. information_schema gives -1 for (max).
                case "char":
                case "varchar":
                case "nchar":
                case "nvarchar":
                case "binary":
                case "varbinary":
                    int length = Convert.ToInt32(MaxLength);
                    type += "(" + (length == -1 ? "max" : length.ToString()) + ")";
                    break;
                case "decimal":
                case "numeric":
                    type += "(" + Convert.ToInt32(Precision) + "," + Convert.ToInt32(Scale) + ")";
                    break;
            }
            return "[" + Name + "] " + type + (IsNullable ? " NULL" : " NOT NULL");
        }
    }
}
