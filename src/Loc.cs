/*
 * Provides two-language text lookup: a static table maps each key to a Russian and an English
 * string, SetLanguage picks one side from a language code, and T returns that side or the key
 * itself. Russian is the default until SetLanguage runs, and callers fill {0} and {1} placeholders
 * with string.Format.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Мини-локализация: язык приходит от моста строкой, строки — двуязычные словари
/// прямо в коде, Unity Localization не нужен.
/// </summary>
public static class Loc
{
    public const string Brand = "rentedor.app";
    /// <summary>
    /// Starts true, so lookups before the bridge reports a language return Russian.
    /// </summary>
    static bool ru = true;
    /// <summary>
    /// Index 0 holds Russian and index 1 English; every entry needs both, since T indexes the array
    /// directly.
    /// </summary>
    static readonly Dictionary<string, string[]> Strings = new Dictionary<string, string[]>
    {
        ["title"]          = new[] { "ВАЙБКОТ", "VIBECAT" },
        ["brand"]          = new[] { "от rentedor.app", "by rentedor.app" },
        ["story"]          = new[] { "Ночь перед релизом rentedor.app. Вайбкот бежит по коду к кнопке Deploy!",
                                     "The night before the rentedor.app release. Vibecat races through the code to Deploy!" },
        ["play"]           = new[] { "Вайбкодить!", "Start vibing!" },
        ["best"]           = new[] { "Рекорд: {0}", "Best: {0}" },
        ["controls_touch"] = new[] { "Свайп влево/вправо — полоса, вверх — прыжок, вниз — нырок",
                                     "Swipe left/right to change lane, up to jump, down to dive" },
        ["controls_keys"]  = new[] { "A/D или стрелки — полоса, Пробел/W — прыжок, S — нырок",
                                     "A/D or arrows to change lane, Space/W to jump, S to dive" },
        ["distance"]       = new[] { "{0} строк кода", "{0} lines of code" },
        ["cells"]          = new[] { "{0}", "{0}" },
        ["energy"]         = new[] { "ВАЙБ", "VIBE" },
        ["paused"]         = new[] { "Пауза", "Paused" },
        ["resume"]         = new[] { "Продолжить", "Resume" },
        ["menu"]           = new[] { "В меню", "Menu" },
        ["crashed"]        = new[] { "Поймал баг!", "Caught a bug!" },
        ["depleted"]       = new[] { "Вайб кончился!", "Out of vibe!" },
        ["score"]          = new[] { "Очки: {0}", "Score: {0}" },
        ["newbest"]        = new[] { "Новый рекорд!", "New best!" },
        ["to_best"]        = new[] { "До рекорда не хватило {0}", "{0} short of your best" },
        ["revive"]         = new[] { "Откатить баг (реклама)", "Roll back (watch ad)" },
        ["again"]          = new[] { "Ещё раз", "Try again" },
        ["sector"]         = new[] { "Коммит #{0} запушен!", "Commit #{0} pushed!" },
        ["loading"]        = new[] { "Загрузка...", "Loading..." },
        ["combo"]          = new[] { "КОМБО ×{0}", "COMBO ×{0}" },
        ["nearmiss"]       = new[] { "Чуть не словил! +{0}", "Close call! +{0}" },
        ["perfect"]        = new[] { "Идеальный прыжок! +{0}", "Perfect jump! +{0}" },
        ["stat_lines"]     = new[] { "Строк кода: {0}", "Lines of code: {0}" },
        ["stat_tokens"]    = new[] { "Токенов: {0}   Комбо: ×{1}", "Tokens: {0}   Combo: ×{1}" },
        ["hint_tokens"]    = new[] { "Собирай голубые токены — они держат ВАЙБ",
                                     "Grab blue tokens to keep your VIBE up" },
        ["hint_bug_touch"] = new[] { "BUG не перепрыгнуть! Свайп влево или вправо",
                                     "You can't jump a BUG! Swipe left or right" },
        ["hint_bug_keys"]  = new[] { "BUG не перепрыгнуть! Жми A/D или стрелки",
                                     "You can't jump a BUG! Press A/D or arrows" },
        ["hint_conflict_touch"] = new[] { "CONFLICT — свайп вверх, чтобы перепрыгнуть",
                                          "CONFLICT — swipe up to jump over" },
        ["hint_conflict_keys"]  = new[] { "CONFLICT — жми Пробел, чтобы перепрыгнуть",
                                          "CONFLICT — press Space to jump over" },
        ["hint_go"]        = new[] { "Отлично! Теперь — к Deploy!", "Nice! Now run to Deploy!" },
        ["tutorial_oops"]  = new[] { "Ой! В первый раз прощаем", "Oops! First one's on us" },
        ["low_vibe"]       = new[] { "Вайб на нуле — собирай токены!", "Vibe is low — grab tokens!" },
    };

    public static bool IsRu => ru;

    public static void SetLanguage(string lang)
    {
        // Null or empty falls back to Russian; lowercasing makes RU and ru match.
        lang = string.IsNullOrEmpty(lang) ? "ru" : lang.ToLowerInvariant();
        // Only the exact codes ru, be, kk, uk and uz select Russian; anything else, including a
        // regional form like ru-RU, selects English.
        ru = lang == "ru" || lang == "be" || lang == "kk" || lang == "uk" || lang == "uz";
    }

    /// <summary>
    /// Unknown keys return the key unchanged, e.g. T("foo") gives "foo", so missing text shows on
    /// screen instead of throwing.
    /// </summary>
    public static string T(string key) =>
        Strings.TryGetValue(key, out var pair) ? pair[ru ? 0 : 1] : key;

    /// <summary>
    /// Lets callers tell a real entry from the key fallback of T.
    /// </summary>
    public static bool Has(string key) => Strings.ContainsKey(key);
}
