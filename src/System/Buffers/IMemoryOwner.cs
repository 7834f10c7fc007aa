/*
 * Declares an owner of a Memory<T> buffer that releases it through Dispose.
 */
#pragma warning disable CS1591

using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
namespace System.Buffers
{
    public interface IMemoryOwner<T> : IDisposable
    {
        Memory<T> Memory { get; }
    }
}
