/*
 * Static text helpers: a check for ASCII letters and digits, a byte classifier for GBK lead bytes,
 * and converters between half-width ASCII and full-width forms. The converters work char by char
 * on a copy and leave characters outside the mapped ranges as they are.
 */
using System.Text.RegularExpressions;

namespace WindowsFormsApplication1
{
    class DBC2SBC
    {
		/// <summary>
		/// 是否是数字和英文文本
		/// </summary>
		/// <param name="input"></param>
		/// <returns></returns>
		public static bool IsNumAndEnCh(string input)
        {
            // The anchors force the whole string to match, the + makes an empty string fail, and a
            // null input makes IsMatch throw.
            Regex r = new Regex(@"^[A-Za-z0-9]+$");
            return r.IsMatch(input);
        }

        /// <summary>
        /// 检测是否是GBK字符（1 2字节）
        /// </summary>
        /// <param name="ch"></param>
        /// <returns></returns>
        private static int isGBKMultiByte(byte ch)
        {
            // 检测0x00-0xA0 这个区域是单字节字符
            if (ch < (byte)'\xA1') {
                return 0;
            }

            // 0xA3 返回 1
            if (ch == (byte)'\xA3') {
                return 1;
            }

            // 其余返回 2
            return 2;
        }

        /// <summary>
        /// 转全角的函数(SBC case)
        /// </summary>
        /// <param name="input">任意字符串</param>
        /// <returns>全角字符串</returns>
        /// 
        ///1.全角空格为12288，半角空格为32 
        ///2.其他字符半角(33-126)与全角(65281-65374)的对应关系是：均相差65248 
        ///
        public static string ToSBC(string input)
        {
            //半角转全角：
            char[] c = input.ToCharArray();
            for (int i = 0; i < c.Length; i++)
            {
				if (c[i] == 32) //半角空格
				{
					c[i] = (char)(12288);
				}
				else if (c[i] > 32 && c[i] < 127)
				{
					// e.g. 'A' (65) + 65248 = 65313, the full-width A; chars from 127 upward, CJK
					// included, pass through unchanged.
					c[i] = (char)(c[i] + 65248);
				}
            }
            return new string(c);
        }

        /// <summary>
        /// 字符串全角转半角
        /// </summary>
        /// <param name="input">任意字符串</param>
        /// <returns>半角字符串</returns>
        /// 
        ///全角空格为12288，半角空格为32 
        ///其他字符半角(33-126)与全角(65281-65374)的对应关系是：均相差65248
        ///
        public static string ToDBC(string input)
        {
            // ToCharArray works on a copy, so input is left untouched; a null input throws.
            char[] c = input.ToCharArray();
            for (int i = 0; i < c.Length; i++)
            {
				if (c[i] == 12288)
				{
					c[i] = (char)32;
				}
				else if (c[i] > 65280 && c[i] < 65375)
				{
					// e.g. 65313 - 65248 = 65, turning the full-width A back into 'A'; the strict
					// bounds limit the shift to 65281–65374.
					c[i] = (char)(c[i] - 65248);
				}
            }
            return new string(c);
        }
    }
}
