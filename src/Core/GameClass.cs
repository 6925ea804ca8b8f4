using System;

namespace EVROTEC.Accessibility.Core
{
    // A class resolved from its RTTI name; addresses are computed from RVAs
    // against the loaded module image at each use.
    internal sealed class GameClass
    {
        private readonly uint _vftRva;

        internal GameClass(string name, uint vftRva, int slotCount, uint ctorRva, uint dtorRva)
        {
            Name = name;
            _vftRva = vftRva;
            SlotCount = slotCount;
            Ctor = ctorRva != 0 ? GameImage.ToVa(ctorRva) : 0;
            Dtor = dtorRva != 0 ? GameImage.ToVa(dtorRva) : 0;
        }

        public string Name { get; }

        public int SlotCount { get; }

        /// <summary>
        /// Computed on each read from the RVA and the current module base.
        /// </summary>
        public nuint Vftable
        {
            get { return GameImage.ToVa(_vftRva); }
        }

        // Zero for classes whose two vftable writers could not be separated
        // into constructor and destructor.
        public nuint Ctor { get; }

        public nuint Dtor { get; }

        /// <summary>
        /// Returns the pointer stored in the slot, read from the current image. This is not an
        /// address computed from an RVA.
        /// </summary>
        public nuint Virtual(int index)
        {
            if (index < 0 || index >= SlotCount)
            {
                Logger.Log("Resolver", "MISS " + Name + ": virtual slot " + index + " of " + SlotCount);
                return 0;
            }
            return (nuint)GameImage.ReadU64(_vftRva + (uint)(index * 8));
        }
    }
}
