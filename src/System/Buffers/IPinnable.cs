/*
 * Declares pinning an element by index, paired with a matching unpin.
 */
#pragma warning disable CS1591


namespace System.Buffers
{
    public interface IPinnable
    {
        MemoryHandle Pin(int elementIndex);

        void Unpin();
    }
}
