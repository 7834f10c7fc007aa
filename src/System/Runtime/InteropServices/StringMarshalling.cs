#pragma warning disable CS1591

namespace System.Runtime.InteropServices
{
    /// <summary>
    /// The values are numbered explicitly, from Custom = 0.
    /// </summary>
    internal enum StringMarshalling
    {
        Custom = 0,

        Utf8 = 1,

        Utf16 = 2,
    }
}
