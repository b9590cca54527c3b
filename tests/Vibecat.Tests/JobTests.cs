/*
 * Plays the game end to end with one fresh Game per test. Each Game boots with its own prefs file,
 * the random seed 12345 and a chosen LANG, then drives the PlayerHost with frames, waits, key
 * names, swipes, clicks on drawn labels or points, focus changes and SDK pause. The tests then
 * assert on GameManager state, the drawn controls, the list of sound names and the save read back
 * from the prefs file. Veteran saves skip the tutorial, while a new player's first run is the
 * tutorial run. Several tests count on its bugs, walls and tokens sitting at fixed distances under
 * that seed. The tests run one at a time because the engine is static.
 */
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;

/// One test a job of the game, played through the host with keys, clicks, swipes and frames.
public class JobTests
{
    /// <summary>
    /// The save sets best 321 and tutorialDone, so the menu is expected with the best line. The
    /// button whose text is empty is the sound toggle, which the mute test finds and clicks by its
    /// rectangle.
    /// </summary>
    [Fact]
    public void Boot_reaches_the_menu_with_the_sdk_language_and_the_saved_best()
    {
        using var g = new Game("en_US.UTF-8", save: "{\"best\":321,\"runs\":2,\"tutorialDone\":true}");
        Assert.Equal(GameState.Menu, g.GM.State);
        Assert.True(g.Shows("VIBECAT"));
        Assert.True(g.Shows("Best: 321"));
        Assert.Contains(g.Host.Drawn, c => c.Kind == "button" && c.Text == "Start vibing!");
        Assert.Contains(g.Host.Drawn, c => c.Kind == "button" && c.Text == "");
    }

    [Fact]
    public void A_run_moves_the_cat_streams_the_track_and_shows_the_hud()
    {
        using var g = new Game(save: Game.Veteran);
        var segments = g.GM.track.transform;
        // Child 0 of the track is the pool that Active reads, so the range starts at 1 and
        // measures segments only. Max throws if the pool is the only child.
        float FarthestSegment() => Enumerable.Range(1, segments.childCount - 1).Max(i => segments.GetChild(i).position.z);
        float farthest = FarthestSegment();
        // Thirty menu frames must leave the farthest segment where it was; only after Play must it
        // move on.
        g.Host.Wait(30);
        Assert.Equal(farthest, FarthestSegment());

        g.Play();
        float rows = g.Active<Transform>().Max(o => o.position.z);
        // After 200 running frames, Distance must lie between 30 and 40. A segment must lie beyond
        // the old farthest one, and the farthest active obstacle or token must sit farther out
        // than before.
        g.Host.Wait(200);
        Assert.InRange(g.GM.Distance, 30f, 40f);
        Assert.True(FarthestSegment() > farthest);
        Assert.True(g.Active<Transform>().Max(o => o.position.z) > rows);
        Assert.True(g.Shows("VIBE"));
        // The distance line shows Distance floored; for example, 34.7 gives "34 lines of code".
        Assert.True(g.Shows($"{Mathf.FloorToInt(g.GM.Distance)} lines of code"));
        Assert.True(g.Shows("0"));
        Assert.True(g.Shows(g.GM.Score.ToString()));
    }

    [Fact]
    public void Lanes_jumps_buffered_jumps_and_dives_answer_keys_and_swipes()
    {
        using var g = new Game(phone: true, save: Game.Veteran);
        g.Play();
        // One swipe right and 20 frames bring the cat from x 0 to 2.5, checked to one decimal. A
        // further d must only bump, so 2.5 is the outer lane on that side, and a plus 20 frames
        // brings the cat back to 0.
        g.Host.Swipe("right");
        g.Host.Wait(20);
        Assert.Equal(2.5f, g.CatX, 1);
        g.Host.Key("d");
        Assert.Contains("bump", g.Host.Sounds);
        g.Host.Key("a");
        g.Host.Wait(20);
        Assert.Equal(0f, g.CatX, 1);

        // The swipe up leaves the ground at once. Space, pressed 28 frames later while still
        // airborne, is held until landing. So within the next 8 frames the cat lands (the land
        // sound) and takes off again (a second jump sound) without ever being seen grounded.
        g.Host.Swipe("up");
        Assert.False(g.Cat.Grounded);
        g.Host.Wait(28);
        g.Host.Key("space");                // just before landing: kept for the touchdown
        Assert.False(g.Cat.Grounded);
        g.Host.Wait(8);
        Assert.False(g.Cat.Grounded);
        Assert.Equal(2, g.Host.Sounds.Count(s => s == "jump"));
        Assert.Contains("land", g.Host.Sounds);

        // From the ground, a jump followed 4 frames later by a swipe down must have the cat
        // grounded again within 3 frames.
        g.Host.Wait(40);
        Assert.True(g.Cat.Grounded);
        g.Host.Key("space");
        g.Host.Wait(4);
        g.Host.Swipe("down");
        g.Host.Wait(3);
        Assert.True(g.Cat.Grounded);
    }

