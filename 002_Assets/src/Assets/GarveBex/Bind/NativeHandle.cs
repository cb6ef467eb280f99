using System;

namespace GarveBex.Bind
{
    /// <summary>A native callback pointer that the bindings keep for their calls back into native.</summary>
    public sealed class NativeHandle
    {
        public readonly IntPtr Pointer;

        public NativeHandle(IntPtr pointer)
        {
            Pointer = pointer;
        }
    }
}
