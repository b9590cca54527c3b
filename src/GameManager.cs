/*
 * Runs one endless-run session and what surrounds it. A singleton MonoBehaviour holds the run
 * state and derives speed, difficulty and score from distance. It drains and refills energy and
 * exposes hooks that other components call for crashes, tokens, near misses and perfect jumps,
 * while InputHelper polls keyboard, mouse and touch. Start chains bridge Init, language setup,
 * save loading and GameReady through nested callbacks, so the menu state appears only after the
 * save arrives. State moves Menu → Playing ↔ Paused → Dying → GameOver, Revive returns to Playing,
 * and Restart and GoToMenu pass through the interstitial gate; time scale is recomputed each frame
 * and SaveData is written through the bridge after each change worth keeping.
 */
using UnityEngine;

/// <summary>
/// Центральный менеджер: состояние забега, баланс, реклама и сохранения через YandexBridge.
/// Порядок старта: Init → загрузка сохранения → GameReady.
/// </summary>
[DefaultExecutionOrder(-50)]
public class GameManager : MonoBehaviour
{
    /// <summary>
    /// Singleton set in Awake and cleared in OnDestroy only if it still points at this instance.
    /// </summary>
    public static GameManager I { get; private set; }

    // ---- состояние забега ----
    public GameState State { get; private set; }
    public float Distance { get; private set; }
    public int Batteries { get; private set; }
    public float Energy { get; private set; }
    public bool Revived { get; private set; }
    public bool EnergyDepleted { get; private set; } // конец — пустой вайб, а не баг
    public bool IsNewBest { get; private set; }
    public int Combo { get; private set; }
    public int BestComboRun { get; private set; }
    /// <summary>
    /// -10 puts the last token far outside comboWindow, so the first token of a run always starts
    /// the combo at 1.
    /// </summary>
    public float LastTokenTime { get; private set; } = -10f;
    public bool TutorialRun { get; private set; }

    // Очки растут с пройденным кодом И за мастерство (комбо токенов, близкий пролёт, идеальный прыжок).
    public int Score => Mathf.FloorToInt(Distance) + bonusScore;

    /// 0 на старте, ~0.75 на дистанции 2000, →1 дальше.
    public float Difficulty => DifficultyAt(Distance);

    /// Скорость приближается к максимуму по экспоненте и предела не достигает.
    /// speedRamp — за сколько строк кода скорость проходит ~63% пути.
    public float Speed => SpeedAt(Distance);
    /// <summary>
    /// Current speed as 0..1 between baseSpeed and maxSpeed; with defaults, distance 1700 gives
    /// about 0.63.
    /// </summary>
    public float Speed01 => Mathf.InverseLerp(baseSpeed, maxSpeed, Speed);
    /// <summary>
    /// With the default maxEnergy of 100 this is true below 25 energy, and only while Playing, so
    /// pause or dying never counts as low.
    /// </summary>
    public bool LowEnergy => State == GameState.Playing && Energy < maxEnergy * 0.25f;

    // ---- баланс (можно крутить в инспекторе без перекомпиляции) ----
    [Header("Скорость")]
    public float baseSpeed = 10f;
    public float maxSpeed = 25f;
    [Tooltip("За сколько строк кода скорость проходит ~63% пути от базовой к максимальной")]
    public float speedRamp = 1700f;

    [Header("Вайб")]
    public float maxEnergy = 100f;
    [Tooltip("Сколько вайба даёт один токен")]
    public float batteryEnergy = 5f;
    [Tooltip("Расход вайба в секунду: в начале и на максимальной сложности")]
    public float drainStart = 3f;
    public float drainEnd = 8.5f;

    [Header("Очки")]
    public int tokenScore = 2;        // каждый токен умножается на текущее комбо (до ×10)
    public int nearMissScore = 15;
    public int perfectJumpScore = 10;
    [Tooltip("Окно (с), в которое надо взять следующий токен, чтобы комбо продолжилось")]
    public float comboWindow = 1.15f;