    /// <summary>
    /// A save-less boot is a new player, so this is the tutorial run: no token by 20, six in a row
    /// by 33. Each token scores 2 times the combo it brings, so six give 2×(1+…+6) = 42 on top of
    /// the floored distance. By 33 the vibe must also have grown by more than 5.
    /// </summary>
    [Fact]
    public void Tokens_raise_vibe_count_and_build_a_combo_that_multiplies_the_score()
    {
        using var g = new Game();
        g.Play();
        g.RunTo(20f);
        float energy = g.GM.Energy;
        Assert.Equal(0, g.GM.Batteries);
        g.RunTo(33f);
        Assert.Equal(6, g.GM.Batteries);
        Assert.Equal(6, g.GM.Combo);
        Assert.True(g.GM.Energy > energy + 5f);
        Assert.Equal(Mathf.FloorToInt(g.GM.Distance) + 2 * (1 + 2 + 3 + 4 + 5 + 6), g.GM.Score);
        Assert.True(g.Shows("COMBO ×6"));
        Assert.Equal(6, g.Host.Sounds.Count(s => s == "coin"));
    }

    /// <summary>
    /// With Veteran (5 runs, best 0) the cat stays in lane 0 until it hits. Dying must still hold
    /// 30 frames later and give way to GameOver within 30 more, so the dying phase lasts 31 to 60
    /// frames. One further frame draws the results. The save then holds the score as best, runs 6
    /// and the run's tokens.
    /// </summary>
    [Fact]
    public void A_crash_ends_the_run_on_the_game_over_screen_and_saves_the_results()
    {
        using var g = new Game(save: Game.Veteran);
        g.Play();
        g.Until(GameState.Dying);
        Assert.Contains("hit", g.Host.Sounds);
        g.Host.Wait(30);
        Assert.Equal(GameState.Dying, g.GM.State);
        g.Until(GameState.GameOver, 30);
        g.Host.Frame();
        Assert.True(g.Shows("Caught a bug!"));
        Assert.True(g.Shows(g.GM.Score.ToString()));
        Assert.True(g.Shows("New best!"));
        var saved = g.Saved;
        Assert.Equal(g.GM.Score, saved.best);
        Assert.Equal(6, saved.runs);
        Assert.Equal(g.GM.Batteries, saved.totalBatteries);
    }

    [Fact]
    public void Running_out_of_vibe_ends_the_run_as_depleted()
    {
        using var g = new Game(save: Game.Veteran);
        // Both drain fields are set to 60 before Play, so the vibe runs out within 150 frames.
        // This end must be told apart from a crash by EnergyDepleted, an energy of exactly 0, the
        // depleted sound and the "Out of vibe!" line.
        g.GM.drainStart = g.GM.drainEnd = 60f;
        g.Play();
        g.Until(GameState.Dying, 150);
        Assert.True(g.GM.EnergyDepleted);
        Assert.Equal(0f, g.GM.Energy);
        Assert.Contains("depleted", g.Host.Sounds);
        g.Until(GameState.GameOver);
        g.Host.Frame();
        Assert.True(g.Shows("Out of vibe!"));
        Assert.False(g.Shows("Caught a bug!"));
    }

    [Fact]
    public void Near_misses_perfect_jumps_and_milestones_add_score_and_say_so()
    {
        // The save has runs 5 but no tutorialDone, so the run meets the tutorial's bug and
        // CONFLICT wall at the distances the tutorial test uses.
        using var g = new Game(save: "{\"runs\":5}");
        g.Play();
        g.RunTo(72.5f);
        int score = g.GM.Score;
        g.Host.Key("a");                        // past the tutorial's bug at the last moment
        g.RunTo(76.5f);
        Assert.True(g.Shows("Close call! +15"));
        // RunTo stops just past 72.5 and then just past 76.5, so the floored distance goes from 72
        // to 76, adding 4 to the close call's 15.
        Assert.Equal(score + 15 + 4, g.GM.Score);

        g.RunTo(116f);
        g.Host.Key("space");                    // over the CONFLICT wall at 118 just in time
        g.RunTo(119.5f);
        Assert.True(g.Shows("Perfect jump! +10"));
        Assert.Contains("perfect", g.Host.Sounds);

        g.Cat.Stumble(1000f);
        g.GM.drainStart = g.GM.drainEnd = 0f;
        g.RunTo(500f);
        // One frame after RunTo draws the milestone banner before it is looked for.
        g.Host.Frame();
        Assert.True(g.Shows("Commit #1 pushed!"));
        Assert.Contains("milestone", g.Host.Sounds);
    }

