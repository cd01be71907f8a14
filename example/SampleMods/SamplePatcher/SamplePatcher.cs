// Sample preloader patcher (test data): the example host installs it as a package under BepInEx/patchers.
using System.Collections.Generic;

namespace SamplePatcher;

public static class Patcher
{
    public static IEnumerable<string> TargetDLLs { get; } = new string[0];
}
