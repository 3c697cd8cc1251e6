/*
 * Gives each native block the module touches a C# type whose Size is its byte count, so a local
 * such as an iterator reserves the right room and a pointer to it is typed. A size must cover the
 * furthest offset used in it: CMain's 2576 bytes reach past the handle-block slot at 2168.
 */
using System.Runtime.InteropServices;

// Native types of the module: opaque blocks with their 32-bit sizes, reached by offset from
// Module1. Only the host's own structs have named fields.
namespace CrtImplementationDetails
{
    internal class Progress
    {
        /// <summary>
        /// InitializeModuleParts sets a part's state to Started before its work and to Finished
        /// after it, so a state left at Started shows the part a load stopped in.
        /// </summary>
        internal enum State
        {
            NotStarted,
            Started,
            Finished
        }
    }

    [StructLayout(LayoutKind.Sequential, Size = 4)]
    internal struct DomainHandleRoot
    {
    }

    [StructLayout(LayoutKind.Sequential, Size = 4)]
    internal struct LanguageSupport
    {
    }

    internal class ThisModule
    {
    }
}

namespace std
{
    [StructLayout(LayoutKind.Sequential, Size = 28)]
    internal struct basic_string
    {
    }

    [StructLayout(LayoutKind.Sequential, Size = 12)]
    internal struct exception
    {
    }

    [StructLayout(LayoutKind.Sequential, Size = 40)]
    internal struct logic_error
    {
    }

    /// <summary>
    /// Offset 0 serves as the key comparator (the map pointer is cast to less*), 4 holds the head
    /// node and 8 the count that InsertUnique raises.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Size = 12)]
    internal struct map
    {
        [StructLayout(LayoutKind.Sequential, Size = 8)]
        internal struct iterator
        {
        }

        [StructLayout(LayoutKind.Sequential, Size = 8)]
        internal struct const_iterator
        {
        }
    }

    [StructLayout(LayoutKind.Sequential, Size = 12)]
    internal struct _Tree_nod
    {
        /// <summary>
        /// Holds the left, parent and right links, the copied 8-byte pair, a colour and a nil flag;
        /// the controller's GC handle sits at offset 16, where OpenMain and DestroyMain read it.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Size = 28)]
        internal struct _Node
        {
        }
    }

    [StructLayout(LayoutKind.Sequential, Size = 1)]
    internal struct less
    {
    }

    [StructLayout(LayoutKind.Sequential, Size = 12)]
    internal struct pair
    {
    }

    [StructLayout(LayoutKind.Sequential, Size = 1)]
    internal struct allocator
    {
    }
}

[StructLayout(LayoutKind.Sequential, Size = 4)]
internal struct MessageRoot
{
}

[StructLayout(LayoutKind.Sequential, Size = 4)]
internal struct WatchingServiceRoot
{
}

[StructLayout(LayoutKind.Sequential, Size = 4)]
internal struct QueueRoot
{
}

[StructLayout(LayoutKind.Sequential, Size = 4)]
internal struct ControllerRoot
{
}

[StructLayout(LayoutKind.Sequential, Size = 2576)]
internal struct CMain
{
}

[StructLayout(LayoutKind.Sequential, Size = 24)]
internal struct CCritSec
{
}

[StructLayout(LayoutKind.Sequential, Size = 4)]
internal struct CAutoLock
{
}

[StructLayout(LayoutKind.Sequential, Size = 24)]
internal struct _RTL_CRITICAL_SECTION
{
}

[StructLayout(LayoutKind.Sequential, Size = 12)]
internal struct _SECURITY_ATTRIBUTES
{
}

[StructLayout(LayoutKind.Sequential, Size = 8)]
internal struct _EXCEPTION_POINTERS
{
}

[StructLayout(LayoutKind.Sequential, Size = 16)]
internal struct _s__ThrowInfo
{
}

internal enum __enative_startup_state
{
    __uninitialized,
    __initializing,
    __initialized
}

/// <summary>
/// What the host fills in for NAHP_Open. pfnEvent, a
/// void (stdcall*)(void* hDevice, uint dwEventCode, int bPass, uint dwCardNo, int nDoor, _SYSTEMTIME* pTime, void* pUserContext),
/// is called once for each event of the device.
/// </summary>
internal unsafe struct tagNAHPDeviceInfo
{
    /// <summary>
    /// Hosts copy at most 15 characters, so the last byte keeps the zero that ends the string
    /// OpenMain reads.
    /// </summary>
    public fixed sbyte szIP[16];
    public int nPort;
    public uint dwSerialNo;
    public void* pfnEvent;
    public void* pUserContext;
}

internal struct tagNAHCommandInfo
{
    public uint dwSize;
    public uint dwVersion;
    public uint dwType;
}

/// <summary>
/// RunEventLoop fills this with GetLocalTime as it handles a record, so the time is when the event
/// is reported, not when the datagram came.
/// </summary>
internal struct _SYSTEMTIME
{
    public ushort wYear;
    public ushort wMonth;
    public ushort wDayOfWeek;
    public ushort wDay;
    public ushort wHour;
    public ushort wMinute;
    public ushort wSecond;
    public ushort wMilliseconds;
}
