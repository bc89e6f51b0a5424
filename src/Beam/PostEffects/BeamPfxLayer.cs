/*
 * Drives a camera's post-processing by filling command buffers each frame with a cloned profile's
 * effects and the stack's uber and final-pass shaders. Awake clones the profile, builds the
 * event-to-list lookup and attaches the buffers to the camera. OnPreCull then clears and
 * re-records them every frame, so nothing recorded carries over between frames. The main chain
 * copies the camera target into a temporary texture and passes context.source and
 * context.destination through optional temporal antialiasing, the BeforeStack list, the uber pass
 * with motion blur, the AfterStack list and an optional final antialiasing pass. Each stage
 * returns the ID of the temporary texture it wrote, so the next stage can release it after
 * reading.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.PostProcessing;

namespace Beam.PostEffects {

    [RequireComponent(typeof(Camera))]
    public class BeamPfxLayer : MonoBehaviour {

        /// <summary>
        /// Sentinel meaning there is no temporary texture to release; every release check below
        /// fires only for values above it.
        /// </summary>
        public const int RELEASE_TARGET = -1;

        [SerializeField]
        PostProcessResources _resources;
        /// <summary>
        /// Changes apply from the next OnPreCull, because each frame's buffers are rebuilt from
        /// this value.
        /// </summary>
        public PostProcessLayer.Antialiasing AntialiasingMode {
            get { return _antialiasingMode; }
            set { _antialiasingMode = value; }
        }
        [Header("Standard Pfx")]
        [SerializeField]
        PostProcessLayer.Antialiasing _antialiasingMode = PostProcessLayer.Antialiasing.None;
        [SerializeField]
        TemporalAntialiasing _txaa;
        [SerializeField]
        FastApproximateAntialiasing _fxaa;
        [SerializeField]
        SubpixelMorphologicalAntialiasing _smaa;

        [Header("Custom Pfx")]
        [SerializeField]
        BeamPfxProfile _profile;
        /// <summary>
        /// Per-component profile that rendering reads and that OnDestroy disposes and destroys;
        /// _profile is read only in Awake, as the source to copy.
        /// </summary>
        BeamPfxProfile _profileInstance;
        public BeamPfxProfile Profile {
            get { return _profileInstance; }
            // The assigned profile is used as given, not copied, and is owned here from then on:
            // it is disposed and destroyed on the next assignment and in OnDestroy. The lookup is
            // rebuilt because it still points at the old instance's lists.
            set {
                if (_profileInstance != null) {
                    _profileInstance.Dispose();
                    Destroy(_profileInstance);
                }
                _profileInstance = value;
                CreatePfxLookup(_profileInstance);
            }
        }
        /// <summary>
        /// Holds the profile's own list objects, not copies, so entries added to those lists later
        /// are rendered without rebuilding the lookup.
        /// </summary>
        Dictionary<PostProcessEvent, IList<Pfx>> _pfx;

        /// <summary>
        /// The buffers are attached to the camera in CreateBuffers and re-recorded each frame;
        /// _cmdBufferOpaque carries the BeforeTransparent list, and _cmdBuffer carries the rest of
        /// the chain.
        /// </summary>
        CommandBuffer _cmdBufferBeforeReflections;
        CommandBuffer _cmdBufferBeforeLighting;
        CommandBuffer _cmdBufferOpaque;
        CommandBuffer _cmdBuffer;
        Camera _camera;
        /// <summary>
        /// Reused every frame after Reset; its source and destination fields are how each stage
        /// hands its output to the next.
        /// </summary>
        PostProcessRenderContext _activeContext;
        PropertySheetFactory _propertySheetFactory;
        /// <summary>
        /// Hands out integer IDs for temporary render textures; the Reset at the end of each build
        /// lets the next frame reuse the same IDs.
        /// </summary>
        TargetPool _targetPool;

        /// <summary>
        /// Order matters here. The profile must be copied before CreatePfxLookup captures its
        /// lists, and CreateBuffers also resolves _camera, which OnPreCull needs.
        /// </summary>
        void Awake() {
            _targetPool = new TargetPool();
            _propertySheetFactory = new PropertySheetFactory();
            _profileInstance = ScriptableObject.CreateInstance<BeamPfxProfile>();
            _profileInstance.CopySettings(_profile); // copy settings to avoid asset modifications
            CreatePfxLookup(_profileInstance);
            CreateBuffers();
        }

        /// <summary>
        /// Undoes Awake: detaches the buffers from the camera, then disposes the cloned settings
        /// before destroying the profile that holds them.
        /// </summary>
        void OnDestroy() {
            _propertySheetFactory.Release();
            _txaa.Release();
            ReleaseBuffers();
            _pfx.Clear();
            _profileInstance.Dispose();
            DestroyImmediate(_profileInstance);
        }

        void CreatePfxLookup(BeamPfxProfile profile) {
            // Keys are the four events rendered here; HasActiveEffects returns false for any other
            // event because it is absent from this lookup.
            _pfx = new Dictionary<PostProcessEvent, IList<Pfx>>(new PostProcessEventComparer()) {
                { PostProcessEvent.BeforeTransparent, profile.BeforeTransparentPfx },
                { PostProcessEvent.BeforeStack, profile.BeforeStackPfx },
                { PostProcessEvent.UnityStack, profile.UnityStackPfx },
                { PostProcessEvent.AfterStack, profile.AfterStackPfx }
            };
        }

        void CreateBuffers() {
            _cmdBufferBeforeReflections = new CommandBuffer { name = "Deferred Ambient Occlusion" };
            _cmdBufferBeforeLighting = new CommandBuffer { name = "Deferred Ambient Occlusion" };
            _cmdBufferOpaque = new CommandBuffer { name = "Opaque Only Post-processing" };
            _cmdBuffer = new CommandBuffer { name = "Post-processing" };

            _camera = GetComponent<Camera>();
            // Forces an intermediate render texture, so the camera target can be copied from and
            // blitted back into by these buffers.
            _camera.forceIntoRenderTexture = true;
            // Each AddCommandBuffer must be matched by a RemoveCommandBuffer with the same event
            // in ReleaseBuffers, or the buffer stays attached to the camera.
            _camera.AddCommandBuffer(CameraEvent.BeforeReflections, _cmdBufferBeforeReflections);
            _camera.AddCommandBuffer(CameraEvent.BeforeLighting, _cmdBufferBeforeLighting);
            _camera.AddCommandBuffer(CameraEvent.AfterImageEffectsOpaque, _cmdBufferOpaque);
            _camera.AddCommandBuffer(CameraEvent.BeforeImageEffects, _cmdBuffer);
            _activeContext = new PostProcessRenderContext();
        }

        void ReleaseBuffers() {
            _camera.RemoveCommandBuffer(CameraEvent.BeforeReflections, _cmdBufferBeforeReflections);
            _camera.RemoveCommandBuffer(CameraEvent.BeforeLighting, _cmdBufferBeforeLighting);
            _camera.RemoveCommandBuffer(CameraEvent.AfterImageEffectsOpaque, _cmdBufferOpaque);
            _camera.RemoveCommandBuffer(CameraEvent.BeforeImageEffects, _cmdBuffer);
        }

        void OnPreCull() {
            // Builds the buffers here if they are missing, for example when _camera or the context
            // was never set; after a normal Awake this is skipped.
            if (_camera == null || _activeContext == null) {
                CreateBuffers();
            }

            // Starts each frame from an unjittered projection and records it as the non-jittered
            // matrix. RenderTXAA later applies jitter on top of it, and OnPostRender undoes that
            // jitter.
            _camera.ResetProjectionMatrix();
            _camera.nonJitteredProjectionMatrix = _camera.projectionMatrix;
            // Pins the shared viewport scale to 1 for every shader that reads it.
            Shader.SetGlobalFloat(ShaderIDs.RenderViewportScaleFactor, 1f);
            BuildCommandBuffers();
        }

        void OnPostRender() {
            // Only needed when temporal antialiasing jittered the projection this frame; otherwise
            // the matrix was already reset in OnPreCull.
            if (_activeContext.IsTemporalAntialiasingActive()) {
                _camera.ResetProjectionMatrix();
            }
        }

        void BuildCommandBuffers() {
            var context = _activeContext;

            // Reset clears the previous frame's values before every field is filled in again.
            context.Reset();
            context.camera = _camera;
            context.sourceFormat = _camera.allowHDR ? RuntimeUtilities.defaultHDRRenderTextureFormat : RenderTextureFormat.Default;
            context.isSceneView = context.camera.cameraType == CameraType.SceneView;
            context.resources = _resources;
            context.propertySheets = _propertySheetFactory;
            context.antialiasing = _antialiasingMode;
            context.temporalAntialiasing = _txaa;

            // Clearing first is required because the buffers stay attached to the camera; without
            // it each frame's commands would be appended to the last frame's.
            _cmdBufferBeforeReflections.Clear();
            _cmdBufferBeforeLighting.Clear();
            _cmdBufferOpaque.Clear();
            _cmdBuffer.Clear();

            // Depth flags are set before any recording, so the renderers can rely on the depth or
            // motion textures they request.
            SetCameraFlags(context);

            RenderOpaqueOnlyPfx(context);
            RenderPfx(context);
            // Runs after both buffers are recorded, so the next build hands out the same IDs
            // again.
            _targetPool.Reset();
        }

        /// <summary>
        /// Selects pass 1 of the copy material when true and pass 0 when false, in both initial
        /// copy blits.
        /// </summary>
        bool _stopNaN = true;

        /// <summary>
        /// Runs the BeforeTransparent list on _cmdBufferOpaque, which the camera executes after
        /// opaque image effects. It copies the camera target into a temporary texture, then renders
        /// the list from that copy back into the camera target.
        /// </summary>
        void RenderOpaqueOnlyPfx(PostProcessRenderContext context) {
            // Early exit
            if (!HasActiveEffects(PostProcessEvent.BeforeTransparent, context))
                return;

            // The uber sheet is fetched and cleared, so the effects in this list start without
            // keywords or properties left over from a previous frame.
            var uberSheet = context.propertySheets.Get(context.resources.shaders.uber);
            uberSheet.ClearKeywords();
            uberSheet.properties.Clear();
            context.uberSheet = uberSheet;

            var cameraTarget = new RenderTargetIdentifier(BuiltinRenderTextureType.CameraTarget);

            // Copying into a temporary texture gives the list a source that is distinct from its
            // destination, the camera target.
            var tempTarget = _targetPool.Get();
            var cmd = context.command = _cmdBufferOpaque;
            context.GetScreenSpaceTemporaryRT(cmd, tempTarget, 0, context.sourceFormat, RenderTextureReadWrite.Default, FilterMode.Bilinear);
            RenderTargetIdentifier dest = cameraTarget;
            RuntimeUtilities.BuiltinBlit(cmd, dest, tempTarget, RuntimeUtilities.copyStdMaterial, _stopNaN ? 1 : 0);

            context.source = tempTarget;
            context.destination = dest;
            RenderPfxList(
                _pfx[PostProcessEvent.BeforeTransparent],
                context, "OpaqueOnly"
            );

            cmd.ReleaseTemporaryRT(tempTarget);
        }

        /// <summary>
        /// Records the main chain on _cmdBuffer. After the copy, context.source is the copy and
        /// context.destination is the camera target. Each later stage reads the source, writes a
        /// new temporary, then makes that temporary the source and restores the destination.
        /// </summary>
        void RenderPfx(PostProcessRenderContext context) {
            var cameraTarget = new RenderTargetIdentifier(BuiltinRenderTextureType.CameraTarget);

            // target pingpong
            var tempTarget = _targetPool.Get();
            var cmd = context.command = _cmdBuffer;
            context.GetScreenSpaceTemporaryRT(cmd, tempTarget, 0, context.sourceFormat, RenderTextureReadWrite.sRGB);
            RenderTargetIdentifier dest = cameraTarget;
            RuntimeUtilities.BuiltinBlit(cmd, dest, tempTarget, RuntimeUtilities.copyStdMaterial, _stopNaN ? 1 : 0);

            context.source = tempTarget;
            context.destination = dest;

            // Trace with TXAA, BeforeStack and FXAA active and no AfterStack effects. TXAA writes
            // A and returns it. BeforeStack reads A, writes B, releases A and returns B. The uber
            // pass reads B, writes C, releases B and returns C. C passes AfterStack unchanged, and
            // the final pass reads C, writes the camera target and releases C.
            int releasableTarget = RELEASE_TARGET;

            releasableTarget = RenderTXAA(context, releasableTarget);

            // A separate final pass is needed when AfterStack effects must follow the uber pass or
            // when FXAA or supported SMAA must run last. Otherwise the uber pass itself writes the
            // camera target as the final pass.
            bool AAPassNeeded = HasActiveEffects(PostProcessEvent.AfterStack, context)
                || _antialiasingMode == PostProcessLayer.Antialiasing.FastApproximateAntialiasing
                || (_antialiasingMode == PostProcessLayer.Antialiasing.SubpixelMorphologicalAntialiasing && _smaa.IsSupported());

            releasableTarget = RenderEventPfx(PostProcessEvent.BeforeStack, context, "BeforeStack", releasableTarget);
            releasableTarget = RenderUnityStackPfx(context, !AAPassNeeded, releasableTarget);
            releasableTarget = RenderEventPfx(PostProcessEvent.AfterStack, context, "AfterStack", releasableTarget);

            if (AAPassNeeded) {
                RenderFinalPass(context, releasableTarget);
            }

            // Releases the initial copy; each stage's output is released by the stage that reads
            // it.
            cmd.ReleaseTemporaryRT(tempTarget);
        }


        /// <summary>
        /// Returns lastTarget untouched when temporal antialiasing is off. Otherwise it renders
        /// into a new temporary, makes that the next source, releases the previous stage's
        /// temporary and returns the new ID.
        /// </summary>
        int RenderTXAA(PostProcessRenderContext context, int lastTarget) {
            if (!context.IsTemporalAntialiasingActive())
                return lastTarget;

            // Applies this frame's jitter to the camera projection before the temporal pass
            // renders.
            _txaa.ConfigureJitteredProjectionMatrix(context);

            // Small hack to avoid breaking the current bunch of effects
            var finalDestination = context.destination;

            var tempTarget = _targetPool.Get();
            context.GetScreenSpaceTemporaryRT(context.command, tempTarget, 0, context.sourceFormat, RenderTextureReadWrite.Default, FilterMode.Bilinear);
            context.destination = tempTarget;

            _txaa.Render(context);

            context.source = tempTarget;
            context.destination = finalDestination;

            if (lastTarget > RELEASE_TARGET)
                context.command.ReleaseTemporaryRT(lastTarget);

            return tempTarget;
        }

        /// <summary>
        /// Same hand-off as RenderTXAA, but for one event's list; returns lastTarget unchanged when
        /// none of that event's effects is enabled and supported.
        /// </summary>
        int RenderEventPfx(PostProcessEvent evt, PostProcessRenderContext context, string marker, int lastTarget) {
            if (!HasActiveEffects(evt, context))
                return lastTarget;

            var cmd = context.command;

            // Small hack to avoid breaking the current bunch of effects
            var finalDestination = context.destination;

            var tempTarget = _targetPool.Get();
            context.GetScreenSpaceTemporaryRT(cmd, tempTarget, 0, context.sourceFormat, RenderTextureReadWrite.Default, FilterMode.Bilinear);
            context.destination = tempTarget;

            RenderPfxList(_pfx[evt], context, marker);

            context.source = tempTarget;
            context.destination = finalDestination;

            if (lastTarget > RELEASE_TARGET)
                cmd.ReleaseTemporaryRT(lastTarget);

            return tempTarget;
        }

        /// <summary>
        /// Renders the enabled and supported effects in list order, each one reading the previous
        /// one's output. Both callers check HasActiveEffects first, so at least one effect passes
        /// the filter. A single effect renders straight from source to destination with no extra
        /// textures.
        /// </summary>
        void RenderPfxList(IList<Pfx> pfx, PostProcessRenderContext context, string marker) {
            var cmd = context.command;

            cmd.BeginSample(marker);

            _activePfx.Clear();
            for (int i = 0; i < pfx.Count; i++) {
                Pfx item = pfx[i];
                if (item.Settings.IsEnabledAndSupported(context))
                    _activePfx.Add(item);
            }

            int count = _activePfx.Count;

            if (count == 1) {
                _activePfx[0].Renderer.Render(context);
            } else {
                // Example with three effects: _targets is [source, pingPong0, pingPong1,
                // destination]. Effect 0 writes pingPong0, effect 1 reads it and writes pingPong1,
                // and effect 2 writes the destination. With two effects the list is [source,
                // pingPong0, destination], and pingPong1 is never allocated.
                _targets.Clear();
                _targets.Add(context.source);

                int pingPong0 = _targetPool.Get();
                int pingPong1 = _targetPool.Get();

                // Intermediate slots alternate between the two textures. With four effects, the
                // third writes pingPong0 again, after the second has already read it.
                for (int i = 0; i < count - 1; i++)
                    _targets.Add(i % 2 == 0 ? pingPong0 : pingPong1);

                _targets.Add(context.destination);

                context.GetScreenSpaceTemporaryRT(cmd, pingPong0, 0, context.sourceFormat, RenderTextureReadWrite.Default, FilterMode.Bilinear);
                if (count > 2)
                    context.GetScreenSpaceTemporaryRT(cmd, pingPong1, 0, context.sourceFormat, RenderTextureReadWrite.Default, FilterMode.Bilinear);

                for (int i = 0; i < count; i++) {
                    context.source = _targets[i];
                    context.destination = _targets[i + 1];
                    _activePfx[i].Renderer.Render(context);
                }

                cmd.ReleaseTemporaryRT(pingPong0);
                if (count > 2)
                    cmd.ReleaseTemporaryRT(pingPong1);
            }

            cmd.EndSample(marker);
        }

        /// <summary>
        /// Runs the uber shader, first feeding it the MotionBlur output when that effect is active.
        /// With isFinalPass it blits straight into the current destination with FINALPASS and the
        /// context flip, and returns RELEASE_TARGET. Otherwise it writes a new temporary and
        /// returns its ID for the caller to release later. releaseTargetAfterUse is the previous
        /// stage's output, which is released once the blit has read it.
        /// </summary>
        int RenderUnityStackPfx(PostProcessRenderContext context, bool isFinalPass, int releaseTargetAfterUse = RELEASE_TARGET) {
            var uberSheet = context.propertySheets.Get(context.resources.shaders.uber);
            uberSheet.ClearKeywords();
            uberSheet.properties.Clear();
            // Binds white as the auto-exposure texture, since nothing in this chain writes one.
            uberSheet.properties.SetTexture(ShaderIDs.AutoExposureTex, RuntimeUtilities.whiteTexture);
            context.uberSheet = uberSheet;

            var cmd = context.command;
            cmd.BeginSample("UnityStack");

            int tempTarget = RELEASE_TARGET;
            var finalDestination = context.destination;

            if (!isFinalPass) {
                tempTarget = _targetPool.Get();
                context.GetScreenSpaceTemporaryRT(cmd, tempTarget, 0, context.sourceFormat, RenderTextureReadWrite.Default, FilterMode.Bilinear);
                context.destination = tempTarget;

                // With FXAA on and keepAlpha off, the uber pass stores luma in alpha for the FXAA
                // final pass to read.
                if (_antialiasingMode == PostProcessLayer.Antialiasing.FastApproximateAntialiasing && !_fxaa.keepAlpha)
                    uberSheet.properties.SetFloat(ShaderIDs.LumaInAlpha, 1f);
            }

            // If motion blur ran, context.source now points at its temporary output, which is
            // released after the uber blit has read it.
            int lastTarget = RenderUnityStackEffect<MotionBlur>(context, useTempTarget: true);

            if (isFinalPass) {
                uberSheet.EnableKeyword("FINALPASS");
                ApplyFlip(context, uberSheet.properties);
            } else {
                // Intermediate outputs get only the platform's default flip; the context flip is
                // applied where the camera target is written.
                ApplyDefaultFlip(uberSheet.properties);
            }

            RuntimeUtilities.BlitFullscreenTriangle(cmd, context.source, context.destination, uberSheet, 0, false);

            context.source = context.destination;
            context.destination = finalDestination;

            if (releaseTargetAfterUse > RELEASE_TARGET)
                cmd.ReleaseTemporaryRT(releaseTargetAfterUse);

            // Done with the previous target, release it if needed
            if (lastTarget > RELEASE_TARGET)
                cmd.ReleaseTemporaryRT(lastTarget);

            cmd.EndSample("UnityStack");

            return tempTarget;
        }

        /// <summary>
        /// Finds the first UnityStack entry whose settings type is exactly T (subclasses do not
        /// match) and renders it if it is enabled and supported. With useTempTarget it renders into
        /// a new temporary, makes that the source and returns its ID; in every other case it
        /// returns RELEASE_TARGET.
        /// </summary>
        int RenderUnityStackEffect<T>(PostProcessRenderContext context, bool useTempTarget = false)
            where T : PostProcessEffectSettings {
            Pfx target = null;

            var stack = _pfx[PostProcessEvent.UnityStack];
            for (int i = 0; i < stack.Count; i++) {
                var effect = stack[i];
                if (effect.Settings.GetType() == typeof(T)) {
                    target = effect;
                    break;
                }
            }

            if (target == null) {
                return RELEASE_TARGET;
            }

            if (!target.Settings.IsEnabledAndSupported(context))
                return RELEASE_TARGET;

            if (!useTempTarget) {
                target.Renderer.Render(context);
                return RELEASE_TARGET;
            }

            // Store the original target
            var finalDestination = context.destination;

            var tempTarget = _targetPool.Get();
            context.GetScreenSpaceTemporaryRT(context.command, tempTarget, 0, context.sourceFormat, RenderTextureReadWrite.Default, FilterMode.Bilinear);
            context.destination = tempTarget;

            target.Renderer.Render(context);

            context.source = tempTarget;
            context.destination = finalDestination;

            return tempTarget;
        }

        /// <summary>
        /// Applies the chosen antialiasing as the last blit into the destination, then releases its
        /// own temporary and the previous stage's. FXAA runs inside the final-pass shader through
        /// keywords. SMAA renders into a temporary first, and the blit then copies that temporary
        /// with the flip applied. When neither is active, the blit is a plain copy with the flip.
        /// </summary>
        void RenderFinalPass(PostProcessRenderContext context, int lastTarget) {
            var cmd = context.command;
            cmd.BeginSample("FinalPass");

            var finalPassSheet = context.propertySheets.Get(context.resources.shaders.finalPass);
            finalPassSheet.ClearKeywords();
            finalPassSheet.properties.Clear();
            context.uberSheet = finalPassSheet;

            int tempTarget = RELEASE_TARGET;

            if (_antialiasingMode == PostProcessLayer.Antialiasing.FastApproximateAntialiasing) {
                finalPassSheet.EnableKeyword(_fxaa.fastMode ? "FXAA_LOW" : "FXAA");

                if (_fxaa.keepAlpha)
                    finalPassSheet.EnableKeyword("FXAA_KEEP_ALPHA");
            } else if (_antialiasingMode == PostProcessLayer.Antialiasing.SubpixelMorphologicalAntialiasing && _smaa.IsSupported()) {
                var finalDestination = context.destination;

                tempTarget = _targetPool.Get();
                context.GetScreenSpaceTemporaryRT(context.command, tempTarget, 0, context.sourceFormat, RenderTextureReadWrite.Default, FilterMode.Bilinear);
                context.destination = tempTarget;

                _smaa.Render(context);

                context.source = tempTarget;
                context.destination = finalDestination;
            }

            ApplyFlip(context, finalPassSheet.properties);
            cmd.BlitFullscreenTriangle(context.source, context.destination, finalPassSheet, 0, false);

            if (tempTarget > RELEASE_TARGET)
                cmd.ReleaseTemporaryRT(tempTarget);

            if (lastTarget > RELEASE_TARGET)
                cmd.ReleaseTemporaryRT(lastTarget);

            cmd.EndSample("FinalPass");
        }

        /// <summary>
        /// ORs the depth texture modes needed by every enabled effect in all four lists, plus
        /// temporal antialiasing, into the camera's current mode. Flags set elsewhere are kept, and
        /// this code never clears any flag.
        /// </summary>
        void SetCameraFlags(PostProcessRenderContext context) {
            var state = context.camera.depthTextureMode;
            state |= GetCameraFlags(_profileInstance.BeforeTransparentPfx, context);
            state |= GetCameraFlags(_profileInstance.BeforeStackPfx, context);
            state |= GetCameraFlags(_profileInstance.UnityStackPfx, context);
            state |= GetCameraFlags(_profileInstance.AfterStackPfx, context);
            if (context.IsTemporalAntialiasingActive())
                state |= _txaa.GetCameraFlags();
            context.camera.depthTextureMode = state;
        }

        DepthTextureMode GetCameraFlags(IList<Pfx> pfx, PostProcessRenderContext context) {
            var flags = DepthTextureMode.None;
            for (int i = 0; i < pfx.Count; i++) {
                Pfx item = pfx[i];
                if (item.Settings.IsEnabledAndSupported(context)) {
                    flags |= item.Renderer.GetCameraFlags();
                }
            }
            return flags;
        }

        /// <summary>
        /// True as soon as one effect for evt is enabled and supported; false for an empty list or
        /// for an event missing from the lookup.
        /// </summary>
        bool HasActiveEffects(PostProcessEvent evt, PostProcessRenderContext context) {
            IList<Pfx> pfx;
            if (!_pfx.TryGetValue(evt, out pfx))
                return false;

            for (int i = 0; i < pfx.Count; i++) {
                Pfx item = pfx[i];
                if (item.Settings.IsEnabledAndSupported(context))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Uses the identity UV transform when the context asks for a flip outside the scene view;
        /// otherwise it falls back to the platform default.
        /// </summary>
        void ApplyFlip(PostProcessRenderContext context, MaterialPropertyBlock properties) {
            if (context.flip && !context.isSceneView) {
                properties.SetVector(ShaderIDs.UVTransform, new Vector4(1f, 1f, 0f, 0f));
            } else {
                ApplyDefaultFlip(properties);
            }
        }

        /// <summary>
        /// Scale is in xy and offset in zw. When UVs start at the top, (1, -1, 0, 1) maps v to 1 -
        /// v, so v = 0.2 samples 0.8; otherwise the transform is the identity.
        /// </summary>
        void ApplyDefaultFlip(MaterialPropertyBlock properties) {
            properties.SetVector(ShaderIDs.UVTransform, SystemInfo.graphicsUVStartsAtTop
                ? new Vector4(1f, -1f, 0f, 1f)
                : new Vector4(1f, 1f, 0f, 0f)
            );
        }

        bool IsPlaying() {
            return Application.isPlaying;
        }

        /// <summary>
        /// Scratch lists for RenderPfxList, cleared at the start of each call and reused across
        /// frames.
        /// </summary>
        List<Pfx> _activePfx = new List<Pfx>();
        List<RenderTargetIdentifier> _targets = new List<RenderTargetIdentifier>();
    }
}
