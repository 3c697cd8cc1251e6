using System;
using System.Runtime.InteropServices;

internal partial class Module1
{
    // Static variables of the device handles
    internal static uint g_dwObjectCount;

    internal static unsafe QueueRoot* g_pQueue;

    internal static int g_bQueue;

    /// <summary>
    /// CMain constructor. Layout: 0 initialised flag, 4 open flag, 8 the CCritSec (24 bytes),
    /// 32 the controller map (std.map, 12 bytes), 44 bRun, 48 the event thread's GC handle, 56 the
    /// wait event, 64 the host's pfnEvent, 72 its pUserContext (the last three pointer-sized, as
    /// they come from outside), 2168 the watching service's handle block (WatchingServiceRoot*).
    /// </summary>
    internal static unsafe CMain* ConstructMain(CMain* t)
    {
        *(int*)t = 0;
        *(int*)((byte*)t + 4) = 0;
        Module1.InitializeCriticalSection((_RTL_CRITICAL_SECTION*)((byte*)t + 8));
        std._Tree_nod._Node* head = (std._Tree_nod._Node*)Module1.@new(28u);
        *(int*)Module1.NodeLeft(head) = (int)head;
        *(int*)Module1.NodeParent(head) = (int)head;
        *(int*)Module1.NodeRight(head) = (int)head;
        *Module1.NodeColor(head) = 1;
        *Module1.NodeIsNil(head) = 1;
        *(int*)((byte*)t + 36) = (int)head;
        *(int*)((byte*)t + 40) = 0;
        g_dwObjectCount++;
        return t;
    }

    /// <summary>
    /// CMain destructor: frees the controller handles of the map, the map's nodes and head, then
    /// the lock.
    /// </summary>
    internal static unsafe void DestroyMain(CMain* t)
    {
        std.map* map = (std.map*)((byte*)t + 32);
        std.map.iterator it;
        std.map.iterator end;
        Module1.GetHeadIterator(map, &end);
        for (Module1.GetBeginIterator(map, &it); !Module1.IteratorEquals((std.map.const_iterator*)&it, (std.map.const_iterator*)&end); Module1.IteratorNext(&it))
        {
            IntPtr intPtr = new IntPtr(*(int*)((byte*)Module1.IteratorNode((std.map.const_iterator*)&it) + 16));
            GCHandle gcHandle = (GCHandle)intPtr;
            gcHandle.Free();
        }
        Module1.EraseSubtree(map, (std._Tree_nod._Node*)(*(int*)Module1.RootNode(map)));
        Module1.delete((void*)(*(int*)((byte*)map + 4)));
        Module1.DeleteCritSec((CCritSec*)((byte*)t + 8));
        g_dwObjectCount--;
    }

    internal static unsafe CAutoLock* EnterLock(CAutoLock* t, CCritSec* pCritSec)
    {
        *(int*)t = (int)pCritSec;
        Module1.EnterCriticalSection((_RTL_CRITICAL_SECTION*)pCritSec);
        return t;
    }

    /// <summary>
    /// The leftmost node sits in the head's left slot; an empty map begins at its head.
    /// </summary>
    internal static unsafe std.map.iterator* GetBeginIterator(std.map* t, std.map.iterator* result)
    {
        *(int*)((byte*)result + 4) = *(int*)Module1.NodeLeft((std._Tree_nod._Node*)(*(int*)((byte*)t + 4)));
        *(int*)result = (int)t;
        return result;
    }

    /// <summary>
    /// In-order successor: the leftmost node of the right subtree, else the first ancestor reached
    /// from its left. The end (the head) stays where it is.
    /// </summary>
    internal static unsafe void IteratorIncrement(std.map.const_iterator* t)
    {
        std._Tree_nod._Node* node = Module1.IteratorNode(t);
        if (*Module1.NodeIsNil(node) != 0)
        {
            return;
        }
        std._Tree_nod._Node* next = (std._Tree_nod._Node*)(*(int*)Module1.NodeRight(node));
        if (*Module1.NodeIsNil(next) == 0)
        {
            while (*Module1.NodeIsNil((std._Tree_nod._Node*)(*(int*)Module1.NodeLeft(next))) == 0)
            {
                next = (std._Tree_nod._Node*)(*(int*)Module1.NodeLeft(next));
            }
        }
        else
        {
            while (*Module1.NodeIsNil(next = (std._Tree_nod._Node*)(*(int*)Module1.NodeParent(node))) == 0 && node == (std._Tree_nod._Node*)(*(int*)Module1.NodeRight(next)))
            {
                node = next;
            }
        }
        *(int*)((byte*)t + 4) = (int)next;
    }

