/*
 * Declares a memberless attribute allowed once on a class or struct.
 */
using System;

namespace TouchSocket.Core
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct)]
    class GeneratorPackageAttribute : Attribute
    {
    }
}
