// The example host: does the host's part and no more. It opens one device from its arguments,
// prints each event it is called with, and on end of input sends one command, closes the device
// and uninitialises it.
using System;
using System.Runtime.InteropServices;

internal static unsafe class Program
{
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate void EventCallback(void* hDevice, uint dwEventCode, int bPass, uint dwCardNo, int nDoor, _SYSTEMTIME* pTime, void* pUserContext);

    private static readonly EventCallback OnEvent = (hDevice, dwEventCode, bPass, dwCardNo, nDoor, pTime, pUserContext) =>
        Console.WriteLine($"event: code {dwEventCode}, pass {bPass}, card {dwCardNo}, door {nDoor}, at {pTime->wYear:D4}-{pTime->wMonth:D2}-{pTime->wDay:D2} {pTime->wHour:D2}:{pTime->wMinute:D2}:{pTime->wSecond:D2}");

    private static int Main(string[] args)
    {
        if (args.Length != 3)
        {
            Console.Error.WriteLine("usage: NahpHost.exe IP PORT SERIAL");
            return 2;
        }
        void* device = Module1.NAHP_Init();
        tagNAHPDeviceInfo info = new tagNAHPDeviceInfo { nPort = int.Parse(args[1]), dwSerialNo = uint.Parse(args[2]) };
        for (int i = 0; i < args[0].Length && i < 15; i++)
        {
            info.szIP[i] = (sbyte)args[0][i];
        }
        info.pfnEvent = (void*)Marshal.GetFunctionPointerForDelegate(OnEvent);
        int result = Module1.NAHP_Open(device, &info);
        Console.WriteLine($"open: {result}");
        if (result == 0)
        {
            while (Console.ReadLine() != null)
            {
            }
            tagNAHCommandInfo command = new tagNAHCommandInfo { dwSize = (uint)sizeof(tagNAHCommandInfo), dwVersion = 257, dwType = 1 };
            Console.WriteLine($"command: {Module1.NAHP_SendCommand(device, &command)}");
            Console.WriteLine($"close: {Module1.NAHP_Close(device)}");
        }
        Console.WriteLine($"uninit: {Module1.NAHP_UnInit(device)}");
        return result == 0 ? 0 : 1;
    }
}
