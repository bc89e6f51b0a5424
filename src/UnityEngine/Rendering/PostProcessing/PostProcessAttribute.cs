/*
 * Tags an effect settings class with the renderer type that draws it, the stage it runs in, its
 * menu path and whether it shows in the scene view. Pfx.Renderer in BeamPfxProfile reads the
 * renderer field to create the renderer instance. The public constructor, for custom effects,
 * records the event; the internal one marks builtin effects.
 */
using System;

namespace UnityEngine.Rendering.PostProcessing
{
    /// <summary>
    /// This attribute defines the event your effect will get executed into on the builtin
    /// post-processing stack.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public sealed class PostProcessAttribute : Attribute
    {
        /// <summary>
        /// The renderer type for your effect.
        /// </summary>
        public readonly Type renderer;

        /// <summary>
        /// The action event for your effect.
        /// </summary>
        public readonly PostProcessEvent eventType;

        /// <summary>
        /// The position of your effect in the menu.
        /// </summary>
        public readonly string menuItem;

        /// <summary>
        /// Set to true to expose the effect in the scene view.
        /// </summary>
        public readonly bool allowInSceneView;

        /// <summary>
        /// True only when the internal constructor was used.
        /// </summary>
        internal readonly bool builtinEffect;

        /// <summary>
        /// Creates a new <see cref="PostProcessAttribute"/>.
        /// </summary>
        /// <param name="renderer">The renderer type for your effect</param>
        /// <param name="eventType">The action event for your effect</param>
        /// <param name="menuItem">The position of your effect in the menu</param>
        /// <param name="allowInSceneView">Show this effect in the scene view</param>
        public PostProcessAttribute(Type renderer, PostProcessEvent eventType, string menuItem, bool allowInSceneView = true)
        {
            this.renderer = renderer;
            this.eventType = eventType;
            this.menuItem = menuItem;
            this.allowInSceneView = allowInSceneView;
            builtinEffect = false;
        }

        /// <summary>
        /// Creates a new <see cref="PostProcessAttribute"/>.
        /// </summary>
        /// <param name="renderer">The renderer type for your effect</param>
        /// <param name="menuItem">The position of your effect in the menu</param>
        /// <param name="allowInSceneView">Show this effect in the scene view</param>
        internal PostProcessAttribute(Type renderer, string menuItem, bool allowInSceneView = true)
        {
            // eventType is not assigned here, so it keeps the enum's default value.
            this.renderer = renderer;
            this.menuItem = menuItem;
            this.allowInSceneView = allowInSceneView;
            builtinEffect = true;
        }
    }
}
