/*
 * Draws the whole game interface with immediate-mode GUI, choosing what to show from the game
 * manager's current state: a loading label, the main menu, the in-run HUD with hint, reward popups
 * and toasts, the pause overlay and the end-of-run panel. Update subscribes to the manager's toast
 * and popup events once the manager exists, and records when the score or combo jumps; OnGUI reads
 * those timestamps to briefly enlarge the text. Each OnGUI pass builds styles and textures on its
 * first call, then recomputes the scale factor, virtual screen size and safe-area insets into
 * shared fields that every drawing method reads, so these must be set before any Draw call.
 * Strings containing numbers go through small caches that rebuild only when the number or language
 * changes.
 */
using UnityEngine;

/// <summary>
/// Минималистичный IMGUI-интерфейс (без спрайтов): все тексты берутся из Loc.T и переключаются языком.
/// IMGUI легко порождает аллокации каждый кадр — здесь кэш строк: строки пересоздаются
/// только при смене числа или языка, остальное рисуется без дополнительных выделений.
/// </summary>
public class UIManager : MonoBehaviour
{
    /// <summary>
    /// Shared palette: Green and Orange serve both as text colours and as button tints, and Ink is
    /// the label colour of every button.
    /// </summary>
    static readonly Color Orange = new Color(1f, 0.6f, 0.15f);
    static readonly Color Green = new Color(0.42f, 1f, 0.55f);
    static readonly Color Gold = new Color(1f, 0.85f, 0.3f);
    static readonly Color Ink = new Color(0.03f, 0.05f, 0.1f);
    static readonly Color Cyan = new Color(0.35f, 0.88f, 1f);

    /// <summary>
    /// When assigned, OnGUI puts this font into GUI.skin whenever the skin holds a different one;
    /// when left empty, the skin's current font stays.
    /// </summary>
    [Tooltip("Шрифт интерфейса с кириллицей. Встроенный шрифт Unity в WebGL — только латиница!")]
    public Font uiFont;

    // Стили и текстуры создаются лениво и живут всё приложение.
    GUIStyle titleSt, brandSt, textSt, smallSt, hudSt, scoreSt, comboSt, btnSt, iconBtnSt, toastSt, hintSt, popupSt, cornerSt, panelSt, pillSt;
    /// <summary>
    /// white backs the Dim overlay, round backs panels, and gradient draws the fading menu bands.
    /// </summary>
    Texture2D white, round, gradient;
    Texture2D soundOn, soundOff;

    /// <summary>
    /// Looked up lazily in DrawPopups and reused for projecting popup positions.
    /// </summary>
    Camera cam;
    /// <summary>
    /// Prevents a second subscription and tells OnDestroy whether there is anything to unsubscribe.
    /// </summary>
    bool subscribed;

    /// <summary>
    /// The text stays set after the banner expires; DrawToast hides it by age rather than clearing
    /// it.
    /// </summary>
    string toast;
    float toastAt = -10f; // таймеры анимаций — время кадра нужно только им
    /// <summary>
    /// Next slot in the popup ring buffer; a seventh popup overwrites the oldest slot even if that
    /// one is still visible.
    /// </summary>
    int popupIdx;
    readonly Popup[] popups = new Popup[6];

    // Кэш отображаемых строк — пересоздаются только при смене источника.
    readonly IntText distText = new IntText(), tokensText = new IntText(), scoreText = new IntText(), comboText = new IntText();
    /// <summary>
    /// Each cache serves one spot on screen, so it only rebuilds when that spot's value changes;
    /// bestText is shared by the menu and the game-over panel because both use the same key.
    /// </summary>
    readonly IntText bestText = new IntText(), finalScoreText = new IntText(), toBestText = new IntText(), linesText = new IntText();

    /// <summary>
    /// The stats line formats two numbers, which IntText cannot hold, so it keeps its own cache
    /// key; -1 and a null string make the first game-over frame build it.
    /// </summary>
    int statBatteries = -1, statBestCombo = -1;
    bool statRu;
    string statTokens;

    /// <summary>
    /// Values seen in the previous Update, used only to detect increases.
    /// </summary>
    int lastScore, lastCombo;
    float scorePopAt = -10f, comboPopAt = -10f;

    // Раскладка для текущего кадра.
    float s, W, H, insetT, insetB, insetL, insetR;

