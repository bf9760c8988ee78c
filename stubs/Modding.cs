// Stand-in for the game's mod loader types: only what the mods' entry points use.
using System;

namespace Kingmaker.Modding
{
    /// <summary>The loaded mod, handed to its entry point.</summary>
    public class OwlcatModification
    {
    }

    /// <summary>Marks the method the game calls once it has loaded a mod.</summary>
    [AttributeUsage(AttributeTargets.Method)]
    public class OwlcatModificationEnterPointAttribute : Attribute
    {
    }
}
