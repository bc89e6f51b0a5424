/*
 * Declares a field attribute that stores an upper bound as a float; it holds the value only, and a
 * field may carry at most one.
 */
using System;

namespace UnityEngine.Rendering.PostProcessing
{
    /// <summary>
    /// A generic attribute to set a max value on a <see cref="PostProcessEffectSettings"/>
    /// attribute.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field, AllowMultiple = false)]
    public sealed class MaxAttribute : Attribute
    {
        /// <summary>
        /// The max value
        /// </summary>
        public readonly float max;

        /// <summary>
        /// Creates a new <see cref="MaxAttribute"/> instance
        /// </summary>
        /// <param name="max">The max value</param>
        public MaxAttribute(float max)
        {
            this.max = max;
        }
    }
}
