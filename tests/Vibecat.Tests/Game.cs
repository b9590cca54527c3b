using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

// The engine stand-in is static: one world at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// Boots the game as the player does (SceneBuilder through the stand-in's host) on a PlayerPrefs file of its own.
sealed class Game : IDisposable
{
    public readonly PlayerHost Host;
    public readonly string Prefs;
    readonly bool keep;

    /// save: the JSON the game saved before (null: a new player). prefs: reuse another boot's file.
    public Game(string lang = "en_US.UTF-8", bool phone = false, string save = null, string prefs = null)
    {
        keep = prefs != null;
        Prefs = prefs ?? TempPrefs();
        if (save != null) File.WriteAllText(Prefs, System.Text.Json.JsonSerializer.Serialize(new Dictionary<string, string> { ["vibecat_save"] = save }));
        Environment.SetEnvironmentVariable("LANG", lang);
        UnityEngine.Random.InitState(12345);
        Host = new PlayerHost(typeof(GameManager).Assembly, phone, Prefs);
        Host.Frame();
    }

    public static string TempPrefs() => Path.Combine(Path.GetTempPath(), "vibecat-test-" + Guid.NewGuid() + ".json");

    public const string Veteran = "{\"best\":0,\"totalBatteries\":0,\"runs\":5,\"bestCombo\":0,\"tutorialDone\":true,\"muted\":false}";

    public GameManager GM => GameManager.I;
    public PlayerController Cat => GM.player;
    public float CatX => Cat.transform.position.x;
    public bool Shows(string text) => Host.Drawn.Any(c => c.Text == text);
    public SaveData Saved => JsonUtility.FromJson<SaveData>(
        System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(Prefs))["vibecat_save"]);

    public void Play()
    {
        Host.Frame();
        Host.Click(Loc.T("play"));
        Assert.Equal(GameState.Playing, GM.State);
    }

    /// Runs frames until the cat has run to z (or the run ends).
    public void RunTo(float z)
    {
        for (int i = 0; i < 20000 && GM.Distance < z && GM.State == GameState.Playing; i++) Host.Frame();
    }

    /// Runs frames until the state is this one; fails past the frame limit.
    public void Until(GameState state, int frames = 20000)
    {
        for (int i = 0; i < frames && GM.State != state; i++) Host.Frame();
        Assert.Equal(state, GM.State);
    }

    /// Runs in lane 0 of a run without a tutorial until a bug or a wall hits: the game over screen.
    public void CrashToGameOver()
    {
        Until(GameState.Dying);
        Until(GameState.GameOver);
        Host.Frame();
    }

    /// The active pooled obstacles (or tokens) of the track.
    public List<T> Active<T>() where T : Component
    {
        var pool = GM.track.transform.GetChild(0);
        var list = new List<T>();
        for (int i = 0; i < pool.childCount; i++)
            if (pool.GetChild(i).gameObject.activeSelf && pool.GetChild(i).GetComponent<T>() is T t) list.Add(t);
        return list;
    }

    public void Dispose()
    {
        Host.Dispose();
        if (!keep) File.Delete(Prefs);
    }
}
