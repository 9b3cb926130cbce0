/*
 * Abstract base for result tables that are read one row at a time: a caller sets SelectedRowIndex,
 * then calls GetValue for each column. Subclasses supply the row and column counts and implement
 * GetValue, calling EnsureGetValueParameters first so that a missing row selection or a bad column
 * index is rejected.
 */
using System;

namespace Wellano.Extractors.Common
{
    internal abstract class BaseResult : IResultTable
    {
        /// <summary>
        /// Backing store for SelectedRowIndex; subclasses that write it directly skip the range
        /// check done in the setter.
        /// </summary>
        protected int? RowIndex;

        public virtual int ColumnsCount { get; protected set; }

        public virtual int RowsCount { get; protected set; }

        public virtual int? SelectedRowIndex
        {
            get => RowIndex;
            set
            {
                if (value == null)
                {
                    RowIndex = null;
                }
                else
                {
                    int valueNotNull = value.Value;
                    // Only 0 to RowsCount - 1 is accepted. With RowsCount 3, the index 3 throws.
                    // With zero rows, every non-null index throws, so null is the only value that
                    // can be set.
                    if (valueNotNull < 0 || RowsCount <= valueNotNull)
                    {
                        throw new ArgumentOutOfRangeException(nameof(value));
                    }

                    RowIndex = valueNotNull;
                }
            }
        }

        public abstract object GetValue(int columnIndex);

        protected void EnsureGetValueParameters(int columnIndex)
        {
            // A row must be selected before any column can be read.
            if (!SelectedRowIndex.HasValue)
            {
                throw new InvalidOperationException("No row selected");
            }

            if (columnIndex < 0 || ColumnsCount <= columnIndex)
            {
                throw new ArgumentOutOfRangeException(nameof(columnIndex), columnIndex, null);
            }
        }

        public abstract IResultTable ShallowCopy();
    }
}
