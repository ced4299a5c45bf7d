/*
 * Declares two attributes inside the framework's compiler-services namespace, so code marked with
 * them builds on targets whose libraries lack them.
 */
using System;

namespace System.Runtime.CompilerServices
{
    [AttributeUsage(AttributeTargets.Constructor | AttributeTargets.Method | AttributeTargets.Property, AllowMultiple = false, Inherited = false)]
    [global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
    sealed class OverloadResolutionPriorityAttribute : Attribute
    {
        /// <summary>
        /// Stores the priority; among candidate overloads, C# prefers higher values.
        /// </summary>
        public OverloadResolutionPriorityAttribute(int priority)
        {
            Priority = priority;
        }
        public int Priority { get; }
    }

    [AttributeUsage(AttributeTargets.Class, Inherited = false)]
    [global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
    sealed class CompilerLoweringPreserveAttribute : Attribute { }
}
