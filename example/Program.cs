// Does the engine's part for the scripts and no more: it creates the objects, sets the serialized
// fields as a loaded scene would, calls Awake, renders frames and destroys, printing what comes back.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Beam.PostEffects;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.PostProcessing;

// NetworkFrameData
var frames = NetworkFrameData.Instance;
// Three calls with two codes, code 200 twice, so the printed counts per code show what a repeated
// code gives.
frames.FeedCurrentFrame(200, 40);
frames.FeedCurrentFrame(200, 24);
frames.FeedCurrentFrame(201, 120);
// The list mixes a bare number, a null and two-element arrays, so one call meets each of these
// shapes.
frames.SetViewIdsForPhotonSerializeData(new List<object> { 123456, null, new object[] { 1001, 0.5f }, new object[] { 2002, 1f } }, 201);
// This is read before CloseFrame, so the loop below prints every index from this one up to where
// the index stands after the next feed, both ends included.
var first = frames.lastPreviewedIndex;
frames.CloseFrame();
frames.FeedCurrentFrame(202, 16);
for (var i = first; i <= frames.lastPreviewedIndex; i++)
    Console.WriteLine($"frame {i}: total {frames.GetTotalBytesForFrame(i)} bytes, code 200: {frames.GetBytesForRaiseCode(i, 200)}, code 201: {frames.GetBytesForRaiseCode(i, 201)}, view IDs: {frames.GetViewIDCountForFrame(i)}");
Console.WriteLine($"used frames: {frames.GetUsedCount()}; colour of 200: {frames.GetRenderColour(200)}, of 201: {frames.GetRenderColour(201)}");
frames.SaveToDisk();
// Reads the file back from the default directory. The JsonUtility stub writes no Dictionary field,
// so anything kept in one does not come back from the file.
frames.LoadFromFile(frames.DefaultDirectory() + "PackageCounter.json");
Console.WriteLine($"loaded from Analysis/PackageCounter.json: index {frames.lastPreviewedIndex}, used frames {frames.GetUsedCount()} (the engine's JSON leaves dictionaries out)");
// A round trip through GetJson without the disk, to set beside the load from the file.
frames.LoadFromJson(frames.GetJson());
Console.WriteLine($"loaded from JSON: index {frames.lastPreviewedIndex}; default directory: {frames.DefaultDirectory()}");
frames.Clear();
Console.WriteLine($"cleared: used frames {frames.GetUsedCount()}");

// BeamPfxLayer
var resources = ScriptableObject.CreateInstance<PostProcessResources>();
// Only five shaders of the set are given. The Tint renderer does not look here, because it draws
// with its own static shader.
resources.shaders = new PostProcessResources.Shaders
{
    uber = new Shader { name = "Uber" }, finalPass = new Shader { name = "FinalPass" }, motionBlur = new Shader { name = "MotionBlur" },
    temporalAntialiasing = new Shader { name = "TemporalAntialiasing" }, subpixelMorphologicalAntialiasing = new Shader { name = "SMAA" }
};
var profile = ScriptableObject.CreateInstance<BeamPfxProfile>();
// One effect before transparents, two before the stack and the package's motion blur inside the
// stack.
profile.BeforeTransparentPfx.Add(new Pfx(ScriptableObject.CreateInstance<Tint>()));
profile.BeforeStackPfx.Add(new Pfx(ScriptableObject.CreateInstance<Tint>()));
profile.BeforeStackPfx.Add(new Pfx(ScriptableObject.CreateInstance<Tint>()));
profile.UnityStackPfx.Add(new Pfx(ScriptableObject.CreateInstance<MotionBlur>()));
// Reads Tint's attributes back by reflection to print the metadata it declares.
var strength = typeof(Tint).GetField(nameof(Tint.strength));
Console.WriteLine($"Tint: {typeof(Tint).GetCustomAttribute<PostProcessAttribute>().menuItem}, strength shown as " +
    $"'{strength.GetCustomAttribute<DisplayNameAttribute>().displayName}' from {strength.GetCustomAttribute<MinAttribute>().min} to {strength.GetCustomAttribute<MaxAttribute>().max}");

