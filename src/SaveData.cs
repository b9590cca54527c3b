/*
 * Serializable record of saved best score, totals, run count, best combo, tutorial and mute flags.
 */
using System;

[Serializable]
public class SaveData
{
    public int best;
    public int totalBatteries;
    public int runs;
    public int bestCombo;
    public bool tutorialDone;
    public bool muted;
}
