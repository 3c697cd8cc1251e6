using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using WG3000_COMM.Core;

internal partial class Module1
{
    /// <summary>
    /// Opens the device: its controller into the map, the shared queue on first use, the watching
    /// service into the handle block at 2168, the wait event and the event thread. An open device
    /// returns 0 at once; a watching that cannot start (bad address, port in use) returns -7.
    /// </summary>
    internal static unsafe int OpenMain(CMain* t, tagNAHPDeviceInfo* pDevInfo)
    {
        CAutoLock autoLock;
        Module1.EnterLock(&autoLock, (CCritSec*)((byte*)t + 8));
        try
        {
            if (*(int*)((byte*)t + 4) != 0)
            {
                return 0;
            }
            if (g_bQueue == 0)
            {
                Module1.CreateQueue();
                GCHandle queueHandle = (GCHandle)new IntPtr(*(int*)g_pQueue);
                queueHandle.Target = new Queue();
                g_bQueue = 1;
            }
            // The controller goes into the map once its watching has started, so a failed open
            // leaves the map as it was.
            std.map* map = (std.map*)((byte*)t + 32);
            wgMjController controller = new wgMjController(pDevInfo->dwSerialNo, new string(pDevInfo->szIP), pDevInfo->nPort);
            List<wgMjController> controllers = new List<wgMjController>();
            std.map.iterator it;
            std.map.iterator end;
            Module1.GetHeadIterator(map, &end);
            for (Module1.GetBeginIterator(map, &it); !Module1.IteratorEquals((std.map.const_iterator*)&it, (std.map.const_iterator*)&end); Module1.IteratorNext(&it))
            {
                controllers.Add(Module1.GetController((ControllerRoot*)((byte*)Module1.IteratorNode((std.map.const_iterator*)&it) + 16)));
            }
            if (!controllers.Exists(c => c.SerialNumber == controller.SerialNumber))
            {
                controllers.Add(controller);
            }
            wgWatchingService watchingService = new wgWatchingService();
            watchingService.RecordReceived += Module1.OnRecordReceived;
            if (!watchingService.StartWatch(controllers))
            {
                return -7;
            }
            std.pair value;
            *(uint*)&value = pDevInfo->dwSerialNo;
            IntPtr intPtr = (IntPtr)GCHandle.Alloc(controller);
            *(int*)((byte*)&value + 4) = intPtr.ToInt32();
            if (Module1.InsertUnique(map, &value) == 0)
            {
                ((GCHandle)intPtr).Free();
            }
            GCHandle watchingHandle = (GCHandle)new IntPtr(*(int*)(*(int*)((byte*)t + 2168)));
            watchingHandle.Target = watchingService;
            void* hWait = Module1.CreateEventA(null, 0, 0, null);
            *(void**)((byte*)t + 56) = hWait;
            *(void**)((byte*)t + 64) = pDevInfo->pfnEvent;
            *(void**)((byte*)t + 72) = pDevInfo->pUserContext;
            *(int*)((byte*)t + 44) = 1;
            IntPtr device = (IntPtr)t;
            Thread thread = new Thread(() => Module1.ThreadCallback((int*)((byte*)device + 44), hWait, (void*)device));
            *(int*)((byte*)t + 48) = ((IntPtr)GCHandle.Alloc(thread)).ToInt32();
            thread.Start();
            *(int*)((byte*)t + 4) = 1;
            return 0;
        }
        finally
        {
            Module1.ReleaseLock(&autoLock);
        }
    }

    /// <summary>
    /// The watching service's one record handler: every device's records go to the shared queue.
    /// </summary>
    internal static unsafe void OnRecordReceived(wgSwipeRecord record)
    {
        Queue queue = (Queue)((GCHandle)new IntPtr(*(int*)g_pQueue)).Target;
        lock (queue)
        {
            queue.Enqueue(record);
        }
    }

    /// <summary>
    /// The event thread's loop: takes the records queued now; one of this device's controllers is
    /// mapped and, when its reason gives an event, reported to the host; one of another device goes
    /// back on the queue.
    /// </summary>
    internal static unsafe void RunEventLoop(CMain* t, int* bRun, void* hWait)
    {
        std.map* map = (std.map*)((byte*)t + 32);
        Queue queue = (Queue)((GCHandle)new IntPtr(*(int*)g_pQueue)).Target;
        while (*bRun != 0)
        {
            Module1.WaitForSingleObject(hWait, 50u);
            object[] records;
            lock (queue)
            {
                records = queue.ToArray();
                queue.Clear();
            }
            foreach (wgSwipeRecord record in records)
            {
                uint serialNo = record.SerialNumber;
                std.map.iterator it;
                std.map.iterator end;
                Module1.FindKey(map, &it, &serialNo);
                if (Module1.IteratorEquals((std.map.const_iterator*)&it, (std.map.const_iterator*)Module1.GetHeadIterator(map, &end)))
                {
                    lock (queue)
                    {
                        queue.Enqueue(record);
                    }
                    continue;
                }
                int bPass;
                uint dwEventCode;
                if (Module1.MapReason(t, record.Reason, &bPass, &dwEventCode) == 1)
                {
                    _SYSTEMTIME time;
                    Module1.GetLocalTime(&time);
                    ((delegate* unmanaged[Stdcall]<void*, uint, int, uint, int, _SYSTEMTIME*, void*, void>)(*(void**)((byte*)t + 64)))(t, dwEventCode, bPass, record.CardNumber, record.Door, &time, *(void**)((byte*)t + 72));
                }
            }
        }
    }

    /// <summary>
    /// Closes the device: stops the event thread, then the watching service, closes the wait
    /// event and clears the open flag. A closed device returns -5.
    /// </summary>
    internal static unsafe int CloseMain(CMain* t)
    {
        CAutoLock autoLock;
        Module1.EnterLock(&autoLock, (CCritSec*)((byte*)t + 8));
        try
        {
            if (*(int*)((byte*)t + 4) == 0)
            {
                return -5;
            }
            *(int*)((byte*)t + 44) = 0;
            Module1.SetEvent(*(void**)((byte*)t + 56));
            GCHandle threadHandle = (GCHandle)new IntPtr(*(int*)((byte*)t + 48));
            ((Thread)threadHandle.Target).Join();
            threadHandle.Free();
            WatchingServiceRoot* watching = (WatchingServiceRoot*)(*(int*)((byte*)t + 2168));
            Module1.GetWatchingService(watching).StopWatch();
            GCHandle watchingHandle = (GCHandle)new IntPtr(*(int*)watching);
            watchingHandle.Target = null;
            Module1.CloseHandle(*(void**)((byte*)t + 56));
            *(int*)((byte*)t + 4) = 0;
            return 0;
        }
        finally
        {
            Module1.ReleaseLock(&autoLock);
        }
    }
}