    [Header("Ссылки (заполняет меню «Вайбкот/1. Собрать сцену»)")]
    public PlayerController player;
    public TrackSpawner track;
    public CameraFollow cameraRig;
    public Fx fx;
    public SaveData Data { get; private set; } = new SaveData();

    public event System.Action<string> OnToast;     // подсказки и milestones в HUD
    public event System.Action<string, Vector3> OnPopup; // всплывающая надпись у игрока

    /// <summary>
    /// Exponential approach: with defaults, d = 1700 gives 1 − e⁻¹ ≈ 0.632, so speed ≈ 10 + 15 ×
    /// 0.632 ≈ 19.5; negative distances clamp to 0 and give baseSpeed.
    /// </summary>
    public float SpeedAt(float d) =>
        Mathf.Lerp(baseSpeed, maxSpeed, 1f - Mathf.Exp(-Mathf.Max(0f, d) / speedRamp));

    /// <summary>
    /// Stays 0 for the first 40 units, then d = 2000 gives 1 − e^(−1960/1400) ≈ 0.75; Update also
    /// uses it to set energy drain.
    /// </summary>
    public float DifficultyAt(float d) => 1f - Mathf.Exp(-Mathf.Max(0f, d - 40f) / 1400f);

    /// <summary>
    /// Score from skill events, added on top of floored distance; only StartRun resets it.
    /// </summary>
    int bonusScore;
    /// <summary>
    /// EndRun banks only Batteries − bankedBatteries, so a revived run that ends again does not add
    /// its earlier tokens twice.
    /// </summary>
    int bankedBatteries;   // уже попали в Data.totalBatteries (монеты копятся за забег)
    /// <summary>
    /// Counts WithInterstitial calls; reset to 0 whenever an ad is shown.
    /// </summary>
    int runsSinceAd;
    /// <summary>
    /// Distance of the next commit toast; starts at 500 and steps by 500.
    /// </summary>
    int nextMilestone;
    /// <summary>
    /// True while a rewarded or fullscreen ad is open; Revive and WithInterstitial refuse to start
    /// another one.
    /// </summary>
    bool adBusy;
    /// <summary>
    /// Allows one forgiven crash per tutorial run; reset in StartRun.
    /// </summary>
    bool tutorialForgiven;
    float hitStop;
    /// <summary>
    /// Time scale used when neither paused nor in hit-stop; a crash sets it to 0.35 and it returns
    /// to 1 when dying ends, on revive, start and menu.
    /// </summary>
    float slowMo = 1f;
    float dyingTimer;
    float lowBeepTimer;

    // ======================= жизненный цикл =======================

    void Awake()
    {
        I = this;
        Application.targetFrameRate = 60;
        SelectQuality();

        // Мост создаём ЕСЛИ СЦЕНА этого не сделала — страховка от сцены без префаба.
        if (YandexBridge.I == null)
        {
            var go = new GameObject("YandexBridge");
            go.AddComponent<YandexBridge>();
        }
        // Static event, so OnDestroy must unsubscribe or the bridge would keep a reference to a
        // destroyed manager.
        YandexBridge.PauseChanged += OnExternalPause;
    }

    /// Качество по платформе: берём уровень, в имени которого есть «Mobile» или «PC».
    static void SelectQuality()
    {
        string want = Application.isMobilePlatform ? "Mobile" : "PC";
        var names = QualitySettings.names;
        for (int i = 0; i < names.Length; i++)
        {
            // Takes the first level whose name contains the word, ignoring case; if none matches,
            // the current level stays.
            if (names[i].IndexOf(want, System.StringComparison.OrdinalIgnoreCase) >= 0)
            {
                if (QualitySettings.GetQualityLevel() != i) QualitySettings.SetQualityLevel(i);
                return;
            }
        }
    }

    void OnDestroy()
    {
        YandexBridge.PauseChanged -= OnExternalPause;
        if (I == this) I = null;
    }

