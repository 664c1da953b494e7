// Stand-in for the stack's table of RPC data types: each parameter value travels with the id of
// its data type.
using System;

namespace RPC
{
    public class RPCDataTypeFactory
    {
        // The index is the type id; 0 is no type.
        private static readonly string[] names =
        {
            "", "Mainswitch", "Percentage", "Temperature", "Tempdiff", "Uint8", "Int8", "Uint16", "Int16", "Uint32"
        };

        /// <summary>The type's name, or "" for an id no type has.</summary>
        public static string GetDataTypeNameById(byte id)
        {
            return id < names.Length ? names[id] : "";
        }

        /// <summary>The type's id, or 0 for a name no type has.</summary>
        public static byte GetIdByDataTypeName(string name)
        {
            return (byte)Math.Max(0, Array.IndexOf(names, name));
        }
    }
}

namespace DorreviaRpcStack.RPC
{
    /// <summary>
    /// The same table under the stack's own namespace.
    /// </summary>
    public class RPCDataTypeFactory : global::RPC.RPCDataTypeFactory
    {
    }
}
