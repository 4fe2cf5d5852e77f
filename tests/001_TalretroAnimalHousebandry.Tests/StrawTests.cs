// The straw registry, breeding and growing up on straw, and the settings.
using System.Collections.Generic;
using Jotunn.Managers;
using Talretro.AnimalHousebandry;
using UnityEngine;
using Xunit;

/// <summary>
/// Checks that animals near straw pieces are found, breed and grow faster there, get their own
/// values back away from straw, and follow setting changes and server values.
/// </summary>
public class StrawTests : Farm
{
    [Fact]
    public void PlacedStrawPiecesCountGhostsAndDestroyedOnesDoNot()
    {
        Character near = Spawn<Character>(Animal("Boar"), new Vector3(10f, 0f, 10f));
        // A ghost piece 0.5 m from the boar is not counted as straw.
        Piece ghost = Piece("piece_straw_bed", new Vector3(10.5f, 0f, 10f), ghost: true);
        Assert.False(Straw.At(near));

        // Matching ignores case, and a piece about 2.4 m away, raised 2 m, still counts.
        Piece bed = Piece("piece_STRAW_bed", new Vector3(11f, 2f, 11f));
        Assert.True(Straw.At(near));

        Object.Destroy(bed.gameObject);
        // Destroy takes effect at the end of the frame, so one frame passes before the destroyed
        // bed is checked.
        TestHost.Frames(1);
        Assert.False(Straw.At(near));
    }

    [Fact]
    public void ListedSpeciesBreedFasterOnStrawAndGetTheirTimesBackOffIt()
    {
        // A multiplier of 2 halves a 60 s pregnancy to 30 s and the 4 required love points to 2.
        Plugin.StrawBreedMult.Value = 2f;
        Procreation boar = Spawn<Procreation>(Animal("Boar", Prefab("Boar_piggy")), new Vector3(20f, 0f, 0f));
        // Only listed species get the bonus: the deer stays at 60 s next to the same straw.
        Procreation deer = Spawn<Procreation>(Animal("Deer", Prefab("Deer_fawn")), new Vector3(20f, 0f, 1f));
        Piece("straw_floor", new Vector3(20f, 0f, 0.5f));

        Call(boar, "Procreate");
        Call(deer, "Procreate");
        Assert.Equal(30f, boar.m_pregnancyDuration);
        Assert.Equal(2, boar.m_requiredLovePoints);
        Assert.Equal(60f, deer.m_pregnancyDuration);

        // Moved 20 m away, the boar gets 60 s and 4 points back, so the bonus is not applied
        // twice.
        boar.transform.position = new Vector3(40f, 0f, 0f);
        Call(boar, "Procreate");
        Assert.Equal(60f, boar.m_pregnancyDuration);
        Assert.Equal(4, boar.m_requiredLovePoints);
    }

    [Fact]
    public void YoungOnStrawGrowUpInAShorterTimeThatLastsOnlyForTheCheck()
    {
        GameObject boar = Animal("Boar");
        GameObject piggy = Prefab("Boar_piggy", typeof(ZNetView), typeof(Character), typeof(MonsterAI), typeof(Growup));
        piggy.GetComponent<Growup>().m_growTime = 100f;
        piggy.GetComponent<Growup>().m_grownPrefab = boar;
        Growup onStraw = Spawn<Growup>(piggy, new Vector3(30f, 0f, 0f));
        Growup offStraw = Spawn<Growup>(piggy, new Vector3(60f, 0f, 0f));
        Piece("straw_bed", new Vector3(30f, 0f, 0f));
        // Both young were spawned 60 s ago with a grow time of 100 s. Only the one on straw should
        // grow up.
        Zdo(onStraw).Set(ZDOVars.s_spawnTime, SecondsAgo(60));
        Zdo(offStraw).Set(ZDOVars.s_spawnTime, SecondsAgo(60));
        TestHost.Frames(1);

        Call(onStraw, "GrowUpdate");
        Call(offStraw, "GrowUpdate");
        TestHost.Frames(1);

        // The grow time reads 100 again after the check, so the shortened time is not kept.
        Assert.Equal(100f, onStraw.m_growTime);
        // The grown young is destroyed and one adult boar exists; the young off straw is still
        // there.
        Assert.False(onStraw);
        Assert.True(offStraw);
        Assert.Single(Live("Boar(Clone)"));
        // The grown young is gone for good: it does not come back to grow up again.
        TestHost.Frames(40, 0.5f);
        Assert.Single(Live("Boar(Clone)"));
    }

