/*
 * Declares a memberless attribute, repeatable on classes and interfaces.
 */
using System;

namespace TouchSocket.Core
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Interface, AllowMultiple = true)]
    class AutoInjectForTransientAttribute : BaseInjectAttribute
    {
    }
}
