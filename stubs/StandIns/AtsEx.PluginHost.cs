// Plain stand-in for AtsEX's plug-in host (AtsEx.PluginHost): what a map plug-in is handed, and what the host calls on it.
using BveTypes.ClassWrappers;
using System;
using System.Collections.Generic;
using System.Linq;

namespace AtsEx.PluginHost
{
    public class BveHacker
    {
        public event Action<ScenarioCreatedEventArgs> ScenarioCreated;

        //BVEがシナリオを生成したときにホストが呼ぶ
        public void CreateScenario(Scenario scenario) => ScenarioCreated?.Invoke(new ScenarioCreatedEventArgs { Scenario = scenario });
    }

    public class ScenarioCreatedEventArgs
    {
        public Scenario Scenario { get; set; }
    }

    public class ExtensionSet : List<object>
    {
        public T GetExtension<T>() => this.OfType<T>().First();
    }
}

namespace AtsEx.PluginHost.Plugins
{
    public enum PluginType { MapPlugin }

    [AttributeUsage(AttributeTargets.Class)]
    public class PluginTypeAttribute : Attribute
    {
        public PluginTypeAttribute(PluginType pluginType) { PluginType = pluginType; }
        public PluginType PluginType { get; }
    }

    public class PluginBuilder
    {
        public BveHacker BveHacker { get; set; }
        public ExtensionSet Extensions { get; set; }
    }

    public abstract class AssemblyPluginBase
    {
        protected AssemblyPluginBase(PluginBuilder builder)
        {
            BveHacker = builder.BveHacker;
            Extensions = builder.Extensions;
        }

        protected BveHacker BveHacker { get; }
        protected ExtensionSet Extensions { get; }
        public abstract void Dispose();
        public abstract TickResult Tick(TimeSpan elapsed);
    }

    public abstract class TickResult { }
    public class MapPluginTickResult : TickResult { }
}
