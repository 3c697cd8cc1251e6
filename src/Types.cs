using System.Runtime.InteropServices;

// Native types of the module, in the decompiled style: opaque blocks with their 32-bit sizes,
// reached by offset from Module1. Only the host's own structs have named fields.
namespace b
{
    internal class Progress
    {
        internal enum State
        {
            NotStarted,
            Started,
            Finished
        }
    }

    [StructLayout(LayoutKind.Sequential, Size = 4)]
    internal struct g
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
    internal struct n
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

    [StructLayout(LayoutKind.Sequential, Size = 12)]
    internal struct j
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
    internal struct v
    {
        [StructLayout(LayoutKind.Sequential, Size = 28)]
        internal struct _Node
        {
        }
    }

    [StructLayout(LayoutKind.Sequential, Size = 1)]
    internal struct m
    {
    }

    [StructLayout(LayoutKind.Sequential, Size = 12)]
    internal struct u
    {
    }

    [StructLayout(LayoutKind.Sequential, Size = 1)]
    internal struct x
    {
    }
}

[StructLayout(LayoutKind.Sequential, Size = 4)]
internal struct c
{
}

[StructLayout(LayoutKind.Sequential, Size = 4)]
internal struct p
{
}

[StructLayout(LayoutKind.Sequential, Size = 4)]
internal struct q
{
}

[StructLayout(LayoutKind.Sequential, Size = 4)]
internal struct s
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
