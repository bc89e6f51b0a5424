/*
 * Xunit tests that drive BeamPfxLayer and BeamPfxProfile through the stubs. CreateLayer sets the
 * layer's private fields the way a loaded scene would, then activates the camera so that Awake
 * runs. Each test renders a frame and reads back the text lines the command buffers recorded.
 * Blits parses the blit lines and Chain checks that they form one unbroken chain from the camera
 * target back to it. The expected strings name the materials that drew each step: Counting effects
 * draw with a material named after their settings, and the package passes draw with one named
 * after their field in PostProcessResources.Shaders.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using Beam.PostEffects;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.PostProcessing;
using Xunit;
using Antialiasing = UnityEngine.Rendering.PostProcessing.PostProcessLayer.Antialiasing;

/// <summary>
/// Registered before the stack; EffectMetadataIsReadByReflection checks these arguments.
/// </summary>
[PostProcess(typeof(CountingRenderer), PostProcessEvent.BeforeStack, "Tests/Counting")]
public class Counting : PostProcessEffectSettings
{
    /// <summary>
    /// The limits 0 and 2 are only read back as metadata; nothing clamps amount.
    /// </summary>
    [DisplayName("Amount"), Min(0f), Max(2f)]
    public float amount = 1f;

    /// <summary>
    /// range stays at 0 unless a test sets it; MinMax declares limits and does not apply them.
    /// </summary>
    [MinMax(0.1f, 0.9f)]
    public float range;
}

/// <summary>
/// Derives from Counting so TryGetSettings can show that a subclass does not match Counting.
/// </summary>
public sealed class CountingSubclass : Counting { }

/// <summary>Blits through a material named after its settings and counts its Init calls.</summary>
public sealed class CountingRenderer : PostProcessEffectRenderer<Counting>
{
    /// <summary>
    /// Public, so a test can read how many times Init ran on this renderer.
    /// </summary>
    public int inits;

    public override void Init() => inits++;

    /// <summary>
    /// DepthNormals differs from the flags motion blur and temporal antialiasing ask for, so a test
    /// can see the flags combined.
    /// </summary>
    public override DepthTextureMode GetCameraFlags() => DepthTextureMode.DepthNormals;

    /// <summary>
    /// Settings copied with Instantiate get "(Clone)" appended to their name. Removing it makes the
    /// blit show the name the test gave in Profile, for example "A".
    /// </summary>
    public override void Render(PostProcessRenderContext context) =>
        context.command.Blit(context.source, context.destination, new Material(new Shader { name = settings.name.Replace("(Clone)", "") }), 0);
}

/// <summary>Sees the camera's projection after the layer's OnPreCull.</summary>
public sealed class ProjectionProbe : MonoBehaviour
{
    public Matrix4x4 seen;

    /// <summary>
    /// Added after the layer, so the stub's Render calls this after the layer's OnPreCull, while
    /// the projection is still jittered for the frame.
    /// </summary>
    void OnPreCull() => seen = GetComponent<Camera>().projectionMatrix;
}

public class BeamPfxTests
{
    /// <summary>
    /// The name becomes the material name in the blit output, which is how tests tell effects
    /// apart.
    /// </summary>
    static Counting Effect(string name)
    {
        var settings = ScriptableObject.CreateInstance<Counting>();
        settings.name = name;
        return settings;
    }

    /// <summary>
    /// Each string lists effect names separated by spaces; an empty string adds none because empty
    /// entries are removed. The flag adds the package's motion blur to the Unity stack.
    /// </summary>
    static BeamPfxProfile Profile(string beforeTransparent, string beforeStack, bool motionBlur, string afterStack)
    {
        var profile = ScriptableObject.CreateInstance<BeamPfxProfile>();
        foreach (var (list, names) in new[] { (profile.BeforeTransparentPfx, beforeTransparent), (profile.BeforeStackPfx, beforeStack), (profile.AfterStackPfx, afterStack) })
            foreach (var name in names.Split(' ', System.StringSplitOptions.RemoveEmptyEntries))
                list.Add(new Pfx(Effect(name)));
        if (motionBlur)
            profile.UnityStackPfx.Add(new Pfx(ScriptableObject.CreateInstance<MotionBlur>()));
        return profile;
    }

    /// <summary>Sets the serialized fields as a loaded scene does, then activates the camera, which calls Awake.</summary>
    static (BeamPfxLayer layer, Camera camera) CreateLayer(BeamPfxProfile profile, Antialiasing mode = Antialiasing.None)
    {
        var resources = ScriptableObject.CreateInstance<PostProcessResources>();
        // Every shader field gets a shader named after the field, so the package passes show up in
        // blits as uber, finalPass, motionBlur and so on.
        foreach (var field in typeof(PostProcessResources.Shaders).GetFields())
            field.SetValue(resources.shaders, new Shader { name = field.Name });
        var cameraObject = new GameObject("Camera");
        // The object starts inactive so that Awake waits until the private fields and the mode are
        // set.
        cameraObject.SetActive(false);
        var layer = cameraObject.AddComponent<BeamPfxLayer>();
        Field(layer, "_resources").SetValue(layer, resources);
        Field(layer, "_profile").SetValue(layer, profile);
        layer.AntialiasingMode = mode;
        cameraObject.SetActive(true);
        return (layer, cameraObject.GetComponent<Camera>());
    }

    /// <summary>
    /// Returns null for a name the runtime type does not declare, and the caller's GetValue or
    /// SetValue then throws.
    /// </summary>
    static FieldInfo Field(object target, string name) => target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic);

    /// <summary>
    /// Takes the first buffer at that event and throws when the layer attached none there.
    /// </summary>
    static List<string> Commands(Camera camera, CameraEvent evt) => camera.GetCommandBuffers(evt)[0].commands;

    /// <summary>Each blit as source, destination and what drew it: the material, its keywords and +luma for luma in alpha.</summary>
    static List<(string source, string destination, string drawn)> Blits(List<string> commands) => commands
        .Select(line => Regex.Match(line, @"^Blit (\S+) -> (\S+) (\S+) pass \d+ \[([^\]]*)\] ?(.*)$")).Where(m => m.Success)
        .Select(m => (m.Groups[1].Value, m.Groups[2].Value, m.Groups[3].Value + (m.Groups[4].Value == "" ? "" : "[" + m.Groups[4].Value + "]")
            + (m.Groups[5].Value.Contains("_LumaInAlpha=1") ? "+luma" : ""))).ToList();

    /// <summary>The blits read the camera target, each reads what the one before wrote, and the last writes the camera target.</summary>
    static string Chain(List<string> commands)
    {
        // An empty stage has no blits, so the index below throws instead of passing.
        var blits = Blits(commands);
        Assert.Equal("CameraTarget", blits[0].source);
        Assert.Equal("CameraTarget", blits[^1].destination);
        for (var i = 1; i < blits.Count; i++)
            Assert.Equal(blits[i - 1].destination, blits[i].source);
        return string.Join(" ", blits.Select(b => b.drawn));
    }

    [Fact]
    public void AwakeCopiesTheProfileAndAttachesFourBuffers()
    {
        // The asset holds one effect; afterwards it must still hold exactly one, while the layer
        // works on its own copy with cloned settings.
        var asset = Profile("", "A", false, "");
        var (layer, camera) = CreateLayer(asset);
        Assert.NotSame(asset, layer.Profile);
        Assert.NotSame(asset.BeforeStackPfx[0].Settings, layer.Profile.BeforeStackPfx[0].Settings);
        Assert.Single(asset.BeforeStackPfx);
        Assert.Equal(4, camera.commandBufferCount);
        Assert.True(camera.forceIntoRenderTexture);
    }

    [Fact]
    public void AFrameRunsEveryStageInOrderAndOrsTheDepthFlags()
    {
        // O and P run in the opaque-effects buffer. B, the motion blur, uber, F and the final pass
        // run in the buffer before image effects, in that order.
        var (_, camera) = CreateLayer(Profile("O P", "B", true, "F"));
        camera.Render();
        Assert.Equal("CopyStd O P", Chain(Commands(camera, CameraEvent.AfterImageEffectsOpaque)));
        Assert.Equal("CopyStd B motionBlur uber F finalPass", Chain(Commands(camera, CameraEvent.BeforeImageEffects)));
        // Depth and MotionVectors come from motion blur, DepthNormals from Counting; all three
        // must be set together.
        Assert.Equal(DepthTextureMode.Depth | DepthTextureMode.DepthNormals | DepthTextureMode.MotionVectors, camera.depthTextureMode);
    }

    [Fact]
    public void SeveralEffectsInOneStagePingPongBetweenTwoTemporaries()
    {
        var (_, camera) = CreateLayer(Profile("", "A B C", false, ""));
        camera.Render();
        // Skips the first blit, the copy from the camera target, and takes the three effects A, B
        // and C.
        var blits = Blits(Commands(camera, CameraEvent.BeforeImageEffects)).Skip(1).Take(3).ToList();
        Assert.Equal("A B C", string.Join(" ", blits.Select(b => b.drawn)));
        Assert.Equal(blits[0].destination, blits[1].source);
        Assert.Equal(blits[1].destination, blits[2].source);
        // With three effects and two temporaries, A writes one and B the other. So A's source and
        // C's destination are different temporaries.
        Assert.NotEqual(blits[0].destination, blits[1].destination);
        Assert.NotEqual(blits[0].source, blits[2].destination);
    }

    [Theory]
    [InlineData(Antialiasing.None, false, false, "CopyStd B uber[FINALPASS]")]
    [InlineData(Antialiasing.FastApproximateAntialiasing, false, false, "CopyStd B uber+luma finalPass[FXAA]")]
    [InlineData(Antialiasing.FastApproximateAntialiasing, true, true, "CopyStd B uber finalPass[FXAA_LOW FXAA_KEEP_ALPHA]")]
    [InlineData(Antialiasing.SubpixelMorphologicalAntialiasing, false, false, "CopyStd B uber subpixelMorphologicalAntialiasing finalPass")]
    [InlineData(Antialiasing.TemporalAntialiasing, false, false, "CopyStd temporalAntialiasing B uber[FINALPASS]")]
    public void EachAntialiasingModeDrawsItsPasses(Antialiasing mode, bool fastMode, bool keepAlpha, string expected)
    {
        var (layer, camera) = CreateLayer(Profile("", "B", false, ""), mode);
        // _fxaa is a class instance, so setting its flags here changes what the layer uses in the
        // next frame.
        var fxaa = (FastApproximateAntialiasing) Field(layer, "_fxaa").GetValue(layer);
        fxaa.fastMode = fastMode;
        fxaa.keepAlpha = keepAlpha;
        camera.Render();
        Assert.Equal(expected, Chain(Commands(camera, CameraEvent.BeforeImageEffects)));
    }

    [Theory]
    [InlineData(Antialiasing.None)]
    [InlineData(Antialiasing.FastApproximateAntialiasing)]
    [InlineData(Antialiasing.SubpixelMorphologicalAntialiasing)]
    [InlineData(Antialiasing.TemporalAntialiasing)]
    public void EveryTemporaryGotIsReleased(Antialiasing mode)
    {
        // Several effects in each stage, some even and some odd in number, plus motion blur, so
        // every way of chaining temporaries is exercised.
        var (_, camera) = CreateLayer(Profile("O P Q", "A B C D", true, "E F"), mode);
        camera.Render();
        foreach (var evt in new[] { CameraEvent.AfterImageEffectsOpaque, CameraEvent.BeforeImageEffects })
        {
            var commands = Commands(camera, evt);
            // The second word of a GetTemporaryRT or ReleaseTemporaryRT line is the property name.
            // Both lists are sorted, so order does not matter but counts and duplicates must
            // match.
            var got = commands.Where(c => c.StartsWith("GetTemporaryRT")).Select(c => c.Split(' ')[1]).OrderBy(n => n);
            var released = commands.Where(c => c.StartsWith("ReleaseTemporaryRT")).Select(c => c.Split(' ')[1]).OrderBy(n => n);
            Assert.Equal(got, released);
        }
    }

    [Fact]
    public void TemporalAntialiasingJittersTheProjectionResetsItAfterTheFrameAndAddsItsDepthFlags()
    {
        var (layer, camera) = CreateLayer(Profile("", "", false, ""), Antialiasing.TemporalAntialiasing);
        var probe = layer.gameObject.AddComponent<ProjectionProbe>();
        // Set before the frame, so the assertion below shows the layer adds its flags without
        // clearing this one.
        camera.depthTextureMode = DepthTextureMode.DepthNormals;
        camera.Render();
        // During OnPreCull the projection must differ from the non-jittered one, and after
        // OnPostRender it must be back to it.
        Assert.NotEqual(camera.nonJitteredProjectionMatrix, probe.seen);
        Assert.Equal(camera.nonJitteredProjectionMatrix, camera.projectionMatrix);
        Assert.Equal(DepthTextureMode.Depth | DepthTextureMode.DepthNormals | DepthTextureMode.MotionVectors, camera.depthTextureMode);
    }

    [Fact]
    public void AssigningAProfileDestroysTheOldCopyAndRendersTheNewOne()
    {
        var (layer, camera) = CreateLayer(Profile("", "A", false, ""));
        var copy = layer.Profile;
        // The new profile holds only N, so neither A nor the old copy may appear in the frame.
        layer.Profile = Profile("", "", false, "N");
        camera.Render();
        Assert.True(copy == null);
        Assert.Equal("CopyStd uber N finalPass", Chain(Commands(camera, CameraEvent.BeforeImageEffects)));
    }

    [Fact]
    public void DestroyingTheLayerDetachesEveryBufferAndDestroysTheCopies()
    {
        var asset = Profile("", "A", false, "");
        var (layer, camera) = CreateLayer(asset);
        var copy = layer.Profile;
        // Keeps the cloned settings to check that destroying the layer destroys them while the
        // asset's settings stay intact.
        var clonedSettings = copy.BeforeStackPfx[0].Settings;
        Object.Destroy(layer);
        Assert.Equal(0, camera.commandBufferCount);
        Assert.True(copy == null);
        Assert.True(clonedSettings == null);
        Assert.False(asset.BeforeStackPfx[0].Settings == null);
    }

    [Fact]
    public void CopySettingsAppendsClones()
    {
        var source = Profile("O", "", false, "F");
        var profile = ScriptableObject.CreateInstance<BeamPfxProfile>();
        // Copying twice must append, so AfterStackPfx ends with two separate clones instead of
        // one.
        profile.CopySettings(source);
        profile.CopySettings(source);
        Assert.Equal(2, profile.AfterStackPfx.Count);
        Assert.NotSame(profile.AfterStackPfx[0].Settings, profile.AfterStackPfx[1].Settings);
        Assert.NotSame(source.BeforeTransparentPfx[0].Settings, profile.BeforeTransparentPfx[0].Settings);
        // Dispose destroys the clones only, so the source's settings must still compare as not
        // null.
        profile.Dispose();
        Assert.True(profile.BeforeTransparentPfx[0].Settings == null);
        Assert.False(source.BeforeTransparentPfx[0].Settings == null);
    }

    [Fact]
    public void TryGetSettingsFindsTheExactTypeInStageOrder()
    {
        // The subclass sits in an earlier stage but is skipped because its type is not exactly
        // Counting. "first" is found before "second" because BeforeStack comes before AfterStack.
        var profile = Profile("", "", true, "second");
        profile.BeforeTransparentPfx.Add(new Pfx(ScriptableObject.CreateInstance<CountingSubclass>()));
        profile.BeforeStackPfx.Add(new Pfx(Effect("first")));
        Assert.True(profile.TryGetSettings(out Counting found));
        Assert.Equal("first", found.name);
        // No effect has exactly the base type, so the call gives false and a null out value.
        Assert.False(profile.TryGetSettings(out PostProcessEffectSettings none));
        Assert.Null(none);
    }

    [Fact]
    public void PfxCreatesItsRendererOnceFromThePostProcessAttribute()
    {
        var settings = Effect("A");
        var pfx = new Pfx(settings);
        // Reading Renderer twice must give the same instance, built from the renderer type named
        // in the attribute, with Init run once and the settings handed in.
        var renderer = Assert.IsType<CountingRenderer>(pfx.Renderer);
        Assert.Same(renderer, pfx.Renderer);
        Assert.Equal(1, renderer.inits);
        Assert.Same(settings, renderer.settings);
    }

    [Fact]
    public void EffectMetadataIsReadByReflection()
    {
        var post = typeof(Counting).GetCustomAttribute<PostProcessAttribute>();
        // Counting does not pass allowInSceneView, so true is the default; MotionBlur passes
        // false.
        Assert.Equal((typeof(CountingRenderer), PostProcessEvent.BeforeStack, "Tests/Counting", true), (post.renderer, post.eventType, post.menuItem, post.allowInSceneView));
        Assert.False(typeof(MotionBlur).GetCustomAttribute<PostProcessAttribute>().allowInSceneView);
        var amount = typeof(Counting).GetField("amount");
        Assert.Equal("Amount", amount.GetCustomAttribute<DisplayNameAttribute>().displayName);
        Assert.Equal((0f, 2f), (amount.GetCustomAttribute<MinAttribute>().min, amount.GetCustomAttribute<MaxAttribute>().max));
        var range = typeof(Counting).GetField("range").GetCustomAttribute<MinMaxAttribute>();
        Assert.Equal((0.1f, 0.9f), (range.min, range.max));
    }
}
