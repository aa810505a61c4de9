/*
 * Builds the SignalController map plug-in the way the stub host does and drives it by hand. Start
 * writes a one-entry signalmanager.xml beside the plug-in's DLL, adds the sections, builds the
 * plug-in with a SignalPatchFactory, then raises ScenarioCreated. Tick places the train, advances
 * one second and reads a section's CurrentSignalIndex, which goes through whatever patch the
 * plug-in installed on that section. TextureManager.Handles is static and so shared across tests;
 * the section and location managers are fresh for each test, because xUnit creates a new instance
 * per test method.
 */
using AtsEx.Extensions.SignalPatch;
using AtsEx.PluginHost;
using AtsEx.PluginHost.Plugins;
using BveTypes.ClassWrappers;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Serialization;
using Xunit;
using Zbx1425.DXDynamicTexture;
using Configuration = TimedSignalController.SignalController.TimedSignalConfiguration;

namespace TimedSignalController.Tests
{
    //BveHostと同じようにプラグインを組み立てて動かす
    public class SignalControllerTests
    {
        /// <summary>
        /// Start writes signalmanager.xml here, and the SIGNAL model file signal.x is placed here,
        /// so any texture registered against that model is loaded from this folder too.
        /// </summary>
        static readonly string dllParentPath = Path.GetDirectoryName(typeof(SignalController).Assembly.Location);
        readonly SectionManager sectionManager = new SectionManager();
        readonly UserVehicleLocationManager locationManager = new UserVehicleLocationManager();
        SignalController plugin;

        /// <summary>
        /// Each int[] becomes one section. In the stub, entry i is the source aspect when the
        /// preceding train is i sections ahead, and a distance outside the array takes the last
        /// entry. The sections must exist before CreateScenario, because the scenario is handed
        /// over at that call.
        /// </summary>
        void Start(Configuration configuration, params int[][] sections)
        {
            // The file is overwritten on every call and holds a list with exactly one
            // configuration.
            using (StreamWriter writer = new StreamWriter(Path.Combine(dllParentPath, "signalmanager.xml")))
                new XmlSerializer(typeof(List<Configuration>)).Serialize(writer, new List<Configuration> { configuration });
            foreach (int[] signalIndexes in sections)
                sectionManager.Sections.Add(new Section(sectionManager, signalIndexes));
            BveHacker bveHacker = new BveHacker();
            plugin = new SignalController(new PluginBuilder { BveHacker = bveHacker, Extensions = new ExtensionSet { new SignalPatchFactory() } });
            Route route = new Route();
            // Route keys ignore case, so the structure name "Signal" used in the texture test also
            // finds this entry.
            route.StructureModels["SIGNAL"] = new Model(Path.Combine(dllParentPath, "signal.x"));
            bveHacker.CreateScenario(new Scenario { SectionManager = sectionManager, LocationManager = locationManager, Route = route });
        }

        //列車をlocationに置いて1秒進め、制御区間の現示を返す
        int Tick(double location, int sectionID = 1)
        {
            // The location is set outright, not added to, so repeated calls at 50 keep the train
            // standing still.
            locationManager.Location = location;
            plugin.Tick(TimeSpan.FromSeconds(1));
            return sectionManager.Sections[sectionID].CurrentSignalIndex;
        }

        /// <summary>
        /// Configurations here differ only in section, the two optional aspects and the structure
        /// and texture names; -1 and null are their defaults.
        /// </summary>
        static Configuration Timed(int sectionID, int priorAspect = -1, int prevSectionAspect = -1, string structure = null, string texture = null)
            => new Configuration(sectionID, 10, 100, 2, new List<int> { 0, 2 }, new List<int> { sectionID, 4 }, new List<int> { sectionID, 2 }, priorAspect, prevSectionAspect, structure, texture);

