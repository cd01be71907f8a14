// Stand-in for BepInEx's plug-in attributes: BepInPlugin and BepInDependency.
using System;

namespace BepInEx;

[AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
public class BepInPlugin : Attribute
{
    public BepInPlugin(string GUID, string Name, string Version)
    {
        this.GUID = GUID;
        this.Name = Name;
        this.Version = System.Version.TryParse(Version, out var parsed) ? parsed : new Version(0, 0, 0);
    }

    public string GUID { get; }
    public string Name { get; }
    public Version Version { get; }
}

[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
public class BepInDependency : Attribute
{
    [Flags]
    public enum DependencyFlags
    {
        HardDependency = 1,
        SoftDependency = 2
    }

    public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
    {
        this.DependencyGUID = DependencyGUID;
        this.Flags = Flags;
    }

    /// <summary>A hard dependency that needs at least this version.</summary>
    public BepInDependency(string DependencyGUID, string MinimumDependencyVersion) : this(DependencyGUID)
    {
        MinimumVersion = Version.TryParse(MinimumDependencyVersion, out var parsed) ? parsed : null;
    }

    public string DependencyGUID { get; }
    public DependencyFlags Flags { get; }
    public Version MinimumVersion { get; }
}
