using System;
using System.Text;

namespace Common
{
    public static class Base64Util
    {
        /// <summary>
        /// 把文本编码为Base64（unicode为true时按UTF-16，否则按UTF-8）
        /// </summary>
        public static string EncodeAsBase64(string text, bool unicode)
        {
            return Convert.ToBase64String(GetEncoding(unicode).GetBytes(text));
        }

        /// <summary>
        /// 把Base64解码为文本
        /// </summary>
        public static string DecodeAsString(string base64, bool unicode)
        {
            return GetEncoding(unicode).GetString(Convert.FromBase64String(base64));
        }

        private static Encoding GetEncoding(bool unicode)
        {
            return unicode ? Encoding.Unicode : Encoding.UTF8;
        }
    }
}
