// Stand-in for Unity's AOT.MonoPInvokeCallbackAttribute: marks a static method that native code calls back
// through a function pointer (IL2CPP needs it; .NET marshals the delegate without it).
using System;

namespace AOT
{
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class MonoPInvokeCallbackAttribute : Attribute
    {
        public MonoPInvokeCallbackAttribute(Type type) { }
    }
}
