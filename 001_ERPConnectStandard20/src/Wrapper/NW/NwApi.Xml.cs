using System;

namespace ERPConnect.NW
{
  internal static partial class NwApi
  {
    /// <summary>
    /// Reads a deep value field by field (the reverse of SetXmlValue): a structure as object[],
    /// a table as object[rows, columns], any other value as its string.
    /// </summary>
    private static void GetXmlValue(ref object value, IntPtr dataContainer, uint index, RFCTYPE rfcType, RFCTableColumnCollection columns, StringBuffer helperStringBuffer)
    {
      switch (rfcType)
      {
        case RFCTYPE.STRUCTURE:
          {
            IntPtr structureHandle = GetStructure(dataContainer, index);
            int columnCount = columns.Count;
            object[] objects = new object[columnCount];
            for (int column = 0; columnCount > column; ++column)
            {
              GetXmlValue(ref objects[column], structureHandle, (uint)column, columns[column].Type, columns[column].NestedColumns, helperStringBuffer);
            }
            value = objects;
          }
          break;

        case RFCTYPE.ITAB:
          {
            IntPtr tableHandle = GetTable(dataContainer, index);
            uint rowCount = GetRowsCount(tableHandle);
            int columnCount = columns.Count;
            object[,] rows = new object[rowCount, columnCount];
            for (uint row = 0; rowCount > row; ++row)
            {
              MoveTo(tableHandle, row);
              IntPtr currentRow = GetCurrentRow(tableHandle);
              for (int column = 0; columnCount > column; ++column)
              {
                object cell = null;
                GetXmlValue(ref cell, currentRow, (uint)column, columns[column].Type, columns[column].NestedColumns, helperStringBuffer);
                rows[row, column] = cell;
              }
            }
            value = rows;
          }
          break;

        default:
          value = helperStringBuffer.GetValue(dataContainer, index);
          break;
      }
    }
  }
}