    /// <summary>
    /// Number of virtual units along the shorter screen side. Example: a 1920×1080 desktop gives s
    /// = 1080 / 720 = 1.5, so W = 1280 and H = 720; a 1080×1920 portrait phone gives s = 1080 / 540
    /// = 2, so W = 540 and H = 960.
    /// </summary>
    static float RefSize => Application.isMobilePlatform
        ? (Screen.height > Screen.width ? 540f : 640f) // в портрете интерфейс крупнее
        : 720f;

    void Awake()
    {
        // Turning off GUILayout lets Unity skip the layout pass of OnGUI; every element here is
        // placed with an explicit Rect.
        useGUILayout = false;
    }

    void Update()
    {
        // Подписка ленивая: GameManager может появиться позже UIManager — дёшево проверяем наличие.
        var gm = GameManager.I;
        if (!subscribed && gm != null)
        {
            gm.OnToast += ShowToast;
            gm.OnPopup += ShowPopup;
            subscribed = true;
        }
        if (gm == null) return;

        // Счёт всплывает «поп» — замечаем рост только при сборе жетонов: редкие события не ведут себя как постоянная анимация.
        if (gm.Score >= lastScore + 5) scorePopAt = Time.unscaledTime;
        lastScore = gm.Score;

        // The threshold of 2 matches DrawHud, which shows the combo only from 2 upward.
        if (gm.Combo > lastCombo && gm.Combo >= 2) comboPopAt = Time.unscaledTime;
        lastCombo = gm.Combo;
    }

    void OnDestroy()
    {
        var gm = GameManager.I;
        if (subscribed && gm != null)
        {
            gm.OnToast -= ShowToast;
            gm.OnPopup -= ShowPopup;
        }
    }

    /// <summary>
    /// Timestamps use unscaled time so toasts and pops keep animating when Time.timeScale changes.
    /// </summary>
    void ShowToast(string text) { toast = text; toastAt = Time.unscaledTime; }

    void ShowPopup(string text, Vector3 world)
    {
        popups[popupIdx] = new Popup { text = text, world = world, at = Time.unscaledTime };
        // Wraps the index 0..5 so the six slots are reused in order.
        popupIdx = (popupIdx + 1) % popups.Length;
    }

    // ---------- Отрисовка ----------

    void OnGUI()
    {
        var gm = GameManager.I;
        if (gm == null) return;
        // Assigning the font before EnsureStyles means the styles copied from GUI.skin pick it up.
        if (uiFont != null && GUI.skin.font != uiFont) GUI.skin.font = uiFont;
        // Must run before anything below, which uses the styles.
        EnsureStyles();

        s = Mathf.Min(Screen.width, Screen.height) / RefSize;
        // From here on, every Rect is in virtual units and the matrix multiplies it by s into
        // pixels.
        GUI.matrix = Matrix4x4.Scale(new Vector3(s, s, 1f));
        W = Screen.width / s;
        H = Screen.height / s;

        // Отступы под вырез/жесты (iOS/Android safe area). IMGUI считает от верхнего левого угла,
        // в то время как safeArea — в координатах Unity (от нижнего левого) — пересчитываем.
        var sa = Screen.safeArea;
        // safeArea is measured in pixels from the bottom-left, while IMGUI measures from the top,
        // so the top inset is the gap above yMax. Example: height 2400 and yMax 2300 give 100 px,
        // which is 50 units at s = 2.
        insetT = Mathf.Max(0f, Screen.height - sa.yMax) / s;
        insetB = Mathf.Max(0f, sa.y) / s;
        insetL = Mathf.Max(0f, sa.x) / s;
        insetR = Mathf.Max(0f, Screen.width - sa.xMax) / s;

        switch (gm.State)
        {
            case GameState.Loading:
                GUI.Label(new Rect(0, 0, W, H), Loc.T("loading"), textSt);
                break;
            case GameState.Menu:
                DrawMenu(gm);
                break;
            case GameState.Playing:
                // Only the Playing state passes interactive = true, so the pause button is absent
                // while paused or dying.
                DrawHud(gm, true);
                DrawHint(gm);
                DrawPopups();
                DrawToast(gm);
                break;
            case GameState.Paused:
                DrawHud(gm, false);
                DrawPause(gm);
                break;
            case GameState.Dying:
                DrawHud(gm, false);
                DrawPopups();
                break;
            case GameState.GameOver:
                DrawGameOver(gm);
                break;
        }

        // Логотип студии — поверх любого состояния, вне безопасных отступов экрана.
        GUI.Label(new Rect(0, H - 44f - insetB, W - 18f - insetR, 36f), "studio.example", cornerSt);
    }

    // --- Главное меню ---