    /// <summary>
    /// The nesting enforces order: language is set before loading starts, and GameReady fires only
    /// after Data, mute state and the menu world are ready.
    /// </summary>
    void Start()
    {
        // 1) Ждём инициализации SDK и выставляем язык.
        YandexBridge.I.Init(lang =>
        {
            Loc.SetLanguage(lang);

            // 2) Загружаем сохранение
            YandexBridge.I.Load(json =>
            {
                // An empty save keeps the default SaveData; bad JSON or a null parse result also
                // gives a fresh one, so Data is never null.
                if (!string.IsNullOrEmpty(json))
                { try { Data = JsonUtility.FromJson<SaveData>(json) ?? new SaveData(); } catch { Data = new SaveData(); } }

                AudioFx.SetMuted(Data.muted);
                player.ResetRun();      // прогретый в фоне мир
                track.ResetTrack(false);
                State = GameState.Menu;

                // 3) Ready ПОСЛЕ загрузки: критерий Яндекса — «интерфейс доступен сразу после вызова».
                YandexBridge.I.GameReady();
            });
        });
    }

    void Update()
    {
        // Runs before any state check, so time scale follows pause and slow motion in every state.
        UpdateTimeScale();

        // Dying отсчитывается по unscaledDeltaTime: таймер идёт и при замедленном времени.
        if (State == GameState.Dying)
        {
            dyingTimer -= Time.unscaledDeltaTime;
            // Restoring slowMo lets the game over screen run at normal speed.
            if (dyingTimer <= 0f) { State = GameState.GameOver; slowMo = 1f; }
            return;
        }

        if (InputHelper.PausePressed())
        {
            if (State == GameState.Playing) SetPaused(true);
            else if (State == GameState.Paused) SetPaused(false);
        }

        if (State != GameState.Playing) return;

        // Distance is the player's forward z, never below 0.
        Distance = Mathf.Max(0f, player.transform.position.z);
        // Scaled deltaTime, so drain slows with slow motion; at distance 2000 with defaults it is
        // about 3 + 5.5 × 0.75 ≈ 7.1 per second.
        Energy -= Mathf.Lerp(drainStart, drainEnd, Difficulty) * Time.deltaTime;

        // Clamped to 0 before ending so the bar reads empty; EndRun(true) marks the end as
        // depleted.
        if (Energy <= 0f) { Energy = 0f; AudioFx.Play("depleted", 0.7f); EndRun(true); return; }

        // Низкий вайб: короткий пульс раз в 1.1 с
        if (LowEnergy)
        {
            lowBeepTimer -= Time.deltaTime;
            if (lowBeepTimer <= 0f) { AudioFx.Play("lowvibe", 0.3f); lowBeepTimer = 1.1f; }
        }
        else lowBeepTimer = 0f;

        // The combo lapses once more than comboWindow seconds pass after the last token;
        // CollectBattery applies the same test when the next token arrives.
        if (Combo > 0 && Time.time - LastTokenTime > comboWindow) { Combo = 0; }

        // Passing the tutorial end saves the flag at once; TutorialRun stays true until the next
        // StartRun, so crash forgiveness still applies for the rest of this run.
        if (TutorialRun && !Data.tutorialDone && Distance > track.TutorialEnd)
        {
            Data.tutorialDone = true;
            OnToast?.Invoke(Loc.T("hint_go"));
            Persist();
        }

        // At most one milestone per frame; at 500 the toast shows 1, at 1000 it shows 2.
        if (Distance >= nextMilestone)
        {
            OnToast?.Invoke(string.Format(Loc.T("sector"), nextMilestone / 500));
            AudioFx.Play("milestone", 0.6f);
            if (fx) fx.Milestone(player.transform.position);
            if (cameraRig) cameraRig.KickFov(6f);
            nextMilestone += 500;
        }
    }

