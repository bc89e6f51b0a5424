/*
 * Holds the custom effects as four ordered lists of Pfx entries, one per stage. Each entry pairs a
 * settings object with a renderer that is created on first use. CopySettings appends clones of
 * another profile's settings, which is how BeamPfxLayer builds its private copy, and Dispose
 * releases the entries' renderers and destroys those settings objects. TryGetSettings searches the
 * lists in stage order and returns the first entry whose settings type is exactly T.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering.PostProcessing;

namespace Beam.PostEffects {
    [System.Serializable]
    public class Pfx {
        [SerializeField]
        PostProcessEffectSettings _settings;
        public PostProcessEffectSettings Settings {
            get { return _settings; }
        }

        /// <summary>
        /// Created lazily: the settings type's PostProcessAttribute names the renderer class, which
        /// is instantiated, bound to the settings and initialised once, then cached for every later
        /// call.
        /// </summary>
        PostProcessEffectRenderer _renderer;
        public PostProcessEffectRenderer Renderer {
            get {
                if (_renderer == null) {
                    var rendererType = _settings.GetType().GetAttribute<PostProcessAttribute>().renderer;
                    _renderer = System.Activator.CreateInstance(rendererType) as PostProcessEffectRenderer;
                    _renderer.SetSettings(_settings);
                    _renderer.Init();
                }
                return _renderer;
            }
        }

        public Pfx() { }
        public Pfx(PostProcessEffectSettings settings) {
            _settings = settings;
        }

        /// <summary>
        /// DestroyImmediate with allowDestroyingAssets false does not remove project assets, only
        /// non-asset objects such as the clones that CopySettings creates.
        /// </summary>
        public void Dispose() {
            if (_renderer != null) {
                _renderer.Release();
                _renderer = null;
            }
            Object.DestroyImmediate(_settings, false);
        }
    }

    public class BeamPfxProfile : ScriptableObject {
        [SerializeField]
        List<Pfx> _beforeTransparentPfx = new List<Pfx>();
        public IList<Pfx> BeforeTransparentPfx {
            get { return _beforeTransparentPfx; }
        }

        [SerializeField]
        List<Pfx> _beforeStackPfx = new List<Pfx>();
        public IList<Pfx> BeforeStackPfx {
            get { return _beforeStackPfx; }
        }

        [SerializeField]
        List<Pfx> _unityStackPfx = new List<Pfx>();
        public IList<Pfx> UnityStackPfx {
            get { return _unityStackPfx; }
        }

        [SerializeField]
        List<Pfx> _afterStackPfx = new List<Pfx>();
        public IList<Pfx> AfterStackPfx {
            get { return _afterStackPfx; }
        }

        public void Dispose() {
            for (int i = 0; i < _beforeTransparentPfx.Count; i++)
                _beforeTransparentPfx[i].Dispose();

            for (int i = 0; i < _beforeStackPfx.Count; i++)
                _beforeStackPfx[i].Dispose();

            for (int i = 0; i < _unityStackPfx.Count; i++)
                _unityStackPfx[i].Dispose();

            for (int i = 0; i < _afterStackPfx.Count; i++)
                _afterStackPfx[i].Dispose();
        }

        /// <summary>
        /// Appends rather than replaces, so entries already present stay and each call adds another
        /// set of clones. Instantiate gives this profile settings objects of its own, so edits made
        /// here never reach the other profile.
        /// </summary>
        public void CopySettings(BeamPfxProfile other) {

            for (int i = 0; i < other.BeforeTransparentPfx.Count; ++i) {
                var settings = Instantiate(other.BeforeTransparentPfx[i].Settings);
                _beforeTransparentPfx.Add(new Pfx(settings));
            }
            for (int i = 0; i < other.BeforeStackPfx.Count; ++i) {
                var settings = Instantiate(other.BeforeStackPfx[i].Settings);
                _beforeStackPfx.Add(new Pfx(settings));
            }
            for (int i = 0; i < other.UnityStackPfx.Count; ++i) {
                var settings = Instantiate(other.UnityStackPfx[i].Settings);
                _unityStackPfx.Add(new Pfx(settings));
            }
            for (int i = 0; i < other.AfterStackPfx.Count; ++i) {
                var settings = Instantiate(other.AfterStackPfx[i].Settings);
                _afterStackPfx.Add(new Pfx(settings));
            }
        }

        public bool TryGetSettings<T>(out T settings)
            where T : PostProcessEffectSettings {
            if (TryGetSettings(_beforeTransparentPfx, out settings)) return true;
            if (TryGetSettings(_beforeStackPfx, out settings)) return true;
            if (TryGetSettings(_unityStackPfx, out settings)) return true;
            if (TryGetSettings(_afterStackPfx, out settings)) return true;

            settings = null;
            return false;
        }

        /// <summary>
        /// Compares exact types, so a subclass of T does not match; the out value is null when
        /// nothing matches.
        /// </summary>
        bool TryGetSettings<T>(IList<Pfx> pfx, out T settings)
            where T : PostProcessEffectSettings {
            for (int i = 0; i < pfx.Count; i++) {
                Pfx item = pfx[i];
                if (item.Settings.GetType() == typeof(T)) {
                    settings = item.Settings as T;
                    return true;
                }
            }

            settings = null;
            return false;
        }
    }
}