    void DrawMenu(GameManager gm)
    {
        // Тёмная плашка за заголовком — чтобы читался на фоне тоннеля.
        GUI.color = new Color(0f, 0f, 0f, 0.75f);
        // GUI.color tints the white gradient to 75% black. The top band is opaque at the screen
        // edge and fades downward; the second draw flips the texture coordinates so the bottom
        // band fades upward, leaving the middle 16% of the screen undimmed.
        GUI.DrawTexture(new Rect(0, 0, W, H * 0.42f), gradient);
        GUI.DrawTextureWithTexCoords(new Rect(0, H * 0.58f, W, H * 0.42f), gradient, new Rect(0, 1, 1, -1));
        GUI.color = Color.white;

        float t = Time.unscaledTime;
        // The title bobs by ±4 units in a slow sine.
        float y = H * 0.05f + Mathf.Sin(t * 1.6f) * 4f;
        Shadowed(new Rect(20f, y, W - 40f, 96f), Loc.T("title"), titleSt, 4f);
        y += 92f;
        Shadowed(new Rect(20f, y, W - 40f, 44f), Loc.T("brand"), brandSt, 2f);
        y += 50f;
        GUI.Label(new Rect(40f, y, W - 80f, 70f), Loc.T("story"), smallSt);

        float by = H * 0.66f;
        // The record line appears only after a positive best exists.
        if (gm.Data.best > 0)
            Shadowed(new Rect(0, by - 52f, W, 44f), bestText.Get(gm.Data.best, "best"), textSt, 2f);

        // Makes the Play button breathe by ±3.5% around its centre.
        float pulse = 1f + Mathf.Sin(t * 4f) * 0.035f;
        if (Button(new Rect((W - 460f) * 0.5f, by, 460f, 100f), Loc.T("play"), Green, pulse))
        {
            AudioFx.Play("click", 0.5f);
            gm.StartRun();
        }
        GUI.Label(new Rect(40f, by + 118f, W - 80f, 70f), Loc.T(Application.isMobilePlatform ? "controls_touch" : "controls_keys"), smallSt);

        // Uses the same corner rect as the HUD pause button, so both sit in one place across
        // states.
        SoundButton(gm, new Rect(W - 112f - insetR, 18f + insetT, 92f, 92f));
    }

    // --- HUD в забеге ---

    void DrawHud(GameManager gm, bool interactive)
    {
        float t = Time.unscaledTime;

        // Шкала энергии.
        float barW = Mathf.Min(360f, W * 0.36f);
        Rect bar = new Rect(24f + insetL, 22f + insetT, barW, 34f);
        // Energy as a 0..1 fraction of the maximum.
        float e = Mathf.Clamp01(gm.Energy / gm.maxEnergy);
        bool critical = gm.LowEnergy;
        GUI.backgroundColor = new Color(0, 0, 0, 0.55f);
        GUI.Box(bar, GUIContent.none, pillSt);
        // Red at 15% energy or less, green at 70% or more, blended in between; at e = 0.425 the
        // colour is halfway.
        Color fill = Color.Lerp(new Color(1f, 0.25f, 0.25f), Green, Mathf.InverseLerp(0.15f, 0.7f, e));
        // Low energy makes the fill alpha swing between 0.3 and 1.0.
        if (critical) fill.a = 0.65f + 0.35f * Mathf.Sin(t * 10f);
        GUI.backgroundColor = fill;
        // The fill is skipped below 2% and is at least 24 units wide, so the pill's 12-unit
        // rounded ends never collapse. Example: bar 360 wide and e = 0.05 gives 354 × 0.05 = 17.7,
        // which is raised to 24.
        if (e > 0.02f) GUI.Box(new Rect(bar.x + 3f, bar.y + 3f, Mathf.Max(24f, (bar.width - 6f) * e), bar.height - 6f), GUIContent.none, pillSt);
        GUI.backgroundColor = Color.white;
        GUI.Label(new Rect(bar.x + 14f, bar.y, bar.width, bar.height), Loc.T("energy"), hudSt);

        // The distance is floored, so its cached string rebuilds only when a whole unit is passed.
        Shadowed(new Rect(24f + insetL, 64f + insetT, 420f, 40f), distText.Get(Mathf.FloorToInt(gm.Distance), "distance"), hudSt, 2f);

        // Индикатор жетонов + счёт по центру (с «попом» при сборе).
        GUI.backgroundColor = Cyan;
        GUI.Box(new Rect(28f + insetL, 112f + insetT, 24f, 24f), GUIContent.none, pillSt);
        GUI.backgroundColor = Color.white;
        Shadowed(new Rect(62f + insetL, 104f + insetT, 200f, 40f), tokensText.Get(gm.Batteries, "cells"), hudSt, 2f);
        // The score grows by up to 18% and settles within 0.12 s of a pop.
        float popS = Pop(scorePopAt, 0.18f, 0.12f);
        ScaledShadowed(new Rect(0, 12f + insetT, W, 64f), scoreText.Get(gm.Score, "{0}"), scoreSt, popS);
        if (gm.Combo >= 2)
        {
            float cs = Pop(comboPopAt, 0.35f, 0.2f);
            ScaledShadowed(new Rect(0, 72f + insetT, W, 44f), comboText.Get(gm.Combo, "combo"), comboSt, cs);
        }

        if (interactive && Button(new Rect(W - 112f - insetR, 18f + insetT, 92f, 92f), "II", Orange))
            gm.SetPaused(true);
    }