var cameraObject = new GameObject("Main Camera");
// The object starts inactive because the stub's AddComponent calls Awake at once on an active
// object, which would run before the private fields below are set.
cameraObject.SetActive(false);
var layer = cameraObject.AddComponent<BeamPfxLayer>();
// Both fields are private, so reflection puts in the values a scene would have loaded.
SetField(layer, "_resources", resources);
SetField(layer, "_profile", profile);
// Activating the object calls Awake now, with the profile and resources already in place.
cameraObject.SetActive(true);
// Nothing here adds a camera, so this is one of the components AddComponent put on the object
// along with the layer.
var camera = cameraObject.GetComponent<Camera>();
Console.WriteLine($"after Awake: {camera.commandBufferCount} buffers on the camera");

foreach (var mode in new[] { PostProcessLayer.Antialiasing.None, PostProcessLayer.Antialiasing.FastApproximateAntialiasing,
             PostProcessLayer.Antialiasing.SubpixelMorphologicalAntialiasing, PostProcessLayer.Antialiasing.TemporalAntialiasing })
{
    // Each frame changes the mode on the same layer, so the printout shows what switching modes
    // between frames does.
    layer.AntialiasingMode = mode;
    // The stub's Render only calls OnPreCull and then OnPostRender on enabled scripts, so the
    // buffers hold just what the layer recorded.
    camera.Render();
    Console.WriteLine($"--- frame with {mode}, depth modes {camera.depthTextureMode}");
    // Walks every CameraEvent in enum order and prints each attached buffer with its recorded
    // lines indented beneath it.
    foreach (CameraEvent evt in Enum.GetValues(typeof(CameraEvent)))
        foreach (var buffer in camera.GetCommandBuffers(evt))
            Console.WriteLine($"{evt} '{buffer.name}': {buffer.commands.Count} commands" + string.Concat(buffer.commands.Select(line => "\n    " + line)));
}

var swapped = ScriptableObject.CreateInstance<BeamPfxProfile>();
swapped.AfterStackPfx.Add(new Pfx(ScriptableObject.CreateInstance<Tint>()));
// Keeps the copy the layer made in Awake, to check after the swap whether that copy was destroyed.
var copy = layer.Profile;
layer.Profile = swapped;
camera.Render();
// copy == null goes through Object's == operator, which is true for a destroyed object. The [0]
// expects a buffer at BeforeImageEffects; an empty array would throw.
Console.WriteLine($"--- new profile; old copy destroyed: {copy == null}\n    " + string.Join("\n    ", camera.GetCommandBuffers(CameraEvent.BeforeImageEffects)[0].commands));

// The stub's Destroy acts at once and calls OnDestroy on the awoken layer, so the count printed
// next is already final.
UnityEngine.Object.Destroy(layer);
Console.WriteLine($"layer destroyed: {camera.commandBufferCount} buffers on the camera");

// GetField finds only a field declared on the target's runtime type. With a wrong name it returns
// null and SetValue throws NullReferenceException.
static void SetField(object target, string name, object value) =>
    target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).SetValue(target, value);

/// <summary>A small custom effect: tints the image by a strength within a range.</summary>
[PostProcess(typeof(TintRenderer), PostProcessEvent.BeforeStack, "Custom/Tint")]
public sealed class Tint : PostProcessEffectSettings
{
    /// <summary>
    /// The example above prints these attributes. They are metadata only, and nothing in Tint
    /// clamps strength.
    /// </summary>
    [DisplayName("Strength"), Min(0f), Max(1f)]
    public float strength = 0.5f;

    [MinMax(0f, 1f)]
    public float range = 1f;
}

public sealed class TintRenderer : PostProcessEffectRenderer<Tint>
{
    /// <summary>
    /// One shader object is shared by every TintRenderer instance.
    /// </summary>
    static readonly Shader s_Shader = new Shader { name = "Tint" };
    static readonly int s_Strength = Shader.PropertyToID("_Strength");

    public override DepthTextureMode GetCameraFlags() => DepthTextureMode.Depth;

    public override void Render(PostProcessRenderContext context)
    {
        var sheet = context.propertySheets.Get(s_Shader);
        // With the defaults, 0.5 times 1 gives 0.5. A range of 0 sends 0 whatever the strength.
        sheet.properties.SetFloat(s_Strength, settings.strength * settings.range);
        // Draws with pass 0 from this effect's source to its destination, its own step in the
        // chain the layer hands it.
        context.command.BlitFullscreenTriangle(context.source, context.destination, sheet, 0);
    }
}