    [Fact]
    public void The_first_run_is_a_forgiving_tutorial_that_is_saved_as_done()
    {
        // A save-less boot starts the tutorial run, whose hints are checked at 10, 60 and 115.
        using var g = new Game();
        g.Play();
        Assert.True(g.GM.TutorialRun);
        g.RunTo(10f);
        Assert.True(g.Shows("Grab blue tokens to keep your VIBE up"));
        g.RunTo(60f);
        Assert.True(g.Shows("You can't jump a BUG! Press A/D or arrows"));
        g.RunTo(74.5f);                         // straight into the bug
        // Running straight into the bug leaves the run Playing: the tutorial forgives its first
        // hit with the Oops line.
        Assert.Equal(GameState.Playing, g.GM.State);
        Assert.True(g.Shows("Oops! First one's on us"));
        g.Host.Key("a");                        // away from it only after the hit: no close call
        g.RunTo(80f);
        Assert.DoesNotContain("nearmiss", g.Host.Sounds);
        g.Host.Key("d");
        g.RunTo(115f);
        Assert.True(g.Shows("CONFLICT — press Space to jump over"));
        g.Host.Key("space");
        g.RunTo(176f);
        Assert.Equal(GameState.Playing, g.GM.State);
        Assert.True(g.Shows("Nice! Now run to Deploy!"));
        // tutorialDone must already be in the prefs file by 176, while the run is still going.
        Assert.True(g.Saved.tutorialDone);

        // After this crash, Try again starts a run that is no longer a tutorial, and its first
        // hint must stay away.
        g.CrashToGameOver();
        g.Host.Click("Try again");
        Assert.False(g.GM.TutorialRun);
        g.Host.Wait(30);
        Assert.False(g.Shows("Grab blue tokens to keep your VIBE up"));
    }

    [Fact]
    public void Pause_stops_time_and_comes_from_keys_the_button_the_focus_and_the_sdk()
    {
        using var g = new Game(save: Game.Veteran);
        g.Play();
        // Escape pauses with timeScale at 0, and Distance must not move over 30 frames. Resume
        // plus 5 frames must move it again.
        g.Host.Key("escape");
        Assert.Equal(GameState.Paused, g.GM.State);
        float z = g.GM.Distance;
        g.Host.Wait(30);
        Assert.Equal(0f, Time.timeScale);
        Assert.Equal(z, g.GM.Distance);
        Assert.True(g.Shows("Paused"));
        g.Host.Click("Resume");
        g.Host.Wait(5);
        Assert.Equal(GameState.Playing, g.GM.State);
        Assert.True(g.GM.Distance > z);

        g.Host.Click("II");
        Assert.Equal(GameState.Paused, g.GM.State);
        // One frame draws the pause screen before its Menu button is clicked, since the II click
        // ran no frame.
        g.Host.Frame();
        g.Host.Click("Menu");
        Assert.Equal(GameState.Menu, g.GM.State);

        g.Play();
        // Losing focus pauses, and regaining it must not resume: 2 frames later the run is still
        // paused until Resume is clicked.
        g.Host.Focus(false);
        Assert.Equal(GameState.Paused, g.GM.State);
        g.Host.Focus(true);
        g.Host.Wait(2);
        Assert.Equal(GameState.Paused, g.GM.State);
        g.Host.Click("Resume");

        // The SDK's pause pauses both the game and the audio listener. Its resume unpauses only
        // the audio, and the game stays paused.
        g.Host.Sdk(true);
        Assert.Equal(GameState.Paused, g.GM.State);
        Assert.True(AudioListener.pause);
        g.Host.Sdk(false);
        g.Host.Wait(2);
        Assert.False(AudioListener.pause);
        Assert.Equal(GameState.Paused, g.GM.State);
    }

    [Fact]
    public void After_game_over_roll_back_revives_once_and_try_again_and_menu_go_on()
    {
        using var g = new Game(save: Game.Veteran);
        g.Play();
        g.CrashToGameOver();
        // These are the tokens at the first game over; the refused second revive must not take any
        // of them back.
        int tokens = g.GM.Batteries;
        g.Host.Click("Roll back (watch ad)");
        Assert.Equal(GameState.Playing, g.GM.State);
        Assert.True(g.GM.Revived);
        float z = g.Cat.transform.position.z;
        // The roll back must leave no obstacle from 3 behind the cat to 37 ahead of it.
        Assert.DoesNotContain(g.Active<Obstacle>(), o => o.transform.position.z >= z - 3f && o.transform.position.z <= z + 37f);
        Assert.Contains("revive", g.Host.Sounds);

        g.CrashToGameOver();
        // At the second game over there is no roll back button, and a direct Revive call is
        // refused as well, leaving GameOver.
        Assert.False(g.Shows("Roll back (watch ad)"));
        g.GM.Revive();                          // a second roll back in one run is refused
        Assert.Equal(GameState.GameOver, g.GM.State);
        Assert.True(g.GM.Batteries >= tokens);

        // Try again restarts from Distance 0. Its second use goes through the fullscreen ad, yet
        // it must still start a run, with Revived cleared.
        g.Host.Click("Try again");
        Assert.Equal(GameState.Playing, g.GM.State);
        Assert.Equal(0f, g.GM.Distance);
        g.CrashToGameOver();
        g.Host.Click("Try again");              // the second one goes through the fullscreen ad
        Assert.Equal(GameState.Playing, g.GM.State);
        Assert.False(g.GM.Revived);
        g.CrashToGameOver();
        g.Host.Click("Menu");
        Assert.Equal(GameState.Menu, g.GM.State);
    }