    // Подсказка первого запуска: пульсирующая плашка над нижней кнопкой.
    void DrawHint(GameManager gm)
    {
        var key = gm.HintKey;
        if (key == null) return;
        // A platform-specific text is preferred: key "x" becomes "x_touch" or "x_keys", falling
        // back to "x" when Loc has no such entry.
        var inputKey = key + (Application.isMobilePlatform ? "_touch" : "_keys");
        var text = Loc.T(Loc.Has(inputKey) ? inputKey : key);
        float pulse = Mathf.Sin(Time.unscaledTime * 3f) * 3f;
        float w = Mathf.Min(W - 40f, 700f);
        // The hint sits 124 units above the bottom inset and bobs by ±3 units.
        float bottom = H - 124f - insetB;
        Rect hint = new Rect((W - w) * 0.5f, bottom + pulse, w, 92f);
        GUI.backgroundColor = new Color(0.02f, 0.03f, 0.08f, 0.82f);
        GUI.Box(hint, GUIContent.none, panelSt);
        GUI.backgroundColor = Color.white;
        GUI.Label(new Rect(hint.x + 16, hint.y, hint.width - 32, hint.height), text, hintSt);
    }

    // Тост (новое пространство, рекорд): баннер с «попом» и затуханием.
    void DrawToast(GameManager gm)
    {
        if (toast == null) return;
        // A toast lives 2.4 s: it pops during the first 0.25 s and fades over the last 0.4 s, for
        // example age 2.2 gives fade 0.5.
        float age = Time.unscaledTime - toastAt;
        if (age > 2.4f) return;
        float pop = Pop(toastAt, 0.4f, 0.25f);
        float fade = Mathf.Clamp01((2.4f - age) / 0.4f);
        // Styles are shared, so the alpha is changed only for this draw and then restored;
        // otherwise later draws with toastSt would inherit the fade.
        var prev = toastSt.normal.textColor;
        toastSt.normal.textColor = new Color(prev.r, prev.g, prev.b, fade);
        ScaledShadowed(new Rect(20f, H * 0.24f, W - 40f, 90f), toast, toastSt, pop);
        toastSt.normal.textColor = prev;
    }

    // Мировые «попы» наград: проецируем точку спавна в экран.
    void DrawPopups()
    {
        // The camera lookup is retried each frame until a main camera exists.
        if (cam == null) cam = Camera.main;
        if (cam == null) return;
        float t = Time.unscaledTime;
        for (int i = 0; i < popups.Length; i++)
        {
            var p = popups[i];
            if (p.text == null) continue;
            float age = t - p.at;
            // A popup lives 0.9 s and fades over its last 0.3 s.
            if (age > 0.9f) continue;
            // The result is in pixels from the bottom-left; a negative z means the point is behind
            // the camera, so it is skipped.
            Vector3 sp = cam.WorldToScreenPoint(p.world);
            if (sp.z < 0f) continue;
            float x = sp.x / s;
            // Converts to virtual units with y flipped, starts 40 units above the point and rises
            // 70 units per second.
            float y = (Screen.height - sp.y) / s - 40f - age * 70f;
            var col = popupSt.normal.textColor;
            popupSt.normal.textColor = new Color(col.r, col.g, col.b, Mathf.Clamp01((0.9f - age) / 0.3f));
            // A 500-unit-wide rect centred on the projected x.
            Shadowed(new Rect(x - 250f, y, 500f, 40f), p.text, popupSt, 2f);
            popupSt.normal.textColor = col;
        }
    }

    // --- Пауза ---

