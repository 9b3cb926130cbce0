/*
 * Wraps another result table and converts selected amount columns as they are read. Row selection
 * and the counts are passed straight through to the inner table. GetValue checks the two
 * per-column maps; for an enabled column it reads the currency key from the mapped reference
 * column of the same row and lets CurrencyConverter scale the value.
 */
using System;

namespace Wellano.Extractors.Common
{
    internal class CurrencyConversionResult : IResultTable
    {
        private readonly IResultTable inner;
        private readonly CurrencyConverter converter;
        private readonly bool[] conversionEnabledMap;
        private readonly int[] referenceFieldIndexMap;

        public int ColumnsCount => inner.ColumnsCount;

        public int RowsCount => inner.RowsCount;

        public int? SelectedRowIndex
        {
            get => inner.SelectedRowIndex;
            set => inner.SelectedRowIndex = value;
        }
        
        public CurrencyConversionResult(IResultTable inner, CurrencyConverter converter, bool[] conversionEnabledMap, int[] referenceFieldIndexMap)
        {
            this.inner = inner;
            this.converter = converter;
            this.conversionEnabledMap = conversionEnabledMap;
            this.referenceFieldIndexMap = referenceFieldIndexMap;
        }
        
        public object GetValue(int columnIndex)
        {
            object value = inner.GetValue(columnIndex);
            
            // The maps are indexed by column, so they need an entry for every column index that is
            // read.
            if (!conversionEnabledMap[columnIndex])
            {
                return value;
            }
            
            int referenceColumnIndex = referenceFieldIndexMap[columnIndex];
            // The casts require the reference column to hold a string and the converted column a
            // decimal; any other type throws InvalidCastException.
            string referenceValue = (string) inner.GetValue(referenceColumnIndex);
            
            return converter.Convert((decimal) value, referenceValue);
        }

        /// <summary>
        /// Only the inner table is copied; the converter and both maps are shared with the copy.
        /// </summary>
        public IResultTable ShallowCopy() => new CurrencyConversionResult(inner.ShallowCopy(), converter, conversionEnabledMap, referenceFieldIndexMap);
    }
}
