/*
 * Declares a field attribute that stores a lower bound as a float; it holds the value only, and a
 * field may carry at most one.
 */
using System;

namespace UnityEngine.Rendering.PostProcessing
{
    /// <summary>
    /// A generic attribute to set a minimum value on a <see cref="PostProcessEffectSettings"/>
    /// attribute.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field, AllowMultiple = false)]
    public sealed class MinAttribute : Attribute
    {
        /// <summary>
        /// The minimum value
        /// </summary>
        public readonly float min;

        /// <summary>
        /// Creates a new <see cref="MinAttribute"/> instance
        /// </summary>
        /// <param name="min">The min value</param>
        public MinAttribute(float min)
        {
            this.min = min;
        }
    }
}
