/*
 * Writes a config file before the host starts, then checks how the plug-in's Awake rewrote it. All
 * five sections must be bound, the AllowedMusic edit kept, Swamp's CreepyMix replaced by
 * SilentDay, and the [Debug] section with its key removed. Harmony patches must also be on
 * ZNetScene.CreateObject and Player.TakeInput.
 */
using System.IO;
using HarmonyLib;
using Xunit;

namespace TotemOfSongs.Tests
{
    public class LoadTests : WorldTest
    {
        [Fact]
        public void Awake_BindsEverySection_KeepsEdits_ClampsModes_DropsOrphan_AndPatches()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath));
            File.WriteAllText(ConfigPath, "[Biomes]\nSwamp = CreepyMix\n\n[Debug]\nLogTotemMaterials = true\n\n[Filter]\nAllowedMusic = boss_\n");

            // Reading Host starts it on the file just written.
            _ = Host;

            string cfg = File.ReadAllText(ConfigPath);
            foreach (string section in new[] { "[Filter]", "[CombatOST]", "[BiomeMusic]", "[Biomes]", "[Totem]" })
            {
                Assert.Contains(section, cfg);
            }
            Assert.Contains("Swamp = SilentDay", cfg);
            Assert.Contains("AllowedMusic = boss_\n", cfg);
            Assert.DoesNotContain("LogTotemMaterials", cfg);
            Assert.DoesNotContain("[Debug]", cfg);
            // GetPatchInfo gives null for a method with no patch.
            Assert.NotNull(Harmony.GetPatchInfo(AccessTools.Method(typeof(ZNetScene), "CreateObject")));
            Assert.NotNull(Harmony.GetPatchInfo(AccessTools.Method(typeof(Player), "TakeInput")));
        }
    }
}