        [Fact]
        public void ShowsBeforeTimerAspectUntilTrainHasBeenInsideForSetValue()
        {
            int textures = TextureManager.Handles.Count;
            sectionManager.PreTrainSectionIndex = 3;
            Start(Timed(1), new[] { 0, 2, 4 }, new[] { 0, 2, 4 }, new[] { 0, 2, 4 });

            // With the preceding train at 3, section 1 is 2 ahead, so its stub source is
            // signalIndexes[2] = 4.
            Assert.Equal(new[] { 2, 2, 2 }, new[] { Tick(0), Tick(10), Tick(100) });
            Assert.Equal(new[] { 2, 2, 2, 4 }, new[] { Tick(50), Tick(50), Tick(50), Tick(50) });
            Assert.Equal(textures, TextureManager.Handles.Count);
        }

        [Fact]
        public void ShowsAspectForHowManySectionsAheadThePrecedingTrainIs()
        {
            // Each section here is {0}, so its stub source is always 0. Any other value must come
            // from the patch.
            Start(new Configuration(1, 10, 100, 2, new List<int> { 0, 1, 3 }, new List<int> { 1, 4 }, new List<int> { 1, 5 }, -1, -1), new[] { 0 }, new[] { 0 }, new[] { 0 });

            // Select is lazy, so each index is set just before its Tick while Assert.Equal
            // enumerates. Section 1 is then 5, 0, 1 and 2 ahead, and the expected 3, 0, 1, 3
            // follow the list 0, 1, 3, with 5 taking the last entry.
            Assert.Equal(new[] { 3, 0, 1, 3 }, new[] { 6, 1, 2, 3 }.Select(preTrain => { sectionManager.PreTrainSectionIndex = preTrain; return Tick(50); }));
        }

        [Fact]
        public void ShowsPriorAspectWhilePreviousSignalShowsPrevSectionAspect()
        {
            sectionManager.PreTrainSectionIndex = 3;
            // At index 3, section 1 is 2 ahead, giving signalIndexes[2] = 3. This equals the
            // prevSectionAspect passed to Timed.
            Start(Timed(2, 1, 3), new[] { 0 }, new[] { 0, 3, 3, 5 }, new[] { 0, 2 });

            Assert.Equal(1, Tick(0, 2));
            // Now section 1 gives 5, and section 2 is 2 ahead, which is out of its range, so it
            // takes its last entry, 2.
            sectionManager.PreTrainSectionIndex = 4;
            Assert.Equal(new[] { 2, 2, 2, 2 }, new[] { Tick(50, 2), Tick(50, 2), Tick(50, 2), Tick(50, 2) });
            sectionManager.PreTrainSectionIndex = 3;
            // Section 1 shows 3 again, but after the earlier ticks the expected aspect is 4, not
            // the prior aspect 1.
            Assert.Equal(4, Tick(50, 2));
        }

        [Fact]
        public void DrawsRedCountdownOnTextureWhileTimerRuns()
        {
            sectionManager.PreTrainSectionIndex = 3;
            Start(Timed(1, structure: "Signal", texture: "indicator.png"), new[] { 0 }, new[] { 0, 2 }, new[] { 0 });
            // Handles only grows, so the newest one belongs to this plug-in.
            TextureHandle texture = TextureManager.Handles.Last();

            Tick(50);
            Assert.True(HasRed(texture.Picture));
            // The stub's HasEnoughTimePassed uses wall-clock time since the last Update, not the
            // TimeSpan given to Tick, so real time must pass between draws.
            Thread.Sleep(150);
            Tick(50);
            Thread.Sleep(150);
            Tick(50);
            Assert.False(HasRed(texture.Picture));
            Assert.Equal(4, Tick(50));
        }

        /// <summary>
        /// A pixel counts as red when R &gt; 128 and G &lt; 64. Blue is not checked.
        /// </summary>
        static bool HasRed(Bitmap picture)
        {
            for (int x = 0; x < picture.Width; x++)
                for (int y = 0; y < picture.Height; y++)
                    if (picture.GetPixel(x, y).R > 128 && picture.GetPixel(x, y).G < 64)
                        return true;
            return false;
        }
    }
}
