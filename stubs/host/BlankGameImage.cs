// Stand-in for the game's mapped executable: a blank PE32+ image with headers, a code section of
// zeros and an exception directory with one empty entry. The game itself is not here, so every
// lookup the mod makes in this image misses.
using System.Runtime.InteropServices;

namespace EVROTEC.Host;

internal static unsafe class BlankGameImage
{
    private const int PeOffset = 0x80;
    private const int Size = 0x3000;

    /// <summary>Maps the blank image in process memory and returns its base.</summary>
    public static nuint Create()
    {
        byte* p = (byte*)NativeMemory.AlignedAlloc(Size, 0x1000);
        NativeMemory.Clear(p, Size);
        *(ushort*)p = 0x5A4D;                          // "MZ"
        *(int*)(p + 0x3C) = PeOffset;
        *(uint*)(p + PeOffset) = 0x00004550;           // "PE\0\0"
        byte* coff = p + PeOffset + 4;
        *(ushort*)coff = 0x8664;                       // x64
        *(ushort*)(coff + 2) = 2;                      // sections
        *(ushort*)(coff + 16) = 240;                   // optional header size
        *(ushort*)(coff + 18) = 0x22;                  // executable, large-address aware
        byte* opt = coff + 20;
        *(ushort*)opt = 0x020B;                        // PE32+
        *(uint*)(opt + 32) = 0x1000;                   // section alignment
        *(uint*)(opt + 36) = 0x200;                    // file alignment
        *(uint*)(opt + 56) = Size;                     // size of image
        *(uint*)(opt + 60) = 0x1000;                   // size of headers
        *(uint*)(opt + 108) = 16;                      // data directories
        *(uint*)(opt + 0x70 + 3 * 8) = 0x2000;         // exception directory
        *(uint*)(opt + 0x70 + 3 * 8 + 4) = 12;
        byte* sections = opt + 240;
        Section(sections, ".text", 0x1000, 0x60000020);  // code, execute, read
        Section(sections + 40, ".pdata", 0x2000, 0x40000040); // initialised data, read
        return (nuint)p;
    }

    private static void Section(byte* s, string name, uint rva, uint characteristics)
    {
        for (int i = 0; i < name.Length; i++)
            s[i] = (byte)name[i];
        *(uint*)(s + 8) = 0x1000;
        *(uint*)(s + 12) = rva;
        *(uint*)(s + 16) = 0x1000;
        *(uint*)(s + 20) = rva;
        *(uint*)(s + 36) = characteristics;
    }
}
