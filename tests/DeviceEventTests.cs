/*
 * Drives the module through its exported calls: each test takes devices from NAHP_Init, opens them
 * on a free loopback port, sends datagrams in the form the listener parses and reads what the
 * event callback recorded. OnEvent appends to the shared Events list, and WaitForEvents waits on
 * it and empties it, so every test drains the events it causes before the next one reads. The user
 * context is a small number the callback prints as the device label.
 */
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Xunit;

public unsafe class DeviceEventTests
{
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate void EventCallback(void* hDevice, uint dwEventCode, int bPass, uint dwCardNo, int nDoor, _SYSTEMTIME* pTime, void* pUserContext);

    private static readonly List<string> Events = new List<string>();

    /// <summary>
    /// Kept in a static field so the delegate lives as long as the function pointer the module
    /// stores; a collected delegate would leave that pointer dangling.
    /// </summary>
    private static readonly EventCallback OnEvent = (hDevice, dwEventCode, bPass, dwCardNo, nDoor, pTime, pUserContext) =>
    {
        lock (Events)
        {
            Events.Add($"device {(long)pUserContext}: code {dwEventCode}, pass {bPass}, card {dwCardNo}, door {nDoor}, year {pTime->wYear}");
        }
    };

    [Fact]
    public void RecordsReachTheHostMappedUntilTheDeviceCloses()
    {
        int port = FreePort();
        void* device = Module1.NAHP_Init();
        Assert.Equal(0, Open(device, port, 223000123u, 1));

        // Reason 1 maps to code 1 and reason 6 to code 4; reason 2 maps to no event, and serial
        // 223000124 is not watched on this port, so its datagram is dropped; two events result.
        Send(port, "223000123 1 1 1234567", "223000123 2 1 5", "223000124 1 1 6", "223000123 6 2 7654321");
        string[] events = WaitForEvents(2);
        Assert.Equal(0, Module1.NAHP_Close(device));
        // The listener is closed by now, so this datagram yields no event, as the empty check
        // below confirms.
        Send(port, "223000123 1 1 7");
        Thread.Sleep(300);

        int year = System.DateTime.Now.Year;
        Assert.Equal(new[] { $"device 1: code 1, pass 1, card 1234567, door 1, year {year}", $"device 1: code 4, pass 0, card 7654321, door 2, year {year}" }, events);
        Assert.Empty(WaitForEvents(0));
        Module1.NAHP_UnInit(device);
    }

    [Fact]
    public void TwoOpenDevicesEachGetOnlyTheirOwnRecords()
    {
        int firstPort = FreePort();
        int secondPort = FreePort();
        void* first = Module1.NAHP_Init();
        void* second = Module1.NAHP_Init();
        Assert.Equal(0, Open(first, firstPort, 1001u, 1));
        Assert.Equal(0, Open(second, secondPort, 1002u, 2));

        Send(firstPort, "1001 1 1 11");
        Send(secondPort, "1002 6 2 22");
        // Both devices' records share one queue; each event thread puts back a record whose serial
        // is not in its own map, so each reaches its owner's callback in no fixed order, hence
        // Contains.
        string[] events = WaitForEvents(2);
        Module1.NAHP_UnInit(first);
        Module1.NAHP_UnInit(second);

        int year = System.DateTime.Now.Year;
        Assert.Contains($"device 1: code 1, pass 1, card 11, door 1, year {year}", events);
        Assert.Contains($"device 2: code 4, pass 0, card 22, door 2, year {year}", events);
        Assert.Equal(2, events.Length);
    }

    [Fact]
    public void OpenAndCloseReturnTheirCodes()
    {
        int port = FreePort();
        void* device = Module1.NAHP_Init();
        void* other = Module1.NAHP_Init();
        Assert.Equal(-1, Module1.NAHP_Open(null, null));
        Assert.Equal(-9, Module1.NAHP_Open(device, null));
        Assert.Equal(-5, Module1.NAHP_Close(device));
        // An address that does not parse makes StartWatch fail, so the open returns -7 and the
        // device stays closed.
        Assert.Equal(-7, Open(device, port, 1u, 0, "not an address"));
        Assert.Equal(0, Open(device, port, 1u));
        // An open device returns 0 at once, and the new port is not bound.
        Assert.Equal(0, Open(device, FreePort(), 1u));
        // The first device holds this port exclusively, so the second device's bind fails and
        // gives -7; once the first device closes, the same open succeeds.
        Assert.Equal(-7, Open(other, port, 2u));

        Assert.Equal(0, Module1.NAHP_Close(device));
        Assert.Equal(-5, Module1.NAHP_Close(device));
        Assert.Equal(0, Open(other, port, 2u));
        Module1.NAHP_UnInit(device);
        Module1.NAHP_UnInit(other);
    }

