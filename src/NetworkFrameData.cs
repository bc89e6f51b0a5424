/*
 * Records network traffic per frame in a 600-slot ring buffer, grouping byte counts under an
 * integer code, and saves or loads the buffer as JSON in a folder next to the project's Assets
 * directory. The shared Instance is created on first use: it allocates the buffer and tries to
 * load the default file. Callers then feed bytes into the current slot with FeedCurrentFrame, may
 * attach view IDs for the same code, and call CloseFrame to move to the next slot and clear it.
 * The query methods read any slot by index and treat a slot with no dictionary as empty.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

#pragma warning disable CS0618
[Serializable]
public class NetworkFrameData
{
    /// <summary>
    /// A struct, so reading a slot from the array yields a copy; only reference-typed fields such
    /// as the dictionary are shared with the stored slot.
    /// </summary>
    [Serializable]
    public struct NetworkedFrame
    {
        public Dictionary<int, List<NetEvent>> categoryToBytes;
    }

    /// <summary>
    /// A class, so an event fetched from a list is the stored object and changes to it persist
    /// without writing it back.
    /// </summary>
    public class NetEvent
    {
        public int byteCount;
        public List<int> viewIds;
    }

    private static NetworkFrameData _instance;

    private const int NUM_TRACKED_FRAMES = 600;

    private static readonly string FILE_NAME = "PackageCounter";

    private static readonly string SCRATCH_FILE_NAME = "TrackingRecentMessages";

    public NetworkedFrame[] data;

    /// <summary>
    /// Index of the slot currently being fed; CloseFrame keeps it in the range 0 to data.Length -
    /// 1.
    /// </summary>
    public int lastPreviewedIndex;

    /// <summary>
    /// Set by LoadDefaultPath; OpenDefaultFileLocation reads it, so it is null until
    /// LoadDefaultPath has run once.
    /// </summary>
    private static string SAVE_LOCATION;

    private static int scratchNumber;

    private const int ON_SERIALIZE_CODE = 201;

    public static NetworkFrameData Instance
    {
        get
        {
            // Create a new instance only if one does not already exist
            if (_instance == null)
            {
                _instance = new NetworkFrameData();

                // 600 frames
                _instance.data = new NetworkedFrame[NUM_TRACKED_FRAMES];

                // Load network frame data
                _instance.LoadDefaultPath();
            }

            // Return the single instance
            return _instance;
        }
        // Replaces the shared object without allocating a buffer or loading a file, so an assigned
        // value is used as it is.
        set { _instance = value; }
    }

    /// <summary>
    /// Advances the index and overwrites the slot it lands on, so after 600 closes the oldest frame
    /// is discarded; from index 599, (599 + 1) % 600 wraps the index to 0 and slot 0 is reset.
    /// </summary>
    public void CloseFrame()
    {
        // After closing, yields the next index
        _instance.lastPreviewedIndex = (lastPreviewedIndex + 1) % data.Length;

        // Reset the next frame to zero packets and fresh columns
        data[lastPreviewedIndex] = new NetworkedFrame
        {
            categoryToBytes = new Dictionary<int, List<NetEvent>>()
        };
    }

    /// <summary>
    /// Adds to the most recent event for the code, or starts one event for a code not yet seen in
    /// this frame; feeding code 5 with 10 and then 20 bytes leaves one event holding 30.
    /// </summary>
    public virtual void FeedCurrentFrame(int code, int bytes)
    {
        // Let's try count the number of bytes according to the code
        var currentFrame = data[lastPreviewedIndex];

        if (currentFrame.categoryToBytes == null)
        {
            currentFrame.categoryToBytes = new Dictionary<int, List<NetEvent>>();
            // currentFrame is a copy of the struct, so the new dictionary must be written back
            // into the array or it would be lost; later changes go through the shared dictionary
            // reference.
            data[lastPreviewedIndex] = currentFrame;
        }

        // Mutable dictionary
        if (currentFrame.categoryToBytes.TryGetValue(code, out var eventsForCode))
        {
            // Append number of bytes
            var lastEvent = eventsForCode[eventsForCode.Count - 1];

            lastEvent.byteCount += bytes;

            eventsForCode[eventsForCode.Count - 1] = lastEvent;
        }
        else
        {
            // if it the List does not exist then create a new one
            currentFrame.categoryToBytes.Add(code, new List<NetEvent>() {new NetEvent {byteCount = bytes}});
        }
    }

    public int GetTotalBytesForFrame(int index)
    {
        var networkedFrame = data[index];
        var categoryToBytes = networkedFrame.categoryToBytes;
        var total = 0;
        if (categoryToBytes == null)
        {
            return total;
        }

        foreach (var pair in categoryToBytes)
        {
            foreach (var netEvent in pair.Value)
            {
                total += netEvent.byteCount;
            }
        }

        return total;
    }

    /// <summary>
    /// Returns only the last event's count for the code, not a sum over its list, and 0 when the
    /// slot or the code is absent.
    /// </summary>
    public int GetBytesForRaiseCode(int index, int code)
    {
        var networkedFrame = data[index];
        var categoryToBytes = networkedFrame.categoryToBytes;
        if (categoryToBytes != null && categoryToBytes.TryGetValue(code, out var events))
        {
            return events[events.Count - 1].byteCount;
        }

        return 0;
    }

    public int GetViewIDCountForFrame(int index)
    {
        var networkedFrame = data[index];
        var categoryToBytes = networkedFrame.categoryToBytes;
        var total = 0;
        if (categoryToBytes == null)
        {
            return total;
        }

        foreach (var pair in categoryToBytes)
        {
            foreach (var netEvent in pair.Value)
            {
                if (netEvent.viewIds != null)
                {
                    total += netEvent.viewIds.Count;
                }
            }
        }

        return total;
    }

    /// <summary>
    /// Counts slots holding at least one code; a slot reset by CloseFrame but never fed counts as
    /// unused.
    /// </summary>
    public int GetUsedCount()
    {
        var total = 0;
        for (var i = 0; i < data.Length; i++)
        {
            if (data[i].categoryToBytes != null && data[i].categoryToBytes.Keys.Count > 0)
            {
                total++;
            }
        }

        return total;
    }

    public Color GetRenderColour(int code)
    {
        // Seeding with the code makes the same code produce the same three channel values on each
        // call, giving every code a stable colour.
        var rnd = new System.Random(code);
        byte[] bytes = new byte[3];

        // Next(0, 256) returns 0 to 255, so each cast to byte keeps its value.
        bytes[0] = (byte) rnd.Next(0, 256);
        bytes[1] = (byte) rnd.Next(0, 256);
        bytes[2] = (byte) rnd.Next(0, 256);
        return new Color32(bytes[0], bytes[1], bytes[2], 255);
    }

    public string GetJson()
    {
        return JsonUtility.ToJson(this);
    }

    public void SaveToDisk()
    {
        // CreateDirectory does nothing when the folder exists, so saving can be repeated.
        Directory.CreateDirectory(DefaultDirectory());
        File.WriteAllText(DefaultDirectory() + FILE_NAME + ".json", GetJson());
    }

    private void SaveScratchFileToDisk(string contents)
    {
        // The path is relative to the working directory, and the static counter numbers successive
        // files 0, 1, 2 and so on.
        File.WriteAllText(SCRATCH_FILE_NAME + scratchNumber.ToString() + ".json", contents);
        scratchNumber++;
    }

    public void OpenDefaultFileLocation()
    {
        LoadFromFile(SAVE_LOCATION);
    }

    public void LoadDefaultPath()
    {
        // For a dataPath ending in /Assets, this becomes the sibling folder
        // Analysis/PackageCounter.json; it must be set before OpenDefaultFileLocation reads it.
        SAVE_LOCATION = Application.dataPath.Replace("Assets", "Analysis") + "/" + FILE_NAME + ".json";
        OpenDefaultFileLocation();
    }

    public void LoadFromFile(string filePath)
    {
        // A missing file leaves the current buffer and index unchanged.
        if (File.Exists(filePath))
        {
            var contents = File.ReadAllText(filePath);
            var decoded = JsonUtility.FromJson<NetworkFrameData>(contents);

            data = decoded.data;
            lastPreviewedIndex = decoded.lastPreviewedIndex;
        }
    }

    public string DefaultDirectory()
    {
        return Application.dataPath.Replace("Assets", "Analysis") + "/";
    }

    public void LoadFromJson(string json)
    {
        var decoded = JsonUtility.FromJson<NetworkFrameData>(json);

        data = decoded.data;

        lastPreviewedIndex = decoded.lastPreviewedIndex;
    }

    public void Clear()
    {
        // lastPreviewedIndex is kept, so feeding continues at the same slot in the new empty
        // buffer.
        data = new NetworkedFrame[NUM_TRACKED_FRAMES];
    }

    public void SetViewIdsForPhotonSerializeData(List<object> updates, int code)
    {
        // The IDs go on the last event fed for the code in the current frame
        var events = data[lastPreviewedIndex].categoryToBytes[code];
        // The dictionary indexer above throws if the code was not fed in the current frame, so
        // FeedCurrentFrame must run first with the same code.
        var netEvent = events[events.Count - 1];
        if (netEvent.viewIds == null)
        {
            netEvent.viewIds = new List<int>();
        }

        foreach (var update in updates)
        {
            // Each view's data is a list whose first item is its view ID; other entries of the
            // batch, such as a timestamp or a level prefix, are not view data
            if (update is IList<object> viewData)
            {
                // The unboxing cast requires the first item to be a boxed int.
                netEvent.viewIds.Add((int) viewData[0]);
            }
        }
    }
}
#pragma warning restore CS0618
