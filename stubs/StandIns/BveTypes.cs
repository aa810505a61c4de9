// Plain stand-in for BveTypes (the wrappers of BVE Trainsim's own classes): the scenario the host builds and hands to the plug-in.
using System;
using System.Collections.Generic;

namespace BveTypes.ClassWrappers
{
    public class Scenario
    {
        public SectionManager SectionManager { get; set; }
        public UserVehicleLocationManager LocationManager { get; set; }
        public Route Route { get; set; }
    }

    public class SectionManager
    {
        public List<Section> Sections { get; } = new List<Section>();
        public int PreTrainSectionIndex { get; set; } //先行列車のいる閉塞
    }

    public class Section
    {
        private readonly SectionManager sectionManager;
        private readonly int[] signalIndexes; //マップのSection.Beginと同じく、先行列車までの閉塞数ごとの現示
        internal Func<int, int> Patch;

        public Section(SectionManager sectionManager, params int[] signalIndexes)
        {
            this.sectionManager = sectionManager;
            this.signalIndexes = signalIndexes;
        }

        public int CurrentSignalIndex
        {
            get
            {
                int ahead = sectionManager.PreTrainSectionIndex - sectionManager.Sections.IndexOf(this);
                int source = signalIndexes[ahead < 0 || ahead >= signalIndexes.Length ? signalIndexes.Length - 1 : ahead];
                return Patch == null ? source : Patch(source);
            }
        }
    }

    public class UserVehicleLocationManager
    {
        public double Location { get; set; }
    }

    public class Route
    {
        public Dictionary<string, Model> StructureModels { get; } = new Dictionary<string, Model>(StringComparer.OrdinalIgnoreCase);
    }

    public class Model
    {
        public Model(string fileName) { FileName = fileName; }
        public string FileName { get; }
    }
}

namespace BveTypes.ClassWrappers.Extensions
{
    internal class NamespaceMarker { }
}
