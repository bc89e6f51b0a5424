/*
 * Declares an attribute that carries a replacement label for one field; it only stores the string
 * given to its constructor, and a field may carry at most one.
 */
using System;

namespace UnityEngine.Rendering.PostProcessing
{
    /// <summary>
    /// An attribute to give an alternate name to an field. It's used to replace the field's name
    /// into something user-friendlier in the inspector.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field, AllowMultiple = false)]
    public sealed class DisplayNameAttribute : Attribute
    {
        /// <summary>
        /// The custom name to be used in the inspector.
        /// </summary>
        public readonly string displayName;

        /// <summary>
        /// Create a new <see cref="DisplayNameAttribute"/> attribute.
        /// </summary>
        /// <param name="displayName">The custom name</param>
        public DisplayNameAttribute(string displayName)
        {
            this.displayName = displayName;
        }
    }
}
