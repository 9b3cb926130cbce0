/*
 * A result table with no rows and a configurable column count.
 */
using System;

namespace Wellano.Extractors.Common
{
    internal class EmptyResult : BaseResult
    {
        private readonly int columnsCount;

        public override int RowsCount => 0;

        public override int ColumnsCount => columnsCount;

        public EmptyResult() => columnsCount = 0;

        public EmptyResult(int columnsCount) => this.columnsCount = columnsCount;

        /// <summary>
        /// BaseResult's setter rejects every non-null index when RowsCount is 0. So unless a
        /// subclass sets the row index itself, no row is selected and EnsureGetValueParameters
        /// throws before the last line.
        /// </summary>
        public override object GetValue(int columnIndex)
        {
            EnsureGetValueParameters(columnIndex);

            throw new InvalidOperationException("Result is empty");
        }

        public override IResultTable ShallowCopy() => new EmptyResult(ColumnsCount);
    }
}
