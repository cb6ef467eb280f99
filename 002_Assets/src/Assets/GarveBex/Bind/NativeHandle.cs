using System;

namespace GarveBex.Bind
{
    /// <summary>A native callback pointer that the bindings keep for their calls back into native.</summary>
    public sealed class NativeHandle
    {
        public readonly IntPtr _57fdf9f_2633;

        public NativeHandle(IntPtr pointer)
        {
            _57fdf9f_2633 = pointer;
        }
    }
}
