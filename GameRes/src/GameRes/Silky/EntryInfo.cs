/*
 * Mutable record for one text entry: its text, original and new position and value, a maximum
 * length and an opcode type.
 */
using System.Windows.Forms;

namespace GameRes.Silky
{    
    public class EntryInfo
    {
        public string text { get; set; }
        public int position { get; set; }
        public uint value { get; set; }
        public int newPosition { get; set; }
        public uint newValut { get; set; }
        public int maxlength { get; set; }
        public SilkyOpCode type;
    }  

}