    [Fact]
    public void SendCommandChecksInOrderAndCarriesOutNoCommand()
    {
        void* device = Module1.NAHP_Init();
        tagNAHCommandInfo command = new tagNAHCommandInfo { dwVersion = 257, dwType = 1 };
        Assert.Equal(-1, Module1.NAHP_SendCommand(null, &command));
        // With a null command an unopened device gives -5 and an open one -11, so the open state
        // is checked before the command pointer.
        Assert.Equal(-5, Module1.NAHP_SendCommand(device, null));
        Assert.Equal(0, Open(device, FreePort(), 1u));
        Assert.Equal(-11, Module1.NAHP_SendCommand(device, null));

        List<int> codes = new List<int>();
        foreach (uint[] versionAndType in new[] { new uint[] { 256, 1 }, new uint[] { 257, 1 }, new uint[] { 257, 2 }, new uint[] { 257, 3 } })
        {
            command.dwVersion = versionAndType[0];
            command.dwType = versionAndType[1];
            codes.Add(Module1.NAHP_SendCommand(device, &command));
        }
        Module1.NAHP_UnInit(device);
        Assert.Equal(new[] { -3, -18, -18, -3 }, codes);
    }

    [Fact]
    public void MapReasonGrantsDeniesAndIgnores()
    {
        List<string> mapped = new List<string>();
        foreach (int reason in new[] { 1, 6, 23, 2, 99 })
        {
            int bPass = -1;
            uint dwEventCode = 0;
            // Reasons 1, 6 and 23 give 1 and an event; 2 and 99 give 0 and leave the outputs as
            // they were, so pass stays -1.
            int result = Module1.MapReason(null, reason, &bPass, &dwEventCode);
            mapped.Add($"{result}: code {dwEventCode}, pass {bPass}");
        }
        Assert.Equal(new[] { "1: code 1, pass 1", "1: code 4, pass 0", "1: code 14, pass 0", "0: code 0, pass -1", "0: code 0, pass -1" }, mapped);
    }

    internal static int Open(void* device, int port, uint serialNo, long context = 0, string ip = "127.0.0.1")
    {
        tagNAHPDeviceInfo info = new tagNAHPDeviceInfo { nPort = port, dwSerialNo = serialNo, pUserContext = (void*)context };
        for (int i = 0; i < ip.Length && i < 15; i++)
        {
            info.szIP[i] = (sbyte)ip[i];
        }
        info.pfnEvent = (void*)Marshal.GetFunctionPointerForDelegate(OnEvent);
        return Module1.NAHP_Open(device, &info);
    }

    internal static int FreePort()
    {
        using (UdpClient probe = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
        {
            return ((IPEndPoint)probe.Client.LocalEndPoint).Port;
        }
    }

    private static void Send(int port, params string[] records)
    {
        using (UdpClient sender = new UdpClient())
        {
            foreach (string record in records)
            {
                byte[] datagram = Encoding.ASCII.GetBytes(record);
                sender.Send(datagram, datagram.Length, new IPEndPoint(IPAddress.Loopback, port));
                Thread.Sleep(20);
            }
        }
    }

    /// <summary>Waits up to 3 s for count events, then takes all events seen so far.</summary>
    private static string[] WaitForEvents(int count)
    {
        for (int waited = 0; waited < 3000 && Events.Count < count; waited += 20)
        {
            Thread.Sleep(20);
        }
        // The extra pause lets any events past count arrive, so a stray event shows in this result
        // rather than in the next test's.
        Thread.Sleep(100);
        lock (Events)
        {
            string[] events = Events.ToArray();
            Events.Clear();
            return events;
        }
    }
}
