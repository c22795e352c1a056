// Jobs 32-44: the map (size and balance, loot, lectern, generators, teleporters, sanctuary, pyre,
// keepers, exorcists' truck, crucifixes, doors, desertion, dark rooms).
using System.Linq;
using NorteRix;
using UnityEngine;
using Xunit;

public class Map
{
    // Runs frames with a longer time step, for waits counted in seconds.
    static void Seconds(float s, float dt = 0.1f) => EngineLoop.Run(Mathf.CeilToInt(s / dt), dt);

    [Fact]
    public void MapIsEnlargedAndTheRoundScaledToItsSize()
    {
        CreatureManager m = Game.Round();
        // Le niveau est genere comme s'il y avait SallesEnPlus niveaux de plus.
        Assert.Equal(Mathf.Min(10, 4 + RunManager.instance.levelsCompleted + Mathf.RoundToInt(Cfg.SallesEnPlus.V)),
            LevelGenerator.Instance.ModuleAmount);
        Assert.True(Game.Logged("carte agrandie"));
        // Quatre pieces hors camion, facteur = surface / reference, borne.
        Assert.Equal(4, MapBalance.Rooms);
        float f = Mathf.Clamp(MapBalance.Area / Cfg.SurfaceReference.V, Cfg.FacteurMin.V, Cfg.FacteurMax.V);
        Assert.Equal(f, MapBalance.Factor, 3);
        Assert.True(MapBalance.Factor < 1f);
        Assert.True(Game.Logged("carte PETITE : 4 pieces"));
        Assert.True(m.Host.GoalPoints >= 1);
    }

    [Fact]
    public void OrbsAreSpreadFarFromTheExtractorAndRefilled()
    {
        CreatureManager m = Game.Round(10);
        Assert.True(Game.Logged($"{m.Host.OrbCount} orbes dispersees sur la carte"));
        Vector3 ext = Object.FindFirstObjectByType<ExtractionPoint>().transform.position;
        var orbs = Object.FindObjectsByType<ValuableObject>(FindObjectsSortMode.None)
            .Where(v => v.name.StartsWith("Enemy Valuable") && v.name.EndsWith("(Clone)")).ToArray();
        Assert.Equal(m.Host.OrbCount, orbs.Length);
        Assert.All(orbs, o => Assert.True(Vector3.Distance(o.transform.position, ext) >= 12f));
        Assert.All(orbs, o => Assert.True(o.gameObject.activeInHierarchy));
    }
}
