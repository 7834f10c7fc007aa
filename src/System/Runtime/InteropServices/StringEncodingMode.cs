#pragma warning disable CS1591

namespace System.Runtime.InteropServices
{
    /// <summary>
    /// The numbering matches StringMarshalling, so a value can be cast between the two enums.
    /// </summary>
    internal enum StringEncodingMode
    {
        Custom = 0,

        Utf8 = 1,

        Utf16 = 2,
    }
}
