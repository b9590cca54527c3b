// WebGL-сторона YandexBridge.cs: работает с Yandex Games SDK страницы (YaGames) и отвечает
// через SendMessage объекту YandexBridge.
mergeInto(LibraryManager.library, {
  $Ya: { sdk: null, player: null },

  YaInit__deps: ['$Ya'],
  YaInit: function () {
    YaGames.init().then(function (sdk) {
      Ya.sdk = sdk;
      sdk.on('game_api_pause', function () { SendMessage('YandexBridge', 'OnSdkPause'); });
      sdk.on('game_api_resume', function () { SendMessage('YandexBridge', 'OnSdkResume'); });
      SendMessage('YandexBridge', 'OnInit', sdk.environment.i18n.lang || 'ru');
    }).catch(function () { SendMessage('YandexBridge', 'OnInit', 'ru'); });
  },

  YaLoad__deps: ['$Ya'],
  YaLoad: function () {
    if (!Ya.sdk) { SendMessage('YandexBridge', 'OnLoad', ''); return; }
    Ya.sdk.getPlayer({ scopes: false }).then(function (player) {
      Ya.player = player;
      return player.getData(['save']);
    }).then(function (data) {
      SendMessage('YandexBridge', 'OnLoad', (data && data.save) || '');
    }).catch(function () {
      Ya.player = null; // сохранение не прочитано — не пишем поверх него
      SendMessage('YandexBridge', 'OnLoad', '');
    });
  },

  YaSave__deps: ['$Ya'],
  YaSave: function (json) {
    if (Ya.player) Ya.player.setData({ save: UTF8ToString(json) }, true);
  },

  YaGameReady__deps: ['$Ya'],
  YaGameReady: function () {
    if (Ya.sdk) Ya.sdk.features.LoadingAPI.ready();
  },

  YaGameplayStart__deps: ['$Ya'],
  YaGameplayStart: function () {
    if (Ya.sdk) Ya.sdk.features.GameplayAPI.start();
  },

  YaGameplayStop__deps: ['$Ya'],
  YaGameplayStop: function () {
    if (Ya.sdk) Ya.sdk.features.GameplayAPI.stop();
  },

  // Награда — только если пришёл onRewarded и видео закрылось.
  YaShowRewarded__deps: ['$Ya'],
  YaShowRewarded: function () {
    if (!Ya.sdk) { SendMessage('YandexBridge', 'OnRewardedClosed'); return; }
    Ya.sdk.adv.showRewardedVideo({ callbacks: {
      onRewarded: function () { SendMessage('YandexBridge', 'OnRewarded'); },
      onClose: function () { SendMessage('YandexBridge', 'OnRewardedClosed'); },
      onError: function () { SendMessage('YandexBridge', 'OnRewardedClosed'); }
    } });
  },

  YaShowFullscreen__deps: ['$Ya'],
  YaShowFullscreen: function () {
    if (!Ya.sdk) { SendMessage('YandexBridge', 'OnFullscreenClosed'); return; }
    Ya.sdk.adv.showFullscreenAdv({ callbacks: {
      onClose: function () { SendMessage('YandexBridge', 'OnFullscreenClosed'); },
      onError: function () { SendMessage('YandexBridge', 'OnFullscreenClosed'); }
    } });
  }
});
