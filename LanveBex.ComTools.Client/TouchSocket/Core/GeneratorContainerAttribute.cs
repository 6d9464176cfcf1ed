/*
 * Declares a memberless attribute; without AttributeUsage it fits any target, once.
 */
using System;

namespace TouchSocket.Core
{
    class GeneratorContainerAttribute : Attribute
    {
    }

}
