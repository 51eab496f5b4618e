/*
 * A plain record of a text string, an integer position and an integer maxlength.
 */
using GameRes;
using System.Windows;

namespace GameRes.VAAndroid
{
    public class EntryInfo
    {
        public string text { get; set; }

        public int position { get; set; }

        public int maxlength { get; set; }
    }
  
}