    void DrawPause(GameManager gm)
    {
        Dim(0.6f);
        float y = H * 0.26f;
        Shadowed(new Rect(0, y, W, 90f), Loc.T("paused"), titleSt, 4f);
        y += 130f;
        if (Button(new Rect((W - 440f) * 0.5f, y, 440f, 96f), Loc.T("resume"), Green)) gm.SetPaused(false);
        y += 116f;
        if (Button(new Rect((W - 440f) * 0.5f, y, 440f, 96f), Loc.T("menu"), new Color(0.7f, 0.74f, 0.85f))) gm.GoToMenu();
        SoundButton(gm, new Rect(W - 112f - insetR, 18f + insetT, 92f, 92f));
    }

    // --- Конец забега ---

    void DrawGameOver(GameManager gm)
    {
        Dim(0.55f);

        float panelW = Mathf.Min(W - 40f, 620f);
        // The revive row, a 92-unit button plus spacing, adds 110 units to the panel's height.
        float panelH = gm.Revived ? 500f : 610f; // блок «возродиться» есть только один раз за забег
        // Очень низкий экран (телефон горизонтально, вырез): панель целиком умещается только уменьшенной —
        // масштабируем всё содержимое, иначе «Ещё раз/Меню» уходят под нижний край.
        float fit = Mathf.Min(1f, (H - 32f) / panelH);
        var guiSaved = GUI.matrix;
        // Scaling around the screen centre keeps the centred panel centred after shrinking.
        if (fit < 1f) GUI.matrix = guiSaved * ScaleAround(new Vector2(W * 0.5f, H * 0.5f), fit);
        // When scaled, the panel is centred exactly, since scaling pulls it back on screen;
        // otherwise it keeps at least 20 units from the top.
        Rect panel = new Rect((W - panelW) * 0.5f, fit < 1f ? (H - panelH) * 0.5f : Mathf.Max(20f, (H - panelH) * 0.5f), panelW, panelH);
        GUI.backgroundColor = new Color(0.04f, 0.05f, 0.11f, 0.9f);
        GUI.Box(panel, GUIContent.none, panelSt);
        GUI.backgroundColor = Color.white;

        float y = panel.y + 22f;
        var prev = titleSt.normal.textColor;
        // The heading is gold when energy ran out and red after a crash.
        titleSt.normal.textColor = gm.EnergyDepleted ? Gold : new Color(1f, 0.38f, 0.32f);
        Shadowed(new Rect(panel.x, y, panelW, 80f), Loc.T(gm.EnergyDepleted ? "depleted" : "crashed"), titleSt);
        titleSt.normal.textColor = prev;
        y += 86f;

        Shadowed(new Rect(panel.x, y, panelW, 64f), finalScoreText.Get(gm.Score, "{0}"), scoreSt);
        y += 64f;

        if (gm.IsNewBest)
        {
            float pulse = 1f + Mathf.Sin(Time.unscaledTime * 6f) * 0.06f;
            var col = comboSt.normal.textColor;
            comboSt.normal.textColor = Gold;
            ScaledShadowed(new Rect(panel.x, y, panelW, 44f), Loc.T("newbest"), comboSt, pulse);
            comboSt.normal.textColor = col;
        }
        else
        {
            GUI.Label(new Rect(panel.x, y, panelW, 40f), bestText.Get(gm.Data.best, "best"), textSt);
            int gap = gm.Data.best - gm.Score;
            // The gap is shown only when the score is within 25% of the record. With best 1000, a
            // score of 800 gives gap 200 < 250 and is shown; a score of 700 gives 300 and is
            // hidden.
            if (gap > 0 && gap < gm.Data.best * 0.25f)
                GUI.Label(new Rect(panel.x, y + 34f, panelW, 32f), toBestText.Get(gap, "to_best"), smallSt);
        }
        y += 76f;

        GUI.Label(new Rect(panel.x, y, panelW, 30f), linesText.Get(Mathf.FloorToInt(gm.Distance), "stat_lines"), smallSt); y += 30f;
        // The stats string rebuilds only when one of its two numbers or the language flag changes.
        if (statBatteries != gm.Batteries || statBestCombo != gm.BestComboRun || statRu != Loc.IsRu || statTokens == null)
        {
            statBatteries = gm.Batteries; statBestCombo = gm.BestComboRun; statRu = Loc.IsRu;
            // The best combo is shown as at least 1.
            statTokens = string.Format(Loc.T("stat_tokens"), gm.Batteries, Mathf.Max(1, gm.BestComboRun));
        }
        GUI.Label(new Rect(panel.x, y, panelW, 30f), statTokens, smallSt);
        y += 46f;

        float btnW = Mathf.Min(panelW - 60f, 520f);
        float bx = panel.x + (panelW - btnW) * 0.5f;

        // The revive button is offered only until a revive has been used.
        if (!gm.Revived)
        {
            float m = 1f + Mathf.Sin(Time.unscaledTime * 5f) * 0.03f;
            if (Button(new Rect(bx, y, btnW, 92f), Loc.T("revive"), Orange, m)) gm.Revive();
            y += 108f;
        }
        if (Button(new Rect(bx, y, btnW, 92f), Loc.T("again"), Green))
        {
            AudioFx.Play("click", 0.5f);
            gm.Restart();
        }
        y += 108f;
        if (Button(new Rect(bx, y, btnW, 80f), Loc.T("menu"), new Color(0.7f, 0.74f, 0.85f))) gm.GoToMenu();

        // The matrix is restored before the sound button, so that button stays unscaled in the
        // screen corner.
        GUI.matrix = guiSaved;
        SoundButton(gm, new Rect(W - 112f - insetR, 18f + insetT, 92f, 92f));
    }

