/*
 * Declares a field attribute that stores a lower and an upper float bound together; a field may
 * carry at most one.
 */
using System;

namespace UnityEngine.Rendering.PostProcessing
{
    /// <summary>
    /// A generic attribute to set a minimum and maximum value on a
    /// <see cref="PostProcessEffectSettings"/> attribute.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field, AllowMultiple = false)]
    public sealed class MinMaxAttribute : Attribute
    {
        /// <summary>
        /// The minimum value
        /// </summary>
        public readonly float min;

        /// <summary>
        /// The maximum value
        /// </summary>
        public readonly float max;

        /// <summary>
        /// Creates a new <see cref="MinMaxAttribute"/> instance
        /// </summary>
        /// <param name="min">The minimum value</param>
        /// <param name="max">The maximum value</param>
        public MinMaxAttribute(float min, float max)
        {
            // Both values are stored as given, with no check that min is not above max.
            this.min = min;
            this.max = max;
        }
    }
}
