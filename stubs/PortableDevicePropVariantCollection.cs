// Stand-in for the Windows Portable Devices variant collection (CLSID_PropVariantCollection),
// compiled in off Windows, where there is no COM: an ordered list in memory.
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Lanlevan;

[Guid("08a99e2f-6d6d-4b80-af5a-baf2bcbe4cb9")]
internal class PortableDevicePropVariantCollection : IPortableDevicePropVariantCollection
{
    private readonly List<PropVariant> items = new();

    public void GetCount(out uint count) => count = (uint)items.Count;
    public void GetAt(uint index, ref PropVariant v) => v = items[(int)index];
    public void Add(ref PropVariant v) => items.Add(v);
}
