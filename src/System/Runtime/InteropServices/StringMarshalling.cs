#pragma warning disable CS1591

namespace System.Runtime.InteropServices
{
    /// <summary>
    /// Keep these values in step with StringEncodingMode, which uses the same numbers.
    /// </summary>
    internal enum StringMarshalling
    {
        Custom = 0,

        Utf8 = 1,

        Utf16 = 2,
    }
}
