using System.IO;
using NorteRix;
using UnityEngine;
using Xunit;

public class PluginStart
{
    [Fact]
    public void AwakeReadsConfigAndStartsTheMod()
    {
        string root = Path.Combine(Path.GetTempPath(), "creature-test-" + System.Guid.NewGuid().ToString("N"));
        BepInEx.Paths.SetBepInExRootPath(root);
        new GameObject("BepInEx_Manager").AddComponent<Plugin>();
        Assert.False(Plugin.Broken);
        Assert.True(File.Exists(Path.Combine(root, "config", "Creature.cfg")));
        Assert.NotNull(CreatureManager.I);
        Assert.NotNull(Object.FindFirstObjectByType<QuickStart>());
    }
}