    // ---------- Примитивы рисования ----------

    // Возвращает true в кадре нажатия. scale — пульс вокруг центра.
    bool Button(Rect r, string text, Color color, float scale = 1f)
    {
        var saved = GUI.matrix;
        // Composes the pulse with the current matrix, so the global scale still applies; a scale
        // of 1 skips it.
        if (!Mathf.Approximately(scale, 1f)) GUI.matrix = saved * ScaleAround(r.center, scale);
        GUI.backgroundColor = color;
        bool hit = GUI.Button(r, text, btnSt);
        GUI.backgroundColor = Color.white;
        GUI.matrix = saved;
        return hit;
    }

    void SoundButton(GameManager gm, Rect r)
    {
        GUI.backgroundColor = new Color(0.25f, 0.3f, 0.45f, 0.9f);
        // The click is read before the icon is drawn, so the icon lands on top of the button; the
        // mute toggles after both are drawn.
        bool hit = GUI.Button(r, GUIContent.none, iconBtnSt);
        GUI.backgroundColor = Color.white;
        var icon = AudioFx.Muted ? soundOff : soundOn;
        GUI.DrawTexture(new Rect(r.x + 18f, r.y + 18f, r.width - 36f, r.height - 36f), icon);
        if (hit) gm.ToggleMute();
    }

    void Dim(float alpha)
    {
        GUI.color = new Color(0, 0, 0, alpha);
        // The white texture tinted by GUI.color gives a full-screen black veil of the given
        // opacity.
        GUI.DrawTexture(new Rect(0, 0, W, H), white);
        GUI.color = Color.white;
    }

    // Текст с тёмной тенью для читаемости на любом фоне (офсетом в IMGUI задаём смещение Rect).
    static void Shadowed(Rect r, string text, GUIStyle st, float offset = 3f)
    {
        // The shadow takes 55% of the text's alpha, so fading text fades its shadow too.
        var col = st.normal.textColor;
        st.normal.textColor = new Color(0, 0, 0, col.a * 0.55f);
        GUI.Label(new Rect(r.x + offset, r.y + offset, r.width, r.height), text, st);
        st.normal.textColor = col;
        GUI.Label(r, text, st);
    }

    void ScaledShadowed(Rect r, string text, GUIStyle st, float scale)
    {
        var saved = GUI.matrix;
        if (!Mathf.Approximately(scale, 1f)) GUI.matrix = saved * ScaleAround(r.center, scale);
        Shadowed(r, text, st);
        GUI.matrix = saved;
    }

    /// <summary>
    /// Moves c to the origin, scales, then moves it back, so c stays fixed. Example: with c = (100,
    /// 50) and k = 2, point (110, 50) maps to (120, 50).
    /// </summary>
    static Matrix4x4 ScaleAround(Vector2 c, float k)
    {
        return Matrix4x4.TRS(new Vector3(c.x, c.y, 0), Quaternion.identity, new Vector3(k, k, 1f))
             * Matrix4x4.TRS(new Vector3(-c.x, -c.y, 0), Quaternion.identity, Vector3.one);
    }

