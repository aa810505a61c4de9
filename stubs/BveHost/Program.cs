// Plain stand-in for BVE Trainsim running AtsEX: loads a map plug-in as AtsEX does, builds the scenario from the arguments,
// then moves the player's train from 0 and calls Tick in real time, printing every section's signal each second.
// Usage: BveHost <plug-in DLL> <signal indexes of each section: 0,2,4/0,2,4/...> <preceding train's section> <speed km/h> <seconds> [KEY=model file ...]
using AtsEx.Extensions.SignalPatch;
using AtsEx.PluginHost;
using AtsEx.PluginHost.Plugins;
using BveTypes.ClassWrappers;
using System;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Zbx1425.DXDynamicTexture;

namespace BveHost
{
    static class Program
    {
        static void Main(string[] args)
        {
            Type pluginType = Assembly.LoadFrom(args[0]).GetTypes().First(type => type.GetCustomAttribute<PluginTypeAttribute>()?.PluginType == PluginType.MapPlugin);
            BveHacker bveHacker = new BveHacker();
            AssemblyPluginBase plugin = (AssemblyPluginBase)Activator.CreateInstance(pluginType, new PluginBuilder { BveHacker = bveHacker, Extensions = new ExtensionSet { new SignalPatchFactory() } });

            SectionManager sectionManager = new SectionManager { PreTrainSectionIndex = int.Parse(args[2]) };
            foreach (string signalIndexes in args[1].Split('/'))
                sectionManager.Sections.Add(new Section(sectionManager, signalIndexes.Split(',').Select(int.Parse).ToArray()));
            Route route = new Route();
            foreach (string[] structure in args.Skip(5).Select(arg => arg.Split('=')))
                route.StructureModels[structure[0]] = new Model(Path.GetFullPath(structure[1]));
            UserVehicleLocationManager locationManager = new UserVehicleLocationManager();
            bveHacker.CreateScenario(new Scenario { SectionManager = sectionManager, LocationManager = locationManager, Route = route });

            TimeSpan step = TimeSpan.FromMilliseconds(50);
            double speed = double.Parse(args[3]) / 3.6, seconds = double.Parse(args[4]);
            for (int tick = 1; tick * step.TotalSeconds <= seconds; tick++)
            {
                Thread.Sleep(step);
                locationManager.Location += speed * step.TotalSeconds;
                plugin.Tick(step);
                if (tick % 20 == 0)
                    Console.WriteLine($"{tick * step.TotalSeconds:0}s  {locationManager.Location:0.0}m  signals: {string.Join(" ", sectionManager.Sections.Select(section => section.CurrentSignalIndex))}");
            }
            plugin.Dispose();

            for (int i = 0; i < TextureManager.Handles.Count; i++)
            {
                TextureManager.Handles[i].Picture?.Save($"texture{i}.png", ImageFormat.Png);
                Console.WriteLine($"texture{i}.png");
            }
        }
    }
}
