// Stand-in for the garbage-free string library the client program shipped (zstring, with its
// enum2int helper). A small working replacement with only the members this code calls: Block()
// scopes nothing, Format goes to string.Format and Intern to string.Intern.
using System;
using System.Runtime.CompilerServices;

namespace enum2int
{
    public struct ZString
    {
        private string m_value;

        private class EmptyBlock : IDisposable
        {
            public void Dispose()
            {
            }
        }

        public static IDisposable Block()
        {
            return new EmptyBlock();
        }

        public static implicit operator ZString(int value)
        {
            return new ZString { m_value = value.ToString() };
        }

        public static implicit operator ZString(string value)
        {
            return new ZString { m_value = value };
        }

        public static ZString Format(string format, ZString a)
        {
            return string.Format(format, a.m_value);
        }

        public static ZString Format(string format, ZString a, ZString b)
        {
            return string.Format(format, a.m_value, b.m_value);
        }

        public static ZString Format(string format, ZString a, ZString b, ZString c)
        {
            return string.Format(format, a.m_value, b.m_value, c.m_value);
        }

        public string Intern()
        {
            return string.Intern(m_value);
        }
    }
}

/// <summary>
/// Enum to int without boxing.
/// </summary>
public static class EnumInt32ToInt
{
    public static int Convert<T>(T value) where T : struct
    {
        if (Unsafe.SizeOf<T>() == sizeof(int))
        {
            return Unsafe.As<T, int>(ref value);
        }
        return System.Convert.ToInt32(value);
    }
}
