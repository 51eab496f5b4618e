// Stand-in for MsgPack.ObjectPacker of the MsgPack library, which no package registry serves:
// only the two members that Unity/ArcSNR calls, handing the work on to the MessagePack package.
using MessagePack;

namespace MsgPack
{
    public class ObjectPacker
    {
        /// <summary>
        /// Decodes one MessagePack value of type T.
        /// </summary>
        public T Unpack<T>(byte[] buf)
        {
            return MessagePackSerializer.Deserialize<T>(buf);
        }

        /// <summary>
        /// Encodes o as one MessagePack value of its own type.
        /// </summary>
        public byte[] Pack(object o)
        {
            return MessagePackSerializer.Serialize(o.GetType(), o);
        }
    }
}