    void UpdateTimeScale()
    {
        // Unscaled time, so the countdown continues while timeScale is 0.02.
        if (hitStop > 0f) hitStop -= Time.unscaledDeltaTime;
        float want;
        // Priority: external or in-game pause freezes time, hit-stop nearly freezes it, otherwise
        // slowMo applies.
        if (YandexBridge.IsPaused || State == GameState.Paused) want = 0f;
        else if (hitStop > 0f) want = 0.02f;
        else want = slowMo;
        if (!Mathf.Approximately(Time.timeScale, want)) Time.timeScale = want;
    }

    /// Подсказка-ключ для HUD: учебные уровни и предупреждение о низком вайбе.
    public string HintKey
    {
        get
        {
            if (State != GameState.Playing) return null;
            // Track hints by distance win over the low vibe warning and stop as soon as
            // tutorialDone is set, even mid-run.
            if (TutorialRun && !Data.tutorialDone)
            {
                var k = track.HintAt(Distance);
                if (k != null) return k;
            }
            // Data.runs grows in EndRun, so this warning appears only while fewer than three
            // finished runs are saved.
            if (LowEnergy && Data.runs < 3) return "low_vibe";
            return null;
        }
    }

    // ======================= управление забегом =======================

    public void StartRun()
    {
        Distance = 0f; Batteries = 0; bankedBatteries = 0; bonusScore = 0; Energy = maxEnergy;
        Revived = false; EnergyDepleted = false; IsNewBest = false; Combo = 0; BestComboRun = 0;
        LastTokenTime = -10f; nextMilestone = 500; slowMo = 1f; hitStop = 0f; tutorialForgiven = false;
        TutorialRun = !Data.tutorialDone;

        player.ResetRun();
        track.ResetTrack(TutorialRun);

        State = GameState.Playing;
        AudioFx.Play("start", 0.5f);
        YandexBridge.I.GameplayStart();
    }

    public void Crash(Vector3 at)
    {
        // Ignored outside Playing or while the player is invulnerable, so one collision cannot end
        // the run twice.
        if (State != GameState.Playing || player.Invulnerable) return;

        // Туториал прощает первое столкновение
        if (TutorialRun && !tutorialForgiven)
        {
            tutorialForgiven = true;
            AudioFx.Play("bump", 0.6f);
            if (cameraRig) cameraRig.AddTrauma(0.35f);
            if (fx) fx.Hit(at, false);
            player.Stumble(1.6f);
            // Costs 10 energy but never leaves less than 15: 50 becomes 40, while 12 rises to 15.
            Energy = Mathf.Max(15f, Energy - 10f);
            OnToast?.Invoke(Loc.T("tutorial_oops"));
            return;
        }

        AudioFx.Play("hit", 0.8f);
        if (fx) fx.Hit(at, true);
        if (cameraRig) cameraRig.AddTrauma(0.85f);
        // Near-freezes time for 0.085 unscaled seconds, then runs at 0.35 speed through the dying
        // timer.
        hitStop = 0.085f; slowMo = 0.35f;
        EndRun(false);
    }

    void EndRun(bool depleted)
    {
        EnergyDepleted = depleted;
        State = GameState.Dying;
        // Unscaled seconds before GameOver: 0.9 for an empty bar, 0.8 for a crash.
        dyingTimer = depleted ? 0.9f : 0.8f;
        Combo = 0;
        YandexBridge.I.GameplayStop();
        player.OnCrash(depleted);

        Data.runs++;
        Data.totalBatteries += Batteries - bankedBatteries;
        bankedBatteries = Batteries;
        if (BestComboRun > Data.bestCombo) Data.bestCombo = BestComboRun;
        // IsNewBest compares with the saved best before overwriting it and is cleared only in
        // StartRun.
        if (Score > Data.best) { Data.best = Score; IsNewBest = true; }
        // Saved at once so totals and records survive closing the game on the death screen.
        Persist();
        // Экран смерти показываем СРАЗУ — реклама перед ним была бы странной
        // (полноэкранная реклама не должна вылезать неожиданно). Перед следующим СТАРТОМ — да.
    }

    // ======================= события игры =======================

