/*
 * Tests the device handles that NAHP_Init hands out, through the module's global state and through
 * the ordered map each handle holds. The first test checks the handle and the global object
 * counter. The second checks that the shared queue outlives every handle but the last. The third
 * feeds keys into the handle's map with InsertUnique, then reads them back forwards and backwards
 * through the module's iterator functions. The Find helper turns a key lookup into a pointer to
 * that node's value.
 */
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Xunit;

public unsafe class DeviceHandleTests
{
    [Fact]
    public void InitGivesAHandleThatUnInitFrees()
    {
        // The counter is read first so the later checks are relative, and handles still open from
        // other tests don't matter.
        uint count = Module1.g_dwObjectCount;
        void* device = Module1.NAHP_Init();

        Assert.True(device != null);
        Assert.Equal(count + 1, Module1.g_dwObjectCount);
        Assert.Equal(0, Module1.NAHP_UnInit(device));
        Assert.Equal(count, Module1.g_dwObjectCount);
        // A null handle is rejected with -1 rather than 0.
        Assert.Equal(-1, Module1.NAHP_UnInit(null));
    }

    [Fact]
    public void TheSharedQueueLivesUntilTheLastHandleIsUninitialised()
    {
        void* first = Module1.NAHP_Init();
        void* second = Module1.NAHP_Init();
        // Opening a port on the first handle creates the shared queue, which the second handle
        // still holds after the first is released.
        Assert.Equal(0, DeviceEventTests.Open(first, DeviceEventTests.FreePort(), 1u));
        Assert.Equal(0, Module1.NAHP_UnInit(first));
        Assert.True(Module1.g_pQueue != null);

        Assert.Equal(0, Module1.NAHP_UnInit(second));
        Assert.True(Module1.g_pQueue == null);
        Assert.Equal(0, Module1.g_bQueue);
    }

    [Fact]
    public void TheMapKeepsUniqueKeysInOrder()
    {
        void* device = Module1.NAHP_Init();
        // The handle's map sits 32 bytes into the handle, and its element count sits 8 bytes into
        // the map.
        std.map* map = (std.map*)((byte*)device + 32);
        // Key 30 comes twice. The second time it is already present, so its string is tagged "
        // again". InsertUnique then returns 0 and the handle is freed, so the map keeps "value
        // 30".
        foreach (uint key in new uint[] { 50, 20, 80, 10, 30, 70, 90, 30 })
        {
            GCHandle handle = GCHandle.Alloc("value " + key + (Find(map, key) == null ? "" : " again"));
            std.pair value;
            *(uint*)&value = key;
            *(int*)((byte*)&value + 4) = ((System.IntPtr)handle).ToInt32();
            if (Module1.InsertUnique(map, &value) == 0)
            {
                handle.Free();
            }
        }

        std.map.iterator it;
        std.map.iterator end;
        Module1.GetHeadIterator(map, &end);
        List<uint> forward = new List<uint>();
        for (Module1.GetBeginIterator(map, &it); !Module1.IteratorEquals((std.map.const_iterator*)&it, (std.map.const_iterator*)&end); Module1.IteratorNext(&it))
        {
            forward.Add(*Module1.NodeKey(Module1.IteratorNode((std.map.const_iterator*)&it)));
        }
        List<uint> backward = new List<uint>();
        // The head iterator stands one past the last node. Each IteratorPrevious steps back and
        // returns the iterator, so the first key read is 90, and the loop stops after seven reads.
        for (Module1.GetHeadIterator(map, &it); backward.Count < 7; )
        {
            backward.Add(*Module1.NodeKey(Module1.IteratorNode((std.map.const_iterator*)Module1.IteratorPrevious(&it))));
        }
        Assert.Equal(new uint[] { 10, 20, 30, 50, 70, 80, 90 }, forward);
        Assert.Equal(new uint[] { 90, 80, 70, 50, 30, 20, 10 }, backward);
        Assert.Equal(7, *(int*)((byte*)map + 8));
        Assert.Equal("value 30", (string)((GCHandle)new System.IntPtr(*(int*)Find(map, 30))).Target);
        Assert.True(Find(map, 40) == null);
        Assert.Equal(0, Module1.NAHP_UnInit(device));
    }

    /// <summary>The value of the node with the key, or null at the end.</summary>
    private static int* Find(std.map* map, uint key)
    {
        std.map.iterator it;
        std.map.iterator end;
        Module1.FindKey(map, &it, &key);
        Module1.GetHeadIterator(map, &end);
        // The node's value starts 16 bytes into the node. A lookup that lands on the head iterator
        // means the key is absent.
        return Module1.IteratorEquals((std.map.const_iterator*)&it, (std.map.const_iterator*)&end) ? null : (int*)((byte*)Module1.IteratorNode((std.map.const_iterator*)&it) + 16);
    }
}
