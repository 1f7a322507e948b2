// Stand-in for AOT.MonoPInvokeCallbackAttribute (Unity engine, used by the Branch Windows bridge's callbacks): marks a
// static method that native code calls back; .NET needs no such mark, so it only records the delegate type.
using System;

namespace AOT
{
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class MonoPInvokeCallbackAttribute : Attribute
    {
        public MonoPInvokeCallbackAttribute(Type type) { }
    }
}
