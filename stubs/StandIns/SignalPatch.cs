// Plain stand-in for AtsEX's SignalPatch extension (AtsEx.Extensions.SignalPatch), which patches BVE's signal code:
// from its creation on, the target section shows what the function returns for the index the host computed.
using BveTypes.ClassWrappers;
using System;

namespace AtsEx.Extensions.SignalPatch
{
    public interface ISignalPatchFactory
    {
        SignalPatch Patch(string name, SectionManager sectionManager, Section target, Func<int, int> converter);
    }

    public class SignalPatchFactory : ISignalPatchFactory
    {
        public SignalPatch Patch(string name, SectionManager sectionManager, Section target, Func<int, int> converter) => new SignalPatch(target, converter);
    }

    public class SignalPatch
    {
        internal SignalPatch(Section target, Func<int, int> converter) { target.Patch = converter; }
    }
}
