using System.IO;
using System.Linq;
using HarmonyLib;
using NorteRix;
using UnityEngine;
using Xunit;

[Fresh]
public class Start
{
    [Fact]
    public void PluginAwakeReadsConfigAndStartsTheMod()
    {
        Game.Boot();
        Assert.False(Plugin.Broken);
        Assert.True(File.Exists(Path.Combine(Game.Dir, "BepInEx", "config", "Creature.cfg")));
        Assert.NotNull(CreatureManager.I);
        Assert.NotNull(Object.FindFirstObjectByType<QuickStart>());
        // Chaque classe de patch du mod a pris sur sa propre cible du jeu.
        int classes = typeof(Plugin).Assembly.GetTypes().Count(t => t.IsDefined(typeof(HarmonyPatch), false));
        Assert.NotEqual(0, classes);
        Assert.Equal(classes, Harmony.GetAllPatchedMethods().Count(mb => Harmony.GetPatchInfo(mb).Owners.Contains("norterix.creature")));
        Assert.True(Game.Logged("Creature 3.10.1 : demarre"));
    }

    [Fact]
    public void HostStartsASoloRoundWithTheRobe()
    {
        // La Robe est recherchee toutes les 0.5 s apres l'activation.
        CreatureManager m = Game.Round(40);
        Assert.True(m.Active);
        Assert.True(m.Monster);
        Assert.Equal(Net.LocalActor, m.CreatureActor);
        // L'objectif de la manche, fixe par l'hote, est celui que l'etat diffuse.
        Assert.True(m.Goal > 0);
        Assert.Equal(m.Host.GoalPoints, m.Goal);
        Assert.Contains(EnemyDirector.instance.enemiesSpawned, e => e && e.GetComponentInChildren<EnemyRobe>());
    }
}
