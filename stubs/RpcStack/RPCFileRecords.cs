// Stand-in for the stack's file records: a directory listing is a run of records, each the file's
// name, a NUL, one flag byte, its 4-byte size and its 32-byte SHA-256.
using DorreviaRpcStack;

namespace RPC
{
    public class RPCFileRecords
    {
        public RPCValue<string> name = new RPCValue<string>();
        public Properties properties = new Properties();

        public class Properties
        {
            public RPCValue<uint> fileSize = new RPCValue<uint>();
            public RPCValue<byte[]> hashValue = new RPCValue<byte[]>();
        }

        /// <summary>Reads the record at the start of data and leaves data at the next one.</summary>
        public void SetPayload(ref byte[] data)
        {
            PayloadReader reader = new PayloadReader(data);
            name.SetValue(reader.ReadCString());
            reader.ReadByte(); // flags
            properties.fileSize.SetValue(reader.ReadUInt32());
            properties.hashValue.SetValue(reader.ReadBytes(32));
            data = reader.ReadRest();
        }
    }

    public class RPCValue<T>
    {
        private T value;

        public T GetValue()
        {
            return value;
        }

        public void SetValue(T value)
        {
            this.value = value;
        }
    }
}
