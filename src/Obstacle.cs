using UnityEngine;

/// <summary>
/// Препятствие или бонус на полосе.
/// </summary>
public enum ObstacleKind
{
    Bug,        // перепрыгнуть нельзя — только сменить полосу
    Error,
    Conflict,   // только перепрыгнуть
    Wall,
    PushBranch,
    Merge,
    Arrow,
    Battery     // токен вайба
}

public class Obstacle : MonoBehaviour
{
    public ObstacleKind kind;
    [Tooltip("Узел, который покачивается (у багов)")]
    public Transform wiggle;

    /// <summary>
    /// Runtime-only state, kept out of serialization so prefabs and scenes never store it.
    /// </summary>
    [System.NonSerialized] public bool passed;
    [System.NonSerialized] public float seed;
}
