/*
 * An exception that records the row and column where reading or converting a value failed, and
 * wraps the original error.
 */
using System;

namespace Wellano.Extractors.Common
{
    internal sealed class ValueAccessException : Exception
    {
        public int ColumnIndex { get; }
        
        public int RowIndex { get; }

        public ValueAccessException(int columnIndex, int rowIndex, Exception innerException) : base($"Error while accessing value of row {rowIndex}, column {columnIndex}", innerException)
        {
            ColumnIndex = columnIndex;
            RowIndex = rowIndex;
        }

        /// <summary>
        /// The raw value appears only in the message; no property keeps it.
        /// </summary>
        public ValueAccessException(int columnIndex, int rowIndex, string valueRaw, Exception innerException) : base($"Error while converting value '{valueRaw}' of row {rowIndex}, column {columnIndex}", innerException)
        {
            ColumnIndex = columnIndex;
            RowIndex = rowIndex;
        }
    }
}
