/*
 * Checks one rule at a time that the whole-game tests depend on. Most tests use a fresh Game, at
 * times calling GameManager or setting its fields directly, so that no frame runs between two
 * reads. One test leaves .NET: it runs the web bridge script under Node against a faked page SDK
 * and compares what the script printed.
 */
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using UnityEngine;
using Xunit;

/// The rules the jobs rest on, where each can fail on its own.
public class RuleTests
{
    /// <summary>
    /// Malformed JSON, a JSON null and an empty value must each boot to the menu as a new player:
    /// best 0, no best line shown, and a tutorial run on Play.
    /// </summary>
    [Theory]
    [InlineData("{not json")]
    [InlineData("null")]
    [InlineData("")]
    public void A_broken_or_empty_save_falls_back_to_a_new_player(string save)
    {
        using var g = new Game(save: save);
        Assert.Equal(GameState.Menu, g.GM.State);
        Assert.Equal(0, g.GM.Data.best);
        Assert.False(g.Shows("Best: 0"));
        g.Play();
        Assert.True(g.GM.TutorialRun);
    }

    /// The WebGL side of the bridge, run by Node against a page SDK whose player data can't be read.
    [Fact]
    public void On_the_web_a_save_that_could_not_be_read_is_not_written_over()
    {
        // The script gives the bridge file the globals it expects and loads it with eval. It fakes
        // an SDK whose getData throws and whose setData records, calls YaInit, YaLoad and YaSave
        // 20 ms apart, and prints the messages sent and the number of writes.
        const string page = @"
const lib = {}; global.LibraryManager = { library: lib }; global.mergeInto = (t, o) => Object.assign(t, o);
eval(require('fs').readFileSync(process.argv[1], 'utf8'));
global.Ya = lib.$Ya; global.UTF8ToString = s => s;
const sent = [], written = [];
global.SendMessage = (o, m, a) => sent.push(m + ':' + a);
global.YaGames = { init: async () => ({ environment: { i18n: { lang: 'en' } }, on() {},
  getPlayer: async () => ({ getData: async () => { throw new Error('offline'); }, setData: async d => { written.push(d.save); } }) }) };
lib.YaInit();
setTimeout(() => { lib.YaLoad(); setTimeout(() => { lib.YaSave('{}'); console.log(sent.join(' ') + ' | ' + written.length); }, 20); }, 20);";
        // CallerFilePath fills in this source file's path at compile time, so the bridge file is
        // found two folders up, under src/Plugins, relative to the source tree.
        static string Here([CallerFilePath] string path = "") => path;
        var jslib = Path.Combine(Path.GetDirectoryName(Here()), "..", "..", "src", "Plugins", "YandexBridge.jslib");
        // Node must be on the PATH. The output is read to the end before WaitForExit, so a full
        // pipe can't hold the process open.
        var node = Process.Start(new ProcessStartInfo("node") { ArgumentList = { "-e", page, jslib }, RedirectStandardOutput = true });
        var output = node.StandardOutput.ReadToEnd().Trim();
        node.WaitForExit();
        // Init must report en and load nothing after the colon, and the save that follows the
        // failed load must write nothing.
        Assert.Equal("OnInit:en OnLoad: | 0", output);
    }

    [Fact]
    public void Tokens_are_banked_once_when_a_revived_run_ends_again()
    {
        // Two direct tokens, then a crash: the saved total must match the run's count. After a
        // roll back and one more token, the second crash must bank only the new token, since the
        // total still equals Batteries. runs goes from 5 to 7 over the two game overs.
        using var g = new Game(save: Game.Veteran);
        g.Play();
        g.GM.CollectBattery(Vector3.zero);
        g.GM.CollectBattery(Vector3.zero);
        g.CrashToGameOver();
        Assert.Equal(g.GM.Batteries, g.Saved.totalBatteries);
        g.Host.Click("Roll back (watch ad)");
        g.GM.CollectBattery(Vector3.zero);
        g.CrashToGameOver();
        Assert.Equal(g.GM.Batteries, g.Saved.totalBatteries);
        Assert.Equal(7, g.Saved.runs);
    }

    [Fact]
    public void The_combo_ends_when_no_token_comes_within_its_window()
    {
        // The tutorial run gives combo 6 by 33. The combo must last 40 more frames and be gone 20
        // frames after that, and the next token restarts it at 1.
        using var g = new Game();
        g.Play();
        g.RunTo(33f);
        Assert.Equal(6, g.GM.Combo);
        g.Host.Wait(40);
        Assert.Equal(6, g.GM.Combo);
        g.Host.Wait(20);
        Assert.Equal(0, g.GM.Combo);
        g.GM.CollectBattery(Vector3.zero);
        Assert.Equal(1, g.GM.Combo);
    }

    [Fact]
    public void The_score_multiplier_stops_at_ten()
    {
        // CollectBattery is called with no frame between calls, so only tokens change Score. The
        // 11th token brings combo 11 but adds only 2×10 = 20.
        using var g = new Game(save: Game.Veteran);
        g.Play();
        for (int i = 0; i < 10; i++) g.GM.CollectBattery(Vector3.zero);
        int score = g.GM.Score;
        g.GM.CollectBattery(Vector3.zero);
        Assert.Equal(11, g.GM.Combo);
        Assert.Equal(score + 2 * 10, g.GM.Score);
    }

    [Fact]
    public void Pause_keys_and_the_focus_do_nothing_outside_a_run()
    {
        // Escape and focus loss in the menu, p while dying, and escape or SDK pause on game over
        // must all leave the state as it was.
        using var g = new Game(save: Game.Veteran);
        g.Host.Key("escape");
        g.Host.Focus(false);
        Assert.Equal(GameState.Menu, g.GM.State);
        g.Play();
        g.Until(GameState.Dying);
        g.Host.Key("p");
        Assert.Equal(GameState.Dying, g.GM.State);
        g.Until(GameState.GameOver);
        g.Host.Key("escape");
        g.Host.Sdk(true);
        Assert.Equal(GameState.GameOver, g.GM.State);
    }

    [Theory]
    [InlineData(2, true)]
    [InlineData(3, false)]
    public void The_low_vibe_hint_shows_only_in_the_first_runs(int runs, bool shown)
    {
        // A save with runs 2 must show the hint and one with runs 3 must not, while the lowvibe
        // sound plays in both cases. drainStart 0 is set before Play.
        using var g = new Game(save: "{\"runs\":" + runs + ",\"tutorialDone\":true}");
        g.GM.maxEnergy = 20f;                   // the run starts with 20 of 100 vibe: low at once
        g.GM.drainStart = 0f;
        g.Play();
        g.GM.maxEnergy = 100f;
        g.Host.Wait(2);
        Assert.True(g.GM.LowEnergy);
        Assert.Equal(shown, g.Shows("Vibe is low — grab tokens!"));
        Assert.Contains("lowvibe", g.Host.Sounds);
    }
}
