namespace Obverio;

/// <summary>Wann ein Komet Wellen ruft und welche Gruppen eine Welle bringt.</summary>
public static class CometWaves
{
    /// <summary>Ob auf dieser Stufe Feinde spawnen — Stufe 4 zählt nie dazu.</summary>
    public static bool MapHasMonsters(int level)
        => level != MapLevels.GmIsland && MonsterData.ZonesFor(level).Any();

    /// <summary>Die Wellennummern, die mit dem letzten Treffer fällig wurden — aufsteigend,
    /// begrenzt auf `maxWavesPerHit` und auf das, was bis `maxWaves` noch fehlt.</summary>
    public static List<int> Due(CometInstance comet)
    {
        var due = new List<int>();
        CometDto dto = comet.Info.Dto;

        if (!comet.Alive || !comet.Info.HasWaves) return due;

        // Der erste Treffer ruft, falls so eingestellt, einmal.
        int threshold = 0;
        if (dto.WaveOnFirstHit && !comet.FirstWaveDone)
        {
            // This flag is set here, so the first-hit wave is granted only once per comet.
            comet.FirstWaveDone = true;
            threshold++;
        }

        // Keine Division durch Null bei einer verbogenen Schwelle.
        float step = Math.Max(0.1f, dto.WaveStepPercent);
        double lostPercent = (comet.Info.MaxHp - comet.Hp) * 100.0 / comet.Info.MaxHp;
        // The epsilon absorbs floating error at exact boundaries. For example, 30 percent lost
        // with a 10 percent step must count as 3 thresholds, not 2. With step 10 and 25 percent
        // lost, reached is 2.
        int reached = (int)Math.Floor(lostPercent / step + 1e-9);

        // Jede neu erreichte Schwelle zählt, auch wenn mehrere auf einmal aufgingen.
        if (reached > comet.ThresholdsDone)
        {
            threshold += reached - comet.ThresholdsDone;
            // Only thresholds above the stored count produce new waves. Regenerated hitpoints do
            // not lower the count, so a threshold is never counted twice.
            comet.ThresholdsDone = reached;
        }

        // Höchstens so viele Wellen je Treffer, und nie mehr, als bis zum Höchstwert noch fehlen.
        threshold = Math.Min(threshold, Math.Max(1, dto.MaxWavesPerHit));
        // Thresholds cut off by these caps are still recorded as done, so they are not paid out
        // later.
        threshold = Math.Min(threshold, Math.Max(0, dto.MaxWaves - comet.WavesDone));

        for (int i = 0; i < threshold; i++)
        {
            comet.WavesDone++;
            // Numbers are 1-based and keep rising across hits, which matches the call numbering
            // used by GroupsFor.
            due.Add(comet.WavesDone);
        }

        return due;
    }

    /// <summary>Die Gruppen für Ruf Nummer <paramref name="call"/>, zufällig aus den für ihn
    /// erlaubten gezogen — so viele, wie die Staffelung vorgibt.</summary>
    public static List<CometWaveDto> RollGroups(CometInfo info, int call, IRandom rng)
    {
        var picked = new List<CometWaveDto>();

        List<CometWaveDto> group = info.GroupsAllowed(call);
        if (group.Count == 0) return picked;

        int groups = info.GroupsFor(call);
        for (int i = 0; i < groups; i++)
            picked.Add(group[Math.Min(group.Count - 1, (int)(rng.Next() * group.Count))]);

        return picked;
    }
}
