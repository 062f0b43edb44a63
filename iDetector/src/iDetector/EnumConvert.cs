/*
 * Turns an enum member name, or a numeric string, into T through Enum.Parse, which throws if there
 * is no match.
 */
using System;

namespace iDetector
{
    public static class EnumConvert<T>
    {
        public static T ParseFromString(string s) => (T)Enum.Parse(typeof(T), s);
    }
}
