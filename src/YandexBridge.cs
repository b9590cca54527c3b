using System;
using UnityEngine;
#if UNITY_WEBGL && !UNITY_EDITOR
using System.Runtime.InteropServices;
#endif

/// <summary>
/// Мост к Yandex Games SDK. В WebGL-сборке каждый вызов идёт в Plugins/YandexBridge.jslib, а ответы
/// приходят через SendMessage на объект YandexBridge. В редакторе и вне WebGL те же вызовы отвечают сразу:
/// язык системы, сохранение в PlayerPrefs, реклама «просмотрена».
/// </summary>
public class YandexBridge : MonoBehaviour
{
    /// <summary>
    /// Set in Awake and cleared in OnDestroy only while it still points to this instance.
    /// </summary>
    public static YandexBridge I { get; private set; }
    /// Пока открыта реклама или SDK поставил игру на паузу.
    public static bool IsPaused { get; private set; }
    public static event Action<bool> PauseChanged;

    const string SaveKey = "vibecat_save";

    Action<string> onLang, onLoad;
    Action<bool> onRewarded;
    Action onClosed;
    bool rewarded, adOpen, sdkPaused;

#if UNITY_WEBGL && !UNITY_EDITOR
    [DllImport("__Internal")] static extern void YaInit();
    [DllImport("__Internal")] static extern void YaLoad();
    [DllImport("__Internal")] static extern void YaSave(string json);
    [DllImport("__Internal")] static extern void YaGameReady();
    [DllImport("__Internal")] static extern void YaGameplayStart();
    [DllImport("__Internal")] static extern void YaGameplayStop();
    [DllImport("__Internal")] static extern void YaShowRewarded();
    [DllImport("__Internal")] static extern void YaShowFullscreen();
#endif

    void Awake()
    {
        I = this;
    }

    void OnDestroy()
    {
        if (I != this) return;
        I = null;
        IsPaused = false;
    }

    /// Инициализация SDK; lang получает код языка интерфейса («ru», «en», …).
    public void Init(Action<string> lang)
    {
        onLang = lang;
#if UNITY_WEBGL && !UNITY_EDITOR
        YaInit();
#else
        OnInit(Application.systemLanguage == SystemLanguage.Russian ? "ru" : "en");
#endif
    }

    /// Сохранение игрока строкой JSON (пустая строка — сохранения нет).
    public void Load(Action<string> json)
    {
        onLoad = json;
#if UNITY_WEBGL && !UNITY_EDITOR
        YaLoad();
#else
        OnLoad(PlayerPrefs.GetString(SaveKey, ""));
#endif
    }

    public void Save(string json)
    {
#if UNITY_WEBGL && !UNITY_EDITOR
        YaSave(json);
#else
        PlayerPrefs.SetString(SaveKey, json);
        PlayerPrefs.Save();
#endif
    }

    public void GameReady()
    {
#if UNITY_WEBGL && !UNITY_EDITOR
        YaGameReady();
#endif
    }

    public void GameplayStart()
    {
#if UNITY_WEBGL && !UNITY_EDITOR
        YaGameplayStart();
#endif
    }

    public void GameplayStop()
    {
#if UNITY_WEBGL && !UNITY_EDITOR
        YaGameplayStop();
#endif
    }

    /// Видео за награду: rewarded(true), только если награда пришла и видео закрыто.
    public void ShowRewarded(Action<bool> rewarded)
    {
        onRewarded = rewarded;
        this.rewarded = false;
#if UNITY_WEBGL && !UNITY_EDITOR
        SetAdOpen(true);
        YaShowRewarded();
#else
        OnRewarded();
        OnRewardedClosed();
#endif
    }

    /// Полноэкранная реклама: closed вызывается после закрытия или ошибки.
    public void ShowFullscreen(Action closed)
    {
        onClosed = closed;
#if UNITY_WEBGL && !UNITY_EDITOR
        SetAdOpen(true);
        YaShowFullscreen();
#else
        OnFullscreenClosed();
#endif
    }

    // ---- ответы из YandexBridge.jslib (SendMessage) ----

    void OnInit(string lang)
    {
        var cb = onLang;
        onLang = null;
        cb?.Invoke(lang);
    }

    void OnLoad(string json)
    {
        var cb = onLoad;
        onLoad = null;
        cb?.Invoke(json);
    }

    void OnRewarded() { rewarded = true; }

    void OnRewardedClosed()
    {
        SetAdOpen(false);
        var cb = onRewarded;
        onRewarded = null;
        cb?.Invoke(rewarded);
    }

    void OnFullscreenClosed()
    {
        SetAdOpen(false);
        var cb = onClosed;
        onClosed = null;
        cb?.Invoke();
    }

    // game_api_pause / game_api_resume
    void OnSdkPause() { sdkPaused = true; UpdatePause(); }
    void OnSdkResume() { sdkPaused = false; UpdatePause(); }

    void SetAdOpen(bool open) { adOpen = open; UpdatePause(); }

    void UpdatePause()
    {
        var paused = adOpen || sdkPaused;
        if (paused == IsPaused) return;
        IsPaused = paused;
        PauseChanged?.Invoke(paused);
    }
}