    [Fact]
    public void The_sound_button_mutes_and_the_choice_outlives_the_program()
    {
        // Both boots share one prefs file made here. Passing it as prefs stops each Game from
        // deleting it, and the finally block removes it.
        var prefs = Game.TempPrefs();
        try
        {
            using (var g = new Game(save: Game.Veteran, prefs: prefs))
            {
                // music_base plays at boot, and the screen lacks the muted mark. The sound button
                // has no text, so it is clicked at the centre of its drawn rectangle.
                Assert.Contains("music_base", g.Host.Sounds);
                Assert.DoesNotContain("(muted)", g.Host.ScreenText());   // the scene has a listener
                var sound = g.Host.Drawn.Single(c => c.Kind == "button" && c.Text == "");
                g.Host.ClickAt(sound.Rect.center.x, sound.Rect.center.y);
                Assert.True(AudioFx.Muted);
                Assert.True(g.Saved.muted);
                g.Play();
                // The start and jump sounds must still reach Host.Sounds while muted.
                g.Host.Key("space");
                Assert.Contains("start", g.Host.Sounds);
                Assert.Contains("jump", g.Host.Sounds);
            }
            // No save is passed, so the file keeps the first boot's mute: the game starts muted,
            // and unmuting plays click and writes muted false.
            using (var g = new Game(prefs: prefs))
            {
                Assert.True(AudioFx.Muted);
                var sound = g.Host.Drawn.Single(c => c.Kind == "button" && c.Text == "");
                g.Host.ClickAt(sound.Rect.center.x, sound.Rect.center.y);
                Assert.False(AudioFx.Muted);
                Assert.Equal("click", g.Host.Sounds.Last());
                Assert.False(g.Saved.muted);
            }
        }
        finally { File.Delete(prefs); }
    }

    [Fact]
    public void The_system_language_picks_russian_or_english_strings()
    {
        // ru_RU gives the Russian strings, including the controls line and, 30 frames into the new
        // player's run, the first tutorial hint. de_DE falls back to the English strings.
        using (var g = new Game("ru_RU.UTF-8"))
        {
            Assert.True(g.Shows("ВАЙБКОТ"));
            Assert.True(g.Shows("A/D или стрелки — полоса, Пробел/W — прыжок, S — нырок"));
            g.Host.Click("Вайбкодить!");
            g.Host.Wait(30);
            Assert.True(g.Shows("ВАЙБ"));
            Assert.True(g.Shows("Собирай голубые токены — они держат ВАЙБ"));
        }
        using (var g = new Game("de_DE.UTF-8"))
        {
            Assert.True(g.Shows("VIBECAT"));
            Assert.True(g.Shows("Start vibing!"));
        }
    }

    [Fact]
    public void The_camera_follows_from_the_menu_orbit_and_a_crash_shakes_sparks_and_flashes()
    {
        using var g = new Game(save: Game.Veteran);
        var cam = Camera.main.transform;
        // After 60 menu frames the camera is more than 2 ahead of the cat. After 90 running frames
        // it is more than 6 behind and level, its right axis having no y to four decimals.
        g.Host.Wait(60);
        Assert.True(cam.position.z > g.Cat.transform.position.z + 2f);
        g.Play();
        g.Host.Wait(90);
        Assert.True(cam.position.z < g.Cat.transform.position.z - 6f);
        Assert.Equal(0f, (cam.rotation * Vector3.right).y, 4);

        // The crash tilts the camera, fills at least 46 sparks and lifts the hit volume above 0.9,
        // which then fades below 0.1 within 90 frames.
        g.Until(GameState.Dying);
        Assert.NotEqual(0f, (cam.rotation * Vector3.right).y, 3);
        Assert.True(g.GM.fx.sparks.particleCount >= 46);
        Assert.True(g.GM.fx.hitVolume.weight > 0.9f);
        g.Host.Wait(90);
        Assert.True(g.GM.fx.hitVolume.weight < 0.1f);
    }
}
