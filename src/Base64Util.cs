/*
 * Converts text to Base64 and back; a string only round-trips when DecodeAsString gets the same
 * unicode flag that EncodeAsBase64 was given.
 */
using System;
using System.Text;

namespace Common
{
    /// <summary>
    /// Base64编码；unicode为true时文本按UTF-16，否则按UTF-8
    /// </summary>
    public static class Base64Util
    {
        public static string EncodeAsBase64(string text, bool unicode)
        {
            return Convert.ToBase64String((unicode ? Encoding.Unicode : Encoding.UTF8).GetBytes(text));
        }

        public static string DecodeAsString(string base64, bool unicode)
        {
            return (unicode ? Encoding.Unicode : Encoding.UTF8).GetString(Convert.FromBase64String(base64));
        }
    }
}
