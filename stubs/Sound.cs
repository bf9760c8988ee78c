// Stand-in for the game's sound bank loading: the banks loaded are kept in a set, nothing is played.
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace Kingmaker.Sound
{
    public class AudioFilePackagesSettings
    {
        /// <summary>Patched by a mod. The game loads its own banks here; the stand-in has none.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void LoadBanksChunk()
        {
        }

        /// <summary>Patched by a mod. The game unloads its own banks here; the stand-in has none.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UnloadBanksChunk()
        {
        }
    }
}

public static class AkBankManager
{
    private static readonly HashSet<string> Loaded = new HashSet<string>();

    public static IEnumerable<string> LoadedBanks => Loaded;

    /// <summary>The two flags are not used by the stand-in.</summary>
    public static void LoadBank(string name, bool flag1, bool flag2) => Loaded.Add(name);

    public static void UnloadBank(string name) => Loaded.Remove(name);
}
