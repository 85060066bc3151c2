using System;
using System.Runtime.InteropServices;

namespace Lanlevan;

/// <summary>
/// Field order and sequential layout must match the native key (a GUID then a 32-bit id), since it
/// is passed by reference into COM calls.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
internal struct PropertyKey
{
    public Guid fmtid;
    public uint pid;
    public PropertyKey(Guid g, uint p) { fmtid = g; pid = p; }
}

/// Typed raw COM for the portable device stack. No reflection, no dynamic.
internal static class Wpd
{
    /// <summary>
    /// Command ids used with the MTP extension category; each is paired with CommandCategory set to
    /// MTPX in PtpDevice.Command.
    /// </summary>
    public const uint CMD_NO_DATA   = 12;
    public const uint CMD_READ      = 13;
    public const uint CMD_READ_DATA = 15;
    public const uint CMD_END       = 17;

    public static readonly Guid CLSID_PortableDeviceManager = new("0af10cec-2ecd-4b92-9581-34f6ae0637f3");
    public static readonly Guid CLSID_PortableDevice        = new("728a21c5-3d9e-48d7-9810-864848f0f404");
    public static readonly Guid CLSID_Values                = new("0c15d503-d017-47ce-9016-7b3f978721cc");
    public static readonly Guid CLSID_PropVariantCollection = new("08a99e2f-6d6d-4b80-af5a-baf2bcbe4cb9");

    private static readonly Guid COMMON = new("f0422a9c-5dc8-4440-b5bd-5df28835658a");
    public static PropertyKey CommandCategory = new(COMMON, 1001);
    public static PropertyKey CommandId       = new(COMMON, 1002);
    public static PropertyKey HResult         = new(COMMON, 1003);

    private static readonly Guid CLIENT = new("204d9f0c-2292-4080-9f42-40664e70f859");
    public static PropertyKey ClientName = new(CLIENT, 2);
    public static PropertyKey ClientQos  = new(CLIENT, 8);

    /// <summary>
    /// Not readonly because SetGuidValue takes it by ref; assigning it would change the category of
    /// every later command.
    /// </summary>
    public static Guid MTPX = new("4d545058-1a2e-4106-a357-771e0819fc56");
    public static PropertyKey OpCode      = new(MTPX, 1001);
    public static PropertyKey OpParams    = new(MTPX, 1002);
    public static PropertyKey RespCode    = new(MTPX, 1003);
    public static PropertyKey Context     = new(MTPX, 1006);
    public static PropertyKey TotalSize   = new(MTPX, 1007);
    public static PropertyKey BytesToRead = new(MTPX, 1008);
    public static PropertyKey BytesRead   = new(MTPX, 1009);
    public static PropertyKey Data        = new(MTPX, 1012);

    /// <summary>
    /// Throws if the CLSID is not registered; the cast fails if the object does not expose T.
    /// Where the system has no class for it (no COM off Windows), this program's class with that GUID serves.
    /// </summary>
    public static T Create<T>(Guid clsid) =>
        (T)Activator.CreateInstance(Type.GetTypeFromCLSID(clsid)
            ?? Array.Find(typeof(Wpd).Assembly.GetTypes(), t => t.GUID == clsid)!)!;

    public static IPortableDeviceValues Values() => Create<IPortableDeviceValues>(CLSID_Values);
}