    public void CollectBattery(Vector3 at)
    {
        if (State != GameState.Playing) return;
        Batteries++;
        // Within comboWindow of the last token the combo grows by one, capped at 99; otherwise it
        // restarts at 1.
        Combo = (Time.time - LastTokenTime <= comboWindow) ? Mathf.Min(Combo + 1, 99) : 1;
        LastTokenTime = Time.time;
        if (Combo > BestComboRun) BestComboRun = Combo;
        // The multiplier caps at 10: with tokenScore 2, combo 3 adds 6 and combo 12 adds 20.
        bonusScore += tokenScore * Mathf.Min(Combo, 10);
        // Capped at maxEnergy: 98 + 5 gives 100.
        Energy = Mathf.Min(maxEnergy, Energy + batteryEnergy);
        AudioFx.PlayCoin(Combo);
        if (fx) fx.TokenPop(at, Combo);
    }

    public void NearMiss(Vector3 at)
    {
        if (State != GameState.Playing) return;
        bonusScore += nearMissScore;
        // Near misses also refill 2 energy, capped at maxEnergy.
        Energy = Mathf.Min(maxEnergy, Energy + 2f);
        AudioFx.Play("nearmiss", 0.5f);
        if (fx) fx.NearMiss(at);
        if (cameraRig) cameraRig.KickFov(3f);
        OnPopup?.Invoke(string.Format(Loc.T("nearmiss"), nearMissScore), at);
    }

    public void PerfectJump(Vector3 at)
    {
        if (State != GameState.Playing) return;
        bonusScore += perfectJumpScore;
        AudioFx.Play("perfect", 0.45f);
        // Score only, no energy; reuses the near-miss effect.
        if (fx) fx.NearMiss(at);
        OnPopup?.Invoke(string.Format(Loc.T("perfect"), perfectJumpScore), at);
    }

    // ======================= кнопки =======================

    public void Revive()
    {
        // One revive per run, only from GameOver after the dying timer, and never while another ad
        // is open.
        if (Revived || adBusy || State != GameState.GameOver) return;
        adBusy = true;
        YandexBridge.I.ShowRewarded(ok =>
        {
            adBusy = false;
            // State is checked again because the game may have left GameOver while the ad was
            // showing.
            if (!ok || State != GameState.GameOver) return; // закрыл без просмотра — экран остаётся
            Revived = true;
            EnergyDepleted = false;        // баг исправлен — больше не «вайб пуст»
            // Raises energy to at least 60% of max and keeps more if it was higher.
            Energy = Mathf.Max(Energy, maxEnergy * 0.6f);
            // Clears the track from just behind the player forward, so the revived player does not
            // meet the hazard that ended the run.
            track.ClearAhead(player.transform.position.z - 3f, 40f);
            player.Revive();
            slowMo = 1f;
            State = GameState.Playing;
            AudioFx.Play("revive", 0.6f);
            YandexBridge.I.GameplayStart();
        });
    }

    /// «Ещё раз»: между забегами — межстраничная реклама, но не чаще раза в два вызова.
    public void Restart() => WithInterstitial(() => StartRun());
    /// <summary>
    /// Resets player and track as on first load, without the tutorial layout.
    /// </summary>
    public void GoToMenu() => WithInterstitial(() =>
    {
        player.ResetRun(); track.ResetTrack(false);
        slowMo = 1f; State = GameState.Menu;
    });

    public void SetPaused(bool paused)
    {
        // Only Playing ↔ Paused transitions happen; other states ignore the call, so focus loss
        // and external pause can call it freely.
        if (paused && State == GameState.Playing)
        { State = GameState.Paused; YandexBridge.I.GameplayStop(); }
        else if (!paused && State == GameState.Paused)
        { State = GameState.Playing; YandexBridge.I.GameplayStart(); }
    }

    public void ToggleMute()
    {
        Data.muted = !Data.muted;
        AudioFx.SetMuted(Data.muted);
        // The click plays only after unmuting, as audible confirmation.
        if (!Data.muted) AudioFx.Play("click", 0.5f);
        Persist();
    }