    /// <summary>
    /// In-order predecessor: from the end, the rightmost node; else the rightmost node of the left
    /// subtree, else the first ancestor reached from its right.
    /// </summary>
    internal static unsafe void IteratorDecrement(std.map.const_iterator* t)
    {
        std._Tree_nod._Node* node = Module1.IteratorNode(t);
        std._Tree_nod._Node* next;
        if (*Module1.NodeIsNil(node) != 0)
        {
            next = (std._Tree_nod._Node*)(*(int*)Module1.RightmostNode((std.map*)(*(int*)t)));
        }
        else if (*Module1.NodeIsNil(next = (std._Tree_nod._Node*)(*(int*)Module1.NodeLeft(node))) == 0)
        {
            while (*Module1.NodeIsNil((std._Tree_nod._Node*)(*(int*)Module1.NodeRight(next))) == 0)
            {
                next = (std._Tree_nod._Node*)(*(int*)Module1.NodeRight(next));
            }
        }
        else
        {
            while (*Module1.NodeIsNil(next = (std._Tree_nod._Node*)(*(int*)Module1.NodeParent(node))) == 0 && node == (std._Tree_nod._Node*)(*(int*)Module1.NodeLeft(next)))
            {
                node = next;
            }
        }
        *(int*)((byte*)t + 4) = (int)next;
    }

    /// <summary>
    /// Inserts a copy of _Val under its key unless the key is there already, in which case the map
    /// keeps its first value and 0 is returned. The tree is not rebalanced.
    /// </summary>
    internal static unsafe int InsertUnique(std.map* t, std.pair* _Val)
    {
        std._Tree_nod._Node* head = (std._Tree_nod._Node*)(*(int*)((byte*)t + 4));
        std._Tree_nod._Node* parent = head;
        std._Tree_nod._Node* node = (std._Tree_nod._Node*)(*(int*)Module1.RootNode(t));
        bool left = true;
        while (*Module1.NodeIsNil(node) == 0)
        {
            parent = node;
            if (Module1.KeyLess((std.less*)t, Module1.KeyOfValue(_Val), Module1.NodeKey(node)))
            {
                left = true;
                node = (std._Tree_nod._Node*)(*(int*)Module1.NodeLeft(node));
            }
            else if (Module1.KeyLess((std.less*)t, Module1.NodeKey(node), Module1.KeyOfValue(_Val)))
            {
                left = false;
                node = (std._Tree_nod._Node*)(*(int*)Module1.NodeRight(node));
            }
            else
            {
                return 0;
            }
        }
        node = (std._Tree_nod._Node*)Module1.@new(28u);
        *(int*)Module1.NodeLeft(node) = (int)head;
        *(int*)Module1.NodeParent(node) = (int)parent;
        *(int*)Module1.NodeRight(node) = (int)head;
        *(long*)Module1.NodeKey(node) = *(long*)_Val;
        *Module1.NodeColor(node) = 0;
        *Module1.NodeIsNil(node) = 0;
        if (parent == head)
        {
            *(int*)Module1.RootNode(t) = (int)node;
            *(int*)Module1.NodeLeft(head) = (int)node;
            *(int*)Module1.RightmostNode(t) = (int)node;
        }
        else if (left)
        {
            *(int*)Module1.NodeLeft(parent) = (int)node;
            if (parent == (std._Tree_nod._Node*)(*(int*)Module1.NodeLeft(head)))
            {
                *(int*)Module1.NodeLeft(head) = (int)node;
            }
        }
        else
        {
            *(int*)Module1.NodeRight(parent) = (int)node;
            if (parent == (std._Tree_nod._Node*)(*(int*)Module1.RightmostNode(t)))
            {
                *(int*)Module1.RightmostNode(t) = (int)node;
            }
        }
        *(int*)((byte*)t + 8) += 1;
        return 1;
    }

    /// <summary>
    /// The node whose key is _Keyval, or the end (the head) when there is none.
    /// </summary>
    internal static unsafe std.map.iterator* FindKey(std.map* t, std.map.iterator* result, uint* _Keyval)
    {
        Module1.GetHeadIterator(t, result);
        std._Tree_nod._Node* node = (std._Tree_nod._Node*)(*(int*)Module1.RootNode(t));
        while (*Module1.NodeIsNil(node) == 0)
        {
            if (Module1.KeyLess((std.less*)t, _Keyval, Module1.NodeKey(node)))
            {
                node = (std._Tree_nod._Node*)(*(int*)Module1.NodeLeft(node));
            }
            else if (Module1.KeyLess((std.less*)t, Module1.NodeKey(node), _Keyval))
            {
                node = (std._Tree_nod._Node*)(*(int*)Module1.NodeRight(node));
            }
            else
            {
                *(int*)((byte*)result + 4) = (int)node;
                break;
            }
        }
        return result;
    }
}
