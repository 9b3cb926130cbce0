/*
 * Holds a function name with a callback that receives this same object, so it can reach its
 * import, export and table collections.
 */
using System;

namespace ERPConnect
{
    public sealed class RFCCallbackFunction: IRFCFunction
    {
        public string Name { get; }
        public Action<RFCCallbackFunction> Callback { get; }


        /// <summary>
        /// Get-only and created empty, so callers fill these instances rather than replace them.
        /// </summary>
        public RFCParameterCollection Imports { get; } = new RFCParameterCollection();
        public RFCParameterCollection Exports { get; } = new RFCParameterCollection();
        public RFCTableCollection Tables { get; } = new RFCTableCollection();

        public RFCCallbackFunction(string name, Action<RFCCallbackFunction> callback)
        {
            Name = name;
            Callback = callback;
        }
    }
}
