/*
 * Exercises the shared NetworkFrameData singleton through xunit facts: each fact resets the
 * instance with Fresh, feeds byte counts per code into the current slot, closes slots, and reads
 * back totals, used counts, view IDs, colours and saved JSON. The buffer holds 600 slots, and
 * CloseFrame advances lastPreviewedIndex, wrapping from 599 to 0. Facts that touch disk write
 * PackageCounter.json under the Analysis folder and delete it in finally blocks, so later facts
 * start without a saved file.
 */
using System.Collections.Generic;
using System.IO;
using Xunit;

public class NetworkFrameDataTests
{
    /// <summary>
    /// Nulls the singleton before reading it, so each fact gets a newly built instance rather than
    /// frames recorded by an earlier fact.
    /// </summary>
    static NetworkFrameData Fresh()
    {
        NetworkFrameData.Instance = null;
        return NetworkFrameData.Instance;
    }

    [Fact]
    public void RecordsBytesPerCodeAndClosesIntoTheNextSlot()
    {
        var frames = Fresh();
        Assert.Equal(600, frames.data.Length);
        frames.FeedCurrentFrame(200, 40);
        frames.CloseFrame();
        frames.FeedCurrentFrame(200, 8);
        Assert.Equal(1, frames.lastPreviewedIndex);
        Assert.Equal(40, frames.GetTotalBytesForFrame(0));
        Assert.Equal(8, frames.GetTotalBytesForFrame(1));
    }

    [Fact]
    public void ReadsAFrameWithACodeFedTwiceAddingUpInItsLastEvent()
    {
        var frames = Fresh();
        frames.FeedCurrentFrame(200, 40);
        // Two feeds of code 200 (40 and 24) must read back as 64, and with code 201's 10 the frame
        // totals 74 while still counting as a single used slot.
        frames.FeedCurrentFrame(200, 24);
        frames.FeedCurrentFrame(201, 10);
        Assert.Equal(64, frames.GetBytesForRaiseCode(0, 200));
        Assert.Equal(0, frames.GetBytesForRaiseCode(0, 202));
        Assert.Equal(74, frames.GetTotalBytesForFrame(0));
        Assert.Equal(1, frames.GetUsedCount());
    }

    [Fact]
    public void CloseFrameWrapsAt600AndEmptiesTheNextSlotWhichIsNotCountedAsUsed()
    {
        var frames = Fresh();
        frames.FeedCurrentFrame(200, 40);
        // Setting the index to 599 puts the second feed in the last slot, so closing it must wrap
        // to 0 and empty slot 0, leaving only slot 599 counted as used.
        frames.lastPreviewedIndex = 599;
        frames.FeedCurrentFrame(200, 8);
        frames.CloseFrame();
        Assert.Equal(0, frames.lastPreviewedIndex);
        Assert.Equal(0, frames.GetTotalBytesForFrame(0));
        Assert.Equal(1, frames.GetUsedCount());
    }

    [Fact]
    public void CountsTheViewIdsOfASerializeBatchAndSkipsWhatIsNotViewData()
    {
        var frames = Fresh();
        frames.FeedCurrentFrame(201, 120);
        // Of these four entries, one of them null, only two are expected to count as view IDs.
        frames.SetViewIdsForPhotonSerializeData(new List<object> { 98765, null, new object[] { 1001, 0.5f }, new List<object> { 2002 } }, 201);
        Assert.Equal(2, frames.GetViewIDCountForFrame(0));
    }

    [Fact]
    public void KeepsOneChartColourPerCode()
    {
        var frames = Fresh();
        Assert.Equal(frames.GetRenderColour(200), frames.GetRenderColour(200));
        Assert.NotEqual(frames.GetRenderColour(200), frames.GetRenderColour(201));
    }

    [Fact]
    public void SavesAndLoadsBackWithoutTheDictionaries()
    {
        var frames = Fresh();
        frames.FeedCurrentFrame(200, 40);
        frames.CloseFrame();
        var json = frames.GetJson();
        frames.SaveToDisk();
        var path = frames.DefaultDirectory() + "PackageCounter.json";
        try
        {
            var loaded = Fresh();
            loaded.LoadFromFile(path);
            Assert.Equal(1, loaded.lastPreviewedIndex);
            Assert.Equal(600, loaded.data.Length);
            // Loading from the file is expected to restore the index and the 600-slot length but
            // report no used slots.
            Assert.Equal(0, loaded.GetUsedCount());

            loaded = Fresh();
            loaded.LoadFromJson(json);
            Assert.Equal(1, loaded.lastPreviewedIndex);
            Assert.Equal(600, loaded.data.Length);
            // After a JSON load, feeding data again must mark exactly one slot as used.
            loaded.FeedCurrentFrame(200, 8);
            Assert.Equal(1, loaded.GetUsedCount());
        }
        finally
        {
            File.Delete(path);
        }
    }

    [Fact]
    public void InstanceLoadsTheFileInTheAnalysisFolderWhenThereIsOne()
    {
        var directory = Fresh().DefaultDirectory();
        Assert.EndsWith("/Analysis/", directory);
        Directory.CreateDirectory(directory);
        // Three empty frames and index 2 are enough for the next Instance read to pick this file
        // up.
        File.WriteAllText(directory + "PackageCounter.json", "{\"data\":[{},{},{}],\"lastPreviewedIndex\":2}");
        try
        {
            Assert.Equal(2, Fresh().lastPreviewedIndex);
        }
        finally
        {
            File.Delete(directory + "PackageCounter.json");
        }
    }

    [Fact]
    public void LoadFromFileOfAMissingFileKeepsTheBuffer()
    {
        var frames = Fresh();
        frames.FeedCurrentFrame(200, 40);
        frames.LoadFromFile("Missing.json");
        Assert.Equal(40, frames.GetTotalBytesForFrame(0));
    }

    [Fact]
    public void ClearEmptiesEveryFrameAndKeepsTheIndex()
    {
        var frames = Fresh();
        frames.FeedCurrentFrame(200, 40);
        frames.CloseFrame();
        frames.Clear();
        Assert.Equal(0, frames.GetUsedCount());
        Assert.Equal(1, frames.lastPreviewedIndex);
        frames.FeedCurrentFrame(200, 8);
        Assert.Equal(8, frames.GetTotalBytesForFrame(1));
    }
}
