/// <summary>
/// Состояние игры. Loading — первое (по умолчанию): сохранение ещё не загружено, UIManager рисует «Загрузка...».
/// </summary>
public enum GameState
{
    Loading,
    Menu,
    Playing,
    Paused,
    Dying,
    GameOver,
    Revive
}