    // Пружинный «поп»: 1 + amount·((1 − p)²) за duration секунд после события.
    static float Pop(float at, float amount, float duration)
    {
        // Example: amount 0.18 and duration 0.12, at a = 0.06 give p = 0.5 and return 1 + 0.18 ×
        // 0.25 = 1.045. A timestamp in the future returns 1.
        float a = Time.unscaledTime - at;
        if (a < 0f || a > duration) return 1f;
        float p = 1f - a / duration;
        return 1f + amount * p * p;
    }

    // ---------- Стили и текстуры ----------

    void EnsureStyles()
    {
        // A null titleSt marks the first call; all styles and textures are built together, so a
        // non-null titleSt means every one of them exists.
        if (titleSt != null) return;

        white = Texture2D.whiteTexture;
        round = RoundTex(64, 22f);
        gradient = GradientTex();
        soundOn = SpeakerTex(true);
        soundOff = SpeakerTex(false);

        // Most styles below copy titleSt, so they inherit bold type, centring and word wrap.
        titleSt = new GUIStyle(GUI.skin.label) { fontSize = 72, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter, wordWrap = true };
        titleSt.normal.textColor = Green;
        brandSt = new GUIStyle(titleSt) { fontSize = 34 };
        brandSt.normal.textColor = Orange;

        textSt = new GUIStyle(GUI.skin.label) { fontSize = 30, alignment = TextAnchor.MiddleCenter, wordWrap = true };
        textSt.normal.textColor = Color.white;
        smallSt = new GUIStyle(textSt) { fontSize = 24 };
        smallSt.normal.textColor = new Color(0.78f, 0.82f, 0.92f);

        hudSt = new GUIStyle(GUI.skin.label) { fontSize = 30, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleLeft };
        hudSt.normal.textColor = Color.white;
        scoreSt = new GUIStyle(titleSt) { fontSize = 54 };
        scoreSt.normal.textColor = Color.white;
        comboSt = new GUIStyle(titleSt) { fontSize = 34 };
        comboSt.normal.textColor = Gold;
        toastSt = new GUIStyle(titleSt) { fontSize = 42 };
        toastSt.normal.textColor = Gold;
        hintSt = new GUIStyle(textSt) { fontSize = 30, fontStyle = FontStyle.Bold };
        popupSt = new GUIStyle(titleSt) { fontSize = 28 };
        popupSt.normal.textColor = new Color(1f, 0.93f, 0.45f);
        cornerSt = new GUIStyle(smallSt) { alignment = TextAnchor.LowerRight, fontStyle = FontStyle.Bold };
        cornerSt.normal.textColor = new Color(1f, 0.6f, 0.15f, 0.8f);

        // The 24-unit slices cover the 22-unit rounded corners of the 64-pixel texture, so panels
        // and buttons stretch without distorting them.
        var border = new RectOffset(24, 24, 24, 24);
        panelSt = new GUIStyle { border = border };
        panelSt.normal.background = round;
        pillSt = new GUIStyle { border = new RectOffset(12, 12, 12, 12) };
        pillSt.normal.background = RoundTex(32, 11f);

        btnSt = new GUIStyle(GUI.skin.button) { fontSize = 34, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter, border = border };
        // Hover is at full brightness, normal at 0.88 and pressed at 0.7; the colour itself comes
        // from GUI.backgroundColor in Button.
        var hoverTex = RoundTex(64, 22f); var normalTex = RoundTex(64, 22f, 0.88f); var pressedTex = RoundTex(64, 22f, 0.7f);
        btnSt.normal.background = normalTex; btnSt.hover.background = hoverTex; btnSt.active.background = pressedTex; btnSt.focused.background = normalTex; btnSt.onNormal.background = normalTex;
        btnSt.normal.textColor = btnSt.hover.textColor = btnSt.active.textColor = btnSt.focused.textColor = Ink;
        // The icon button starts as a copy of the text button style.
        iconBtnSt = new GUIStyle(btnSt);
    }

