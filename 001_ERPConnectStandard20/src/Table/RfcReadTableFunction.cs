using System;
using ERPConnect;

namespace Wellano.Extractors.Table
{
    /// <summary>
    /// <para>This class emulates the behavior of the function RFC_READ_TABLE according to the specification at https://blogs.sap.com/2013/06/30/rfcreadtable-and-the-data-buffer-overflow-demystified/.</para>
    /// <para>This allows to reuse the code used to read RFC_READ_TABLE in other function modules, since the call and result interface of the other function modules
    /// likely deviates slightly from RFC_READ_TABLE (e. g. different length of columns or table). This won't break the call if there's the intersection of the call
    /// interfaces, except for CHANGING and RETURN parameters which <see cref="TryAddSignature(RFCFunction, int)"/> and
    /// <see cref="CheckAndFixSignature(RFCFunction)"/> can't distinguish.</para>
    /// <para>The method <see cref="TryAddSignature(RFCFunction, int)"/> is <b>not</b> capable to check against existing CHANGING or RETURNING
    /// parameters since there's no parser for RFCFunctionMetaData.</para>
    /// <para>The method <see cref="CheckAndFixSignature(RFCFunction)"/> on the other hand <b>is</b> capable to check corresponding CHANGING and RETURN parameters.</para>
    /// </summary>
    internal sealed class RfcReadTableFunction
        : RfcReadTableBaseFunction
    {
        /// <summary>
        /// Name of the table the rows are returned in; CheckAndFixSignature requires a table with
        /// this name.
        /// </summary>
        internal override string OutTableName => "DATA";

        protected override bool TryAddSignature(RFCFunction rfcFunction, int lengthFactor)
        {
            // actual limit for RFC_READ_TABLE, see https://blogs.sap.com/2013/06/30/rfcreadtable-and-the-data-buffer-overflow-demystified/
            int initialDataLength;

            // A null function falls through to the default branch and is rejected.
            switch (rfcFunction?.Name)
            {
                // function module RFC_READ_TABLE, has a limit of 512 characters ("71" in WA in DATA_BUFFER_EXCEEDED exception means we exceeded the column start limit)
                case "RFC_READ_TABLE":
                    initialDataLength = 512;
                    break;

                // function modules compatible with RFC_READ_TABLE, which can handle up to 2048 characters
                case "/SAPDS/RFC_READ_TABLE":
                case "/BODS/RFC_READ_TABLE":
                case "Z_AW_RFC_READ_TABLE":
                    initialDataLength = 2048;
                    break;

                // function modules which can handle up to 8000 characters
                case "Z_XTRACT_IS_TABLE":
                    initialDataLength = 8000;
                    // Only this module gets the ORDERBY export, and its length scales with
                    // lengthFactor like the data columns.
                    rfcFunction.Exports.Add("ORDERBY", RFCTYPE.CHAR, 512 * lengthFactor);
                    break;

                default:
                    return false;
            }

            // The DATA table is added only after the base signature succeeds, so it is never added
            // to a rejected function.
            if (!base.TryAddSignature(rfcFunction, lengthFactor))
            {
                return false;
            }

            rfcFunction.Tables.Add(new RFCTable(OutTableName, TableFunction.CreateDataColumns(initialDataLength, lengthFactor)));
            return true;
        }

        protected override bool CheckAndFixSignature(RFCFunction rfcFunction)
        {
            // Base parameters are checked first; DATA is looked at only if they pass.
            if (!base.CheckAndFixSignature(rfcFunction))
            {
                return false;
            }

            // we don't check any lengths or required column info since this is too different for each RFM

            // check if we have the expected DATA field (which can be 1 character wide)
            if (!rfcFunction.Tables.Contains(OutTableName))
            {
                return false;
            }

            // Forcing the first DATA column to BYTE makes each row arrive as a raw byte array,
            // which RfcReadTableResult casts to byte[] and decodes with its own encoding.
            rfcFunction.Tables[OutTableName].Columns[0].Type = RFCTYPE.BYTE;

            return true;
        }
    }
}