    // ======================= реклама и внешние паузы Яндекса =======================

    void WithInterstitial(System.Action then)
    {
        // While an ad is open the request is dropped, not queued.
        if (adBusy) return;
        runsSinceAd++;
        // Calls 1, 3, 5 run directly; calls 2, 4, 6 show an ad first.
        if (runsSinceAd < 2) { then(); return; } // межстраничная — только на каждый второй вызов

        runsSinceAd = 0;
        adBusy = true;
        // The action runs in the ad callback, so the next run or menu begins only after the ad
        // closes.
        YandexBridge.I.ShowFullscreen(() => { adBusy = false; then(); });
    }

    void OnExternalPause(bool paused)
    {
        // Audio follows the external pause both ways, but gameplay is only paused here; resuming
        // is left to the player.
        AudioListener.pause = paused;
        if (paused) SetPaused(true);
        // Applies the new time scale now instead of waiting for the next Update.
        UpdateTimeScale();
    }

    void OnApplicationFocus(bool focus)
    {
        // Losing focus pauses a running game; regaining it does not resume.
        if (!focus) SetPaused(true);
    }

    void Persist()
    {
        // Writes the whole SaveData as JSON on each call.
        YandexBridge.I.Save(JsonUtility.ToJson(Data));
    }
}

/// Ввод: клавиатура и мышь через новую Input System + касания пальцем одновременно.
public static class InputHelper
{
    public static bool LeftPressed()
    {
        var k = UnityEngine.InputSystem.Keyboard.current;
        // With no keyboard present every key check returns false.
        return k != null && (k.aKey.wasPressedThisFrame || k.leftArrowKey.wasPressedThisFrame);
    }

    public static bool RightPressed()
    {
        var k = UnityEngine.InputSystem.Keyboard.current;
        return k != null && (k.dKey.wasPressedThisFrame || k.rightArrowKey.wasPressedThisFrame);
    }

    public static bool JumpPressed()
    {
        var k = UnityEngine.InputSystem.Keyboard.current;
        return k != null && (k.spaceKey.wasPressedThisFrame || k.wKey.wasPressedThisFrame || k.upArrowKey.wasPressedThisFrame);
    }

    public static bool DropPressed()
    {
        var k = UnityEngine.InputSystem.Keyboard.current;
        return k != null && (k.sKey.wasPressedThisFrame || k.downArrowKey.wasPressedThisFrame);
    }

    public static bool PausePressed()
    {
        var k = UnityEngine.InputSystem.Keyboard.current;
        return k != null && (k.escapeKey.wasPressedThisFrame || k.pKey.wasPressedThisFrame);
    }

    /// Только что нажатый указатель (тап/клик) — позиция для свайпа она тоже даёт.
    public static bool PointerDown(out Vector2 pos)
    {
        // Touch wins over mouse when both press in the same frame; pos is default when neither
        // does.
        var t = UnityEngine.InputSystem.Touchscreen.current;
        if (t != null && t.primaryTouch.press.wasPressedThisFrame)
        { pos = t.primaryTouch.position.ReadValue(); return true; }
        var m = UnityEngine.InputSystem.Mouse.current;
        if (m != null && m.leftButton.wasPressedThisFrame)
        { pos = m.position.ReadValue(); return true; }
        pos = default;
        return false;
    }

    public static bool PointerHeld(out Vector2 pos)
    {
        // Same priority as PointerDown, but true on every frame the press is held.
        var t = UnityEngine.InputSystem.Touchscreen.current;
        if (t != null && t.primaryTouch.press.isPressed)
        { pos = t.primaryTouch.position.ReadValue(); return true; }
        var m = UnityEngine.InputSystem.Mouse.current;
        if (m != null && m.leftButton.isPressed)
        { pos = m.position.ReadValue(); return true; }
        pos = default;
        return false;
    }
}