    // Скруглённый прямоугольник со сглаженным краем (фон для плашек и кнопок).
    static Texture2D RoundTex(int size, float radius, float brightness = 1f)
    {
        var t = new Texture2D(size, size, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear };
        var px = new Color32[size * size];
        float centre = size * 0.5f;
        // Brightness scales only RGB; the alpha carries the shape.
        byte v = (byte)(255f * brightness);
        for (int y = 0; y < size; y++)
            for (int x = 0; x < size; x++)
            {
                // Distance from the pixel centre to an inner square shrunk by the radius. Example:
                // size 64 and radius 22 give centre 32 and an inner half-size of 10. Edge pixel
                // (0, 32): dx = 21.5 and a = 22 − 21.5 + 0.5 = 1. Corner pixel (0, 0): d ≈ 30.4
                // and a = 0. The +0.5 gives a one-pixel soft edge.
                float dx = Mathf.Max(0f, Mathf.Abs(x + 0.5f - centre) - (centre - radius));
                float dy = Mathf.Max(0f, Mathf.Abs(y + 0.5f - centre) - (centre - radius));
                float d = Mathf.Sqrt(dx * dx + dy * dy);
                float a = Mathf.Clamp01(radius - d + 0.5f);
                px[y * size + x] = new Color32(v, v, v, (byte)(255f * a));
            }
        // Apply uploads without mipmaps and drops the CPU copy of the pixels, so the texture
        // cannot be edited later.
        t.SetPixels32(px); t.Apply(false, true);
        return t;
    }

    // Вертикальный градиент для плашек фона: прозрачный низ — непрозрачный верх.
    static Texture2D GradientTex()
    {
        // One pixel wide and stretched across the width; only the vertical alpha matters.
        var t = new Texture2D(1, 64, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp };
        for (int y = 0; y < 64; y++)
        {
            // Alpha eases from 0 at row 0 to 1 at row 63.
            float a = Mathf.SmoothStep(0f, 1f, y / 63f);
            t.SetPixel(0, y, new Color(1, 1, 1, a));
        }
        t.Apply(false, true);
        return t;
    }

    // Иконка громкости/без звука, нарисованная сеткой 64×64.
    static Texture2D SpeakerTex(bool on)
    {
        var t = new Texture2D(64, 64, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear };
        var px = new Color32[64 * 64];
        for (int y = 0; y < 64; y++)
            for (int x = 0; x < 64; x++)
            {
                float a = 0f;
                // Корпус динамика (смещён влево) и конус.
                if (x >= 8 && x <= 20 && y >= 24 && y <= 40) a = 1f;
                // The cone widens from a half-height of 8 to 20 across x 21..34, starting from the
                // body's edge.
                if (x > 20 && x <= 34)
                {
                    float k = (x - 20) / 14f;
                    float half = Mathf.Lerp(8f, 20f, k);
                    if (Mathf.Abs(y - 32f) <= half) a = 1f;
                }
                if (on)
                {
                    // Две дуги справа.
                    float r = Mathf.Sqrt((x - 34f) * (x - 34f) + (y - 32f) * (y - 32f));
                    // Two rings of radius 13 and 22 around (34, 32), each about 5 pixels thick,
                    // clipped to x > 38 and to a vertical spread set by the radius.
                    if (x > 38 && (Mathf.Abs(r - 13f) < 2.6f || Mathf.Abs(r - 22f) < 2.6f) && Mathf.Abs(y - 32f) < r * 0.75f) a = 1f;
                }
                else
                {
                    // Крест (без звука).
                    float dx = x - 49f, dy = y - 32f;
                    // Two diagonals, each about 4 pixels wide, crossing at (49, 32) inside a
                    // 20-pixel square.
                    if (Mathf.Abs(dx) < 10f && Mathf.Abs(dy) < 10f && (Mathf.Abs(dx - dy) < 2.8f || Mathf.Abs(dx + dy) < 2.8f)) a = 1f;
                }
                // Alpha is only 0 or 1 here; softening comes from bilinear filtering when the
                // texture is scaled.
                px[y * 64 + x] = new Color32(255, 255, 255, (byte)(255f * a));
            }
        t.SetPixels32(px); t.Apply(false, true);
        return t;
    }

    /// <summary>
    /// Строка с числом в кэше: Loc.T + string.Format вызываются только при изменении числа/языка —
    /// в кадрах без изменений OnGUI не порождает мусора.
    /// </summary>
    sealed class IntText
    {
        /// <summary>
        /// int.MinValue together with the null text check makes the first Get build the string.
        /// </summary>
        int value = int.MinValue;
        string key, text;
        bool ru;

        public string Get(int v, string fmtKey)
        {
            // A change of the number, of the format key or of the language flag triggers a
            // rebuild; otherwise the same string instance is returned.
            if (v != value || fmtKey != key || ru != Loc.IsRu || text == null)
            {
                value = v;
                key = fmtKey;
                ru = Loc.IsRu;
                text = string.Format(Loc.T(fmtKey), v);
            }
            return text;
        }
    }

    /// <summary>
    /// A default slot has null text, which DrawPopups treats as empty.
    /// </summary>
    struct Popup
    {
        public string text;
        public Vector3 world;
        public float at;
    }
}