    [Fact]
    public void SpeciesAndStrawListsSplitOnCommasAndSemicolonsIgnoringCaseAndEmptyWords()
    {
        // Splitting gives "boar" and "LOX": Boar and Lox match ignoring case, and Wolf does not.
        Plugin.BreedSpecies.Value = " ;boar, ,LOX;";
        Procreation boar = Spawn<Procreation>(Animal("Boar", Prefab("Boar_piggy")), new Vector3(0f, 0f, 40f));
        Procreation lox = Spawn<Procreation>(Animal("Lox", Prefab("Lox_calf")), new Vector3(0.5f, 0f, 40f));
        Procreation wolf = Spawn<Procreation>(Animal("Wolf", Prefab("Wolf_cub")), new Vector3(-0.5f, 0f, 40f));
        Piece("straw_bed", new Vector3(0f, 0f, 40f));
        foreach (Procreation p in new[] { boar, lox, wolf }) Call(p, "Procreate");
        Assert.Equal(new[] { 30f, 30f, 60f }, new[] { boar.m_pregnancyDuration, lox.m_pregnancyDuration, wolf.m_pregnancyDuration });

        // A straw list with only separators has no words, so no piece counts as straw and the boar
        // returns to 60 s.
        Plugin.StrawNames.Value = " , ;";
        Call(boar, "Procreate");
        Assert.Equal(60f, boar.m_pregnancyDuration);
    }

    [Fact]
    public void AChangedSettingRebuildsStrawAndClearsTheCachesAndServerValuesReachAdminEntries()
    {
        GameObject boars = Animal("Boar", Prefab("Boar_piggy"));
        Procreation boar = Spawn<Procreation>(boars, new Vector3(0f, 0f, 60f));
        Piece("hay_bed", new Vector3(0f, 0f, 60f));
        Call(boar, "Procreate");
        // "hay_bed" is not straw under the default names.
        Assert.Equal(60f, boar.m_pregnancyDuration);

        Plugin.StrawNames.Value = "straw;hay";
        Call(boar, "Procreate");
        // After the straw names change, the existing hay bed counts without being placed again.
        Assert.Equal(30f, boar.m_pregnancyDuration);

        Procreation other = Spawn<Procreation>(boars, new Vector3(0f, 0f, 60f));
        Plugin.BreedSpecies.Value = "Wolf";
        // A new boar checked with only Wolf listed gets no bonus; after Boar is added it does, so
        // the cached per-species answer is cleared.
        Call(other, "Procreate");
        Assert.Equal(60f, other.m_pregnancyDuration);
        Plugin.BreedSpecies.Value = "Wolf;Boar";
        Call(other, "Procreate");
        Assert.Equal(30f, other.m_pregnancyDuration);

        // The server's multiplier of 4 is applied, while LogDetails stays false although the
        // server sent true.
        SynchronizationManager.ReceiveServerValues(true, new List<(string, string, string, string)>
        {
            (Plugin.Guid, "2 - Straw bonus", "BreedingSpeedMultiplierInStraw", "4"),
            (Plugin.Guid, "1 - General", "LogDetails", "true"),
        });
        Assert.Equal(4f, Plugin.StrawBreedMult.Value);
        Assert.False(Plugin.LogDetails.Value);
    }
}
