// Stand-in for BepInEx.BepInPlugin: a plug-in's GUID, name and version.
using System;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            // A version that can't be read is left null, as BepInEx does.
            this.Version = System.Version.TryParse(Version, out var version) ? version : null;
        }

        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
    }
}
