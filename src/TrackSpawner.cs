/*
 * Streams an endless three-lane runner track: a fixed set of road segments is built once and moved
 * forward as the player passes, and rows of obstacles and tokens are spawned ahead from pools up
 * to viewDistance. ResetTrack must run first; it builds everything through EnsureBuilt, clears
 * live objects, lays segments from four lengths behind z = 0 and can insert a scripted tutorial.
 * Update then recycles segments, tops up rows, checks close calls and pools objects 20 units
 * behind the player. Row layout asks GameManager for difficulty and speed at each z, and nextRowZ,
 * lastFree and rowsSinceBreak carry state between rows.
 */
using System.Collections.Generic;
using UnityEngine;

// RunnerBugs-style endless track. The road is built out of pooled straight segments that
// we leapfrog as the cat runs; consistent merge conflicts / bugs / token pickups are
// streamed ahead, difficulty ramping with distance.
public class TrackSpawner : MonoBehaviour
{
    /// <summary>
    /// Only its position is read. With no player, Update does nothing and FillRows measures the
    /// horizon from z = 0.
    /// </summary>
    public Transform player;
    /// <summary>
    /// Lane centres sit at -1, 0 and 1 times this value, so the default gives x = -2.5, 0 and 2.5.
    /// A lane is recovered from x by dividing by it.
    /// </summary>
    public float laneWidth = 2.5f;
    public float segmentLength = 30f;
    /// <summary>
    /// With segmentLength this fixes the segment count in EnsureBuilt: ceil((150 + 50) / 30) + 3 =
    /// 10 by default.
    /// </summary>
    public float viewDistance = 150f;
    /// <summary>
    /// Z of the first generated row after a reset without tutorial. BuildTutorial overrides it with
    /// 205.
    /// </summary>
    public float safeStart = 45f;

    [Header("Материалы (заполняет «Вайбкот/1. Собрать сцену»)")]
    public Material groundMat;
    public Material sidewalkMat;
    public Material stripeMat;
    public Material edgeMat;
    public Material blockMat;
    public Material barrierMat;
    public Material batteryMat;
    public Material buildingMat;
    public Material windowMat;
    public Material windowMat2;
    public Material billboardMat;
    public Material billboardFrameMat;
    [Tooltip("Второй вид фасадов (первый — buildingMat)")] public Material facadeMatB;
    [Tooltip("Неоновые рекламы rentedor.app на билбордах (сгенерированы GPT Image)")]
    public Material[] adMats;
    [Tooltip("Панорама ночного города на цилиндре вокруг кота (шейдер Vibecat/Backdrop)")]
    public Material backdropMat;
    public Material darkMat;
    public Material eyeMat;
    [Tooltip("Материал 3D-надписей (шейдер Vibecat/Text3D: с глубиной и туманом)")]
    public Material textMat;
    [Tooltip("То же без тумана — для надписи DEPLOY в небе")]
    public Material skyTextMat;
    [Tooltip("Шрифт для 3D-надписей (rentedor.app, BUG)")] public Font brandFont;
    [Tooltip("Небо с надписью DEPLOY — едет вместе с котом")]
    public Transform sky;

    /// <summary>
    /// 175 after a tutorial reset, 0 otherwise.
    /// </summary>
    public float TutorialEnd { get; private set; }

    /// <summary>
    /// Three lanes plus 1.5 units of shoulder: 2.5 * 3 + 1.5 = 9 by default.
    /// </summary>
    private float RoadWidth { get { return laneWidth * 3f + 1.5f; } }

    /// <summary>
    /// Road, sidewalks and lines are built once per segment. The four dynamic meshes and the
    /// billboard placement are rewritten by PlaceSegment every time the segment moves.
    /// </summary>
    private class Segment
    {
        public Transform root;
        public Mesh buildingsA, buildingsB;   // фасады двух видов
        public Mesh codeA, codeB;             // окна-штрихкод (два тона)
        public Transform billboard;
        public Renderer billboardPanel;
    }

    /// <summary>
    /// Filled once by EnsureBuilt; during play segments are only moved, never added or removed.
    /// </summary>
    private readonly List<Segment> segments = new List<Segment>();
    /// <summary>
    /// Bugs and conflicts have different geometry, so each kind has its own pool, and
    /// ReleaseObstacleAt routes an object back by its kind.
    /// </summary>
    private readonly Stack<Obstacle> bugPool = new Stack<Obstacle>();
    private readonly Stack<Obstacle> conflictPool = new Stack<Obstacle>();
    private readonly Stack<Battery> tokenPool = new Stack<Battery>();
    /// <summary>
    /// ResetTrack, ClearAhead and Update walk this list backwards because each release removes the
    /// entry at the current index.
    /// </summary>
    private readonly List<Obstacle> activeObstacles = new List<Obstacle>();
    private readonly List<Battery> activeTokens = new List<Battery>();
    private readonly List<Hint> hints = new List<Hint>();
    /// <summary>
    /// Scratch builders reused across calls: mb for a segment's static parts, bldA/bldB and
    /// codeA/codeB for geometry that PlaceSegment rewrites, and obstacleMb for obstacle details.
    /// ToMesh writes into a new Mesh, so clearing a builder afterwards leaves earlier meshes
    /// intact.
    /// </summary>
    private readonly MeshBuilder mb = new MeshBuilder();
    private readonly MeshBuilder bldA = new MeshBuilder(), bldB = new MeshBuilder(), codeA = new MeshBuilder(), codeB = new MeshBuilder();
    private readonly MeshBuilder obstacleMb = new MeshBuilder();

    /// <summary>
    /// nextSegZ is where the next recycled segment goes. nextRowZ is where the next obstacle row or
    /// token break starts.
    /// </summary>
    private float nextSegZ, nextRowZ;
    /// <summary>
    /// The free lane (-1, 0 or 1) of the last pattern row, or the end lane of the last token snake.
    /// Tight-gap rows step from it.
    /// </summary>
    private int lastFree;
    /// <summary>
    /// Counts pattern rows since the last token break. When it reaches breakEvery, SpawnNextRow
    /// emits a token snake instead of obstacles.
    /// </summary>
    private int rowsSinceBreak;
    private int breakEvery = 9;
    private int segCounter;
    /// <summary>
    /// Set by EnsureBuilt. Until then Update returns early, because segments and pools don't exist
    /// yet.
    /// </summary>
    private bool built;
    private Transform poolRoot;
    private Mesh cube;
    /// <summary>
    /// Base emission read from the copied frame material. Update scales it every frame.
    /// </summary>
    private Color frameEmission;

    /// <summary>
    /// Both ends of the range are inclusive in HintAt.
    /// </summary>
    private struct Hint { public float from, to; public string key; }

    private void Awake()
    {
        // A dynamic font can regenerate its atlas texture, so the text materials are synced now
        // and again on every rebuild event. Otherwise they would keep a stale texture.
        SyncFontTexture();
        Font.textureRebuilt += OnFontRebuilt;
        // The backdrop is parented to sky, which Update moves with the player.
        BuildBackdrop();
    }

    /// <summary>
    /// Unsubscribes from the static font event so it no longer calls this destroyed component.
    /// </summary>
    private void OnDestroy() { Font.textureRebuilt -= OnFontRebuilt; }

    private void OnFontRebuilt(Font f)
    {
        if (f == brandFont) SyncFontTexture();
    }

    private void SyncFontTexture()
    {
        // Without a brand font or its material there is no atlas to share, and the text materials
        // keep their current texture.
        if (brandFont == null || brandFont.material == null) return;
        var tex = brandFont.material.mainTexture;
        if (textMat) textMat.mainTexture = tex;
        if (skyTextMat) skyTextMat.mainTexture = tex;
    }

    // ---------- public API used by GameManager ----------

    public void ResetTrack(bool tutorial)
    {
        // Builds segments and pools on the first call. Then every live obstacle and token goes
        // back to its pool, iterating backwards because each release removes from the list.
        EnsureBuilt();
        for (int i = activeObstacles.Count - 1; i >= 0; i--) ReleaseObstacleAt(i);
        for (int i = activeTokens.Count - 1; i >= 0; i--) ReleaseTokenAt(i);

        // Lays all segments end to end from four lengths behind the origin. Ten segments of 30
        // cover z = -120 to 180, leaving nextSegZ at 180. segCounter restarts, so the billboard
        // sides alternate from +x again.
        nextSegZ = -segmentLength * 4f;
        segCounter = 0;
        foreach (var s in segments)
        {
            PlaceSegment(s, nextSegZ);
            nextSegZ += segmentLength;
        }

        // Row state restarts at safeStart. BuildTutorial, when requested, overrides nextRowZ and
        // lastFree afterwards.
        nextRowZ = safeStart;
        lastFree = 0;
        rowsSinceBreak = 0;
        // The integer Random.Range excludes its upper bound, so the first break comes after 7 to
        // 10 pattern rows.
        breakEvery = Random.Range(7, 11);
        hints.Clear();
        TutorialEnd = 0f;

        if (tutorial) BuildTutorial();
        // Fills rows up to the horizon immediately, so the track ahead is populated before the
        // first Update.
        FillRows();
    }

    /// <summary>Убрать препятствия в окне [fromZ, fromZ+length].</summary>
    public void ClearAhead(float fromZ, float length)
    {
        // The window is inclusive at both ends, and only obstacles are removed; tokens inside it
        // stay.
        for (int i = activeObstacles.Count - 1; i >= 0; i--)
        {
            float z = activeObstacles[i].transform.position.z;
            if (z >= fromZ && z <= fromZ + length) ReleaseObstacleAt(i);
        }
    }

    public void ReleaseToken(Battery b)
    {
        // A token missing from the active list is only deactivated and not pushed, so a token
        // already released never enters the pool twice.
        int i = activeTokens.IndexOf(b);
        if (i >= 0) ReleaseTokenAt(i);
        else b.gameObject.SetActive(false);
    }

    public string HintAt(float z)
    {
        // Returns the first matching hint in insertion order, or null when no range contains z.
        for (int i = 0; i < hints.Count; i++)
            if (z >= hints[i].from && z <= hints[i].to) return hints[i].key;
        return null;
    }

    // ---------- spawning ----------

    private void Update()
    {
        if (player == null || !built) return;
        float playerZ = player.position.z;
        // In the menu, segments stay put but rows are still filled.
        bool inMenu = GameManager.I != null && GameManager.I.State == GameState.Menu;

        // leapfrog road segments
        for (int i = 0; i < segments.Count; i++)
        {
            var s = segments[i];
            // A segment is recycled once its far end is more than 20 units behind the player, and
            // it jumps to nextSegZ ahead of all the others. For example, a segment at z = 0 ends
            // at 30 and moves once the player passes z = 50.
            if (!inMenu && s.root.position.z + segmentLength < playerZ - 20f)
            {
                PlaceSegment(s, nextSegZ);
                nextSegZ += segmentLength;
            }
        }
        FillRows();

        var gm = GameManager.I;
        float px = player.position.x;
        float now = Time.time;

        for (int i = activeObstacles.Count - 1; i >= 0; i--)
        {
            var o = activeObstacles[i];
            float oz = o.transform.position.z;
            // passed is reset only by SpawnObstacle. So the close-call check runs once per spawn,
            // when the obstacle falls 0.9 units behind, and only in the Playing state.
            if (!o.passed && oz < playerZ - 0.9f)
            {
                o.passed = true;
                if (gm != null && gm.State == GameState.Playing) CheckCloseCall(o, px, gm);
            }
            // Bug bodies sway about ±7 degrees of yaw and ±3 of roll. The seed, in [0, 10),
            // offsets the phase so neighbours don't move in step.
            if (o.wiggle) o.wiggle.localRotation = Quaternion.Euler(0f, Mathf.Sin(now * 7f + o.seed) * 7f, Mathf.Sin(now * 11f + o.seed) * 3f);
            // Uses the same 20-unit margin behind the player as segment recycling.
            if (oz < playerZ - 20f) ReleaseObstacleAt(i);
        }
        for (int i = activeTokens.Count - 1; i >= 0; i--)
            if (activeTokens[i].transform.position.z < playerZ - 20f) ReleaseTokenAt(i);

        // pulsing billboard frame
        if (billboardFrameMat) billboardFrameMat.SetColor("_EmissionColor", frameEmission * (0.75f + 0.25f * Mathf.Sin(now * 3f)));

        // небо следует за котом
        if (sky) sky.position = new Vector3(0f, 0f, playerZ);
    }

    /// <summary>
    /// Bug: the player's x is within 1.2 lane widths (3 units, so the same or an adjacent lane) and
    /// the last lane change was under 0.42 s ago, which calls NearMiss. Conflict: within 0.6 lane
    /// widths (1.5 units, the same lane) and a jump under 0.3 s ago, which calls PerfectJump. The
    /// effect is placed 1.6 up at the obstacle's z.
    /// </summary>
    private void CheckCloseCall(Obstacle o, float px, GameManager gm)
    {
        var pc = gm.player;
        float dx = Mathf.Abs(o.transform.position.x - px);
        var pos = new Vector3(px, 1.6f, o.transform.position.z);
        if (o.kind == ObstacleKind.Bug)
        {
            if (dx < laneWidth * 1.2f && Time.time - pc.LastLaneChangeTime < 0.42f) gm.NearMiss(pos);
        }
        else
        {
            if (dx < laneWidth * 0.6f && Time.time - pc.LastJumpTime < 0.3f) gm.PerfectJump(pos);
        }
    }

    private void FillRows()
    {
        // The guard caps the work at 64 rows per call, so a large jump in the player's z cannot
        // loop for long in one frame.
        float playerZ = player != null ? player.position.z : 0f;
        float horizon = playerZ + viewDistance;
        int guard = 0;
        while (nextRowZ < horizon && guard++ < 64) SpawnNextRow();
    }

    private void SpawnNextRow()
    {
        var gm = GameManager.I;
        float z = nextRowZ;
        // Without a GameManager, difficulty is 0 and speed is 10.
        float diff = gm != null ? gm.DifficultyAt(z) : 0f;
        float speed = gm != null ? gm.SpeedAt(z) : 10f;

        // gap stays roomy early (everyone survives the first minute) and only tightens late
        float gapTime = Mathf.Lerp(1.2f, 0.66f, diff);
        // Spacing is the distance covered in gapTime seconds, at least 10 units. At diff 0 and
        // speed 10 that is 1.2 s and 12 units; at diff 1 and speed 20 it is 0.66 s and 13.2 units.
        float advance = Mathf.Max(10f, speed * gapTime);

        // A break places a token snake over 1.8 advances and moves the next row 2 advances on, so
        // the snake is followed by an empty stretch. The next break then comes 7 to 11 rows later.
        if (rowsSinceBreak >= breakEvery)
        {
            SpawnTokenSnake(z, advance * 1.8f);
            nextRowZ += advance * 2f;
            rowsSinceBreak = 0;
            breakEvery = Random.Range(7, 12);
            return;
        }

        SpawnPatternRow(z, diff, gapTime);
        rowsSinceBreak++;
        nextRowZ += advance;
    }

    // A row the player can always solve by moving to a different lane.
    private void SpawnPatternRow(float z, float d, float gapTime)
    {
        // While gapTime is at least 0.9 (difficulty up to about 0.56), the free lane is any of the
        // three. After that it moves at most one lane from the previous row's free lane.
        int freeLane = gapTime >= 0.9f ? Random.Range(-1, 2) : Mathf.Clamp(lastFree + Random.Range(-1, 2), -1, 1);

        // A full conflict wall appears with a 6% chance at difficulty 0, rising to 16% at 1. It
        // leaves no free lane, and the early return leaves lastFree unchanged.
        if (Random.value < Mathf.Lerp(0.06f, 0.16f, d))
        {
            // the CONFLICT wall: block every lane, with an arc of five tokens over it
            for (int l = -1; l <= 1; l++) SpawnObstacle(ObstacleKind.Conflict, l, z);
            SpawnTokenArc(lastFree, z, 5);
            return;
        }

        // a and b are the two lanes other than freeLane: free -1 gives 0 and 1, free 0 gives -1
        // and 1, free 1 gives -1 and 0.
        int a = freeLane == -1 ? 0 : -1;
        int b = freeLane == 1 ? 0 : 1;
        // Both lanes are blocked 30% of the time at difficulty 0, rising to 82%; otherwise only
        // one of a or b gets an obstacle. Each obstacle is a conflict with probability
        // conflictBias, which eases from 50% to 40%.
        bool bothBlocked = Random.value < Mathf.Lerp(0.30f, 0.82f, d);
        float conflictBias = Mathf.Lerp(0.5f, 0.4f, d);

        if (bothBlocked)
        {
            SpawnObstacle(Random.value < conflictBias ? ObstacleKind.Conflict : ObstacleKind.Bug, a, z);
            SpawnObstacle(Random.value < conflictBias ? ObstacleKind.Conflict : ObstacleKind.Bug, b, z);
        }
        else
        {
            SpawnObstacle(Random.value < conflictBias ? ObstacleKind.Conflict : ObstacleKind.Bug, Random.value < 0.5f ? a : b, z);
        }
        float r = Random.value;

        // 62% of rows get 3 to 5 tokens in the free lane. They start 7.5 before the row and sit
        // 1.8 apart, so even five end at z - 0.3, ahead of the obstacles.
        if (r < 0.62f)
        {
            SpawnTokenLine(freeLane, z - 7.5f, 3 + Random.Range(0, 3));
        }
        else if (r < 0.8f && bothBlocked)
        {
            // In another 18% of rows with both lanes blocked, one blocked lane is picked. Only if
            // it holds a conflict at this z does it get an arc of three tokens; the lane comes
            // from rounding x / laneWidth.
            int odd = Random.value < 0.5f ? a : b;
            foreach (var ob in activeObstacles)
            {
                if (ob.kind == ObstacleKind.Conflict && Mathf.Abs(ob.transform.position.z - z) < 0.1f &&
                    Mathf.RoundToInt(ob.transform.position.x / laneWidth) == odd)
                {
                    SpawnTokenArc(odd, z, 3);
                    break;
                }
            }
        }

        lastFree = freeLane;
    }

    // Hand-built opener so every run starts with a readable HUD and friendly first bug.
    private void BuildTutorial()
    {
        // Fixed absolute-z layout: tokens from z = 22, one centre bug at 75, a conflict wall at
        // 118 with an arc in every lane, then bugs at 160 on both sides with tokens leading down
        // the centre. Each hint range ends just past its obstacle.
        SpawnTokenLine(0, 22f, 6);
        hints.Add(new Hint { from = 0f, to = 40f, key = "hint_tokens" });

        SpawnObstacle(ObstacleKind.Bug, 0, 75f);
        SpawnTokenLine(-1, 61f, 4);
        hints.Add(new Hint { from = 48f, to = 76f, key = "hint_bug" });

        for (int l = -1; l <= 1; l++) SpawnObstacle(ObstacleKind.Conflict, l, 118f);   // урок жёлтой стены
        for (int l = -1; l <= 1; l++) SpawnTokenArc(l, 118f, 3);
        hints.Add(new Hint { from = 92f, to = 119f, key = "hint_conflict" });

        SpawnObstacle(ObstacleKind.Bug, -1, 160f);
        SpawnObstacle(ObstacleKind.Bug, 1, 160f);
        SpawnTokenLine(0, 147f, 4);
        hints.Add(new Hint { from = 136f, to = 161f, key = "hint_bug" });

        // Generated rows resume at 205, 30 units past the tutorial's end, with lastFree centred
        // and the break counter restarted.
        TutorialEnd = 175f;
        nextRowZ = 205f;
        lastFree = 0;
        rowsSinceBreak = 0;
    }

    private void SpawnTokenLine(int lane, float startZ, int count)
    {
        // Tokens sit 0.9 up and 1.8 apart, running forward from startZ.
        for (int i = 0; i < count; i++)
            SpawnToken(new Vector3(lane * laneWidth, 0.9f, startZ + i * 1.8f));
    }

    private void SpawnTokenArc(int lane, float centerZ, int count)
    {
        for (int i = 0; i < count; i++)
        {
            // t runs from -1 to 1, and a single token uses 0 to avoid dividing by zero. With
            // height 1 + (1 - t²) * 0.95 and z offset ±2.6, five tokens sit at heights 1, 1.71,
            // 1.95, 1.71, 1 and offsets -2.6, -1.3, 0, 1.3, 2.6.
            float t = count == 1 ? 0f : (i / (count - 1f)) * 2f - 1f;
            SpawnToken(new Vector3(lane * laneWidth, 1f + (1f - t * t) * 0.95f, centerZ + t * 2.6f));
        }
    }

    private void SpawnTokenSnake(float startZ, float length)
    {
        int lane = lastFree;
        // About one token per 2.2 units, never fewer than 6. For example, a length of 21.6 gives
        // 10 tokens 2.16 apart.
        int count = Mathf.Max(6, Mathf.RoundToInt(length / 2.2f));
        float dz = length / count;
        for (int i = 0; i < count; i++)
        {
            // Every third token the lane steps left or right, clamped to the road, so a step past
            // an edge keeps the current lane.
            if (i > 0 && i % 3 == 0) lane = Mathf.Clamp(lane + (Random.value < 0.5f ? -1 : 1), -1, 1);
            SpawnToken(new Vector3(lane * laneWidth, 0.9f, startZ + i * dz));
        }
        // The snake's end lane becomes lastFree, so the next tight row's free lane starts near
        // where the player was led.
        lastFree = lane;
    }

    // ---------- pooling ----------

    private void SpawnObstacle(ObstacleKind kind, int lane, float z)
    {
        var pool = kind == ObstacleKind.Bug ? bugPool : conflictPool;
        // An empty pool makes a new object, so pools grow on demand.
        var obj = pool.Count > 0 ? pool.Pop() : MakeObstacle(kind);
        obj.transform.position = new Vector3(lane * laneWidth, 0f, z);
        // Resetting passed and seed gives a reused obstacle a fresh close-call check and a new
        // wiggle phase.
        obj.passed = false;
        obj.seed = Random.value * 10f;
        obj.gameObject.SetActive(true);
        activeObstacles.Add(obj);
    }

    private void SpawnToken(Vector3 pos)
    {
        var obj = tokenPool.Count > 0 ? tokenPool.Pop() : MakeToken();
        obj.transform.position = pos;
        obj.gameObject.SetActive(true);
        activeTokens.Add(obj);
    }

    private void ReleaseObstacleAt(int i)
    {
        var obj = activeObstacles[i];
        // Removal is by index, which is why every caller iterates from the end.
        activeObstacles.RemoveAt(i);
        obj.gameObject.SetActive(false);
        (obj.kind == ObstacleKind.Bug ? bugPool : conflictPool).Push(obj);
    }

    private void ReleaseTokenAt(int i)
    {
        var obj = activeTokens[i];
        activeTokens.RemoveAt(i);
        obj.gameObject.SetActive(false);
        tokenPool.Push(obj);
    }

    // ---------- world building ----------

    private void EnsureBuilt()
    {
        if (built) return;
        built = true;
        cube = MeshBuilder.CreateCube();

        poolRoot = new GameObject("Pool").transform;
        poolRoot.SetParent(transform, false);

        if (billboardFrameMat)
        {
            billboardFrameMat = new Material(billboardFrameMat); // не трогаем ассет при анимации эмиссии
            frameEmission = billboardFrameMat.GetColor("_EmissionColor");
        }

        // Enough segments to span viewDistance plus 50 units, with three more beyond that.
        int segCount = Mathf.CeilToInt((viewDistance + 50f) / segmentLength) + 3;
        for (int i = 0; i < segCount; i++) segments.Add(BuildSegment());

        // Prewarms 14 bugs, 14 conflicts and 70 tokens, all inactive under poolRoot.
        for (int i = 0; i < 14; i++)
        {
            bugPool.Push(MakeObstacle(ObstacleKind.Bug));
            conflictPool.Push(MakeObstacle(ObstacleKind.Conflict));
        }
        for (int i = 0; i < 70; i++) tokenPool.Push(MakeToken());
    }

    private Segment BuildSegment()
    {
        var s = new Segment();
        s.root = new GameObject("Segment").transform;
        // Geometry spans local z from 0 to segmentLength, so root.position marks the segment's
        // near end.
        s.root.SetParent(transform, false);

        float roadW = RoadWidth;
        float half = segmentLength * 0.5f;
        float len = segmentLength;

        mb.Clear();
        // The slab is 0.5 thick with its top at y = 0. Tile 10 repeats the texture every 10 units,
        // three times along a 30-unit segment.
        mb.AddBox(new Vector3(0f, -0.25f, half), new Vector3(roadW, 0.5f, len), Quaternion.identity, 10f);
        MeshPart(s.root, "Road", mb.ToMesh(), groundMat, false, true);

        mb.Clear();
        // Sidewalks are 2.2 wide, just outside each road edge, with tops at y = 0.1.
        mb.AddBox(new Vector3(-(roadW * 0.5f + 1.1f), -0.15f, half), new Vector3(2.2f, 0.5f, len), Quaternion.identity, 10f);
        mb.AddBox(new Vector3(roadW * 0.5f + 1.1f, -0.15f, half), new Vector3(2.2f, 0.5f, len), Quaternion.identity, 10f);
        MeshPart(s.root, "Sidewalks", mb.ToMesh(), sidewalkMat, false, true);

        mb.Clear();
        // Lines at ±laneWidth/2 fall between the three lane centres.
        mb.AddBox(new Vector3(-laneWidth * 0.5f, 0.01f, half), new Vector3(0.08f, 0.02f, len));
        mb.AddBox(new Vector3(laneWidth * 0.5f, 0.01f, half), new Vector3(0.08f, 0.02f, len));
        MeshPart(s.root, "LaneLines", mb.ToMesh(), stripeMat, false, false);

        mb.Clear();
        mb.AddBox(new Vector3(-roadW * 0.5f, 0.07f, half), new Vector3(0.12f, 0.14f, len));
        mb.AddBox(new Vector3(roadW * 0.5f, 0.07f, half), new Vector3(0.12f, 0.14f, len));
        MeshPart(s.root, "Edges", mb.ToMesh(), edgeMat, false, false);

        // Start empty and marked dynamic; PlaceSegment fills them. BuildingsB falls back to
        // buildingMat when facadeMatB is unset.
        s.buildingsA = MeshPart(s.root, "BuildingsA", NewDynamicMesh(), buildingMat, false, false);
        s.buildingsB = MeshPart(s.root, "BuildingsB", NewDynamicMesh(), facadeMatB != null ? facadeMatB : buildingMat, false, false);
        s.codeA = MeshPart(s.root, "CodeA", NewDynamicMesh(), windowMat, false, false);
        s.codeB = MeshPart(s.root, "CodeB", NewDynamicMesh(), windowMat2, false, false);

        // рекламный билборд у дороги — сторона меняется в PlaceSegment
        var board = new GameObject("Billboard").transform;
        board.SetParent(s.root, false);
        Box(board, new Vector3(0f, 2.2f, 0.12f), new Vector3(0.25f, 4.4f, 0.25f), darkMat, false);           // опора
        mb.Clear();
        // The four bars outline a 4.82 by 3.32 rectangle centred at y = 5.6, around the 4.5 by 3
        // panel.
        mb.AddBox(new Vector3(0f, 7.18f, 0f), new Vector3(4.82f, 0.16f, 0.18f));                              // верх
        mb.AddBox(new Vector3(0f, 4.02f, 0f), new Vector3(4.82f, 0.16f, 0.18f));                              // низ
        mb.AddBox(new Vector3(-2.33f, 5.6f, 0f), new Vector3(0.16f, 3f, 0.18f));                              // левый
        mb.AddBox(new Vector3(2.33f, 5.6f, 0f), new Vector3(0.16f, 3f, 0.18f));                               // правый
        MeshPart(board, "Frame", mb.ToMesh(), billboardFrameMat, false, false);
        var panel = Box(board, new Vector3(0f, 5.6f, 0f), new Vector3(4.5f, 3f, 0.12f), AdMaterial(0), false);
        // The renderer is kept so PlaceSegment can swap its ad material on every placement.
        s.billboardPanel = panel.GetComponent<Renderer>();
        // With no ad materials, a Loc.Brand text label is placed just in front of the panel
        // instead.
        if (adMats == null || adMats.Length == 0) Label(board, Loc.Brand, new Vector3(0f, 5.6f, -0.07f), 0.13f, new Color(1f, 0.62f, 0.18f));
        s.billboard = board;

        return s;
    }

    private Material AdMaterial(int i)
    {
        if (adMats == null || adMats.Length == 0) return billboardMat;
        // The double modulo wraps any index, negatives included. With three ads, -1 gives 2 and 4
        // gives 1.
        return adMats[((i % adMats.Length) + adMats.Length) % adMats.Length];
    }

    private void PlaceSegment(Segment s, float z)
    {
        // Every placement regenerates the buildings and strips at random, so a recycled segment
        // doesn't repeat its previous look.
        s.root.position = new Vector3(0f, 0f, z);

        float roadW = RoadWidth;
        float len = segmentLength;
        float half = len * 0.5f;

        // чередуем билборд сбоку по ходу
        int side = (segCounter++ % 2) == 0 ? 1 : -1;
        // Sides alternate +x, -x by placement count. With RoadWidth 9 the board stands 6.2 units
        // out at the segment's middle, turned side * 18 degrees about y.
        s.billboard.localPosition = new Vector3(side * (roadW * 0.5f + 1.7f), 0f, half);
        s.billboard.localRotation = Quaternion.Euler(0f, side * 18f, 0f);
        // segCounter is already incremented, and adding 0 or 1 varies which ad appears.
        s.billboardPanel.sharedMaterial = AdMaterial(segCounter + Random.Range(0, 2));

        bldA.Clear();
        bldB.Clear();
        for (int streetSide = -1; streetSide <= 1; streetSide += 2)
        {
            // On each side, buildings run along z from a random start to 2 units before the end.
            // Each is 3 to 4.6 deep, with gaps of 0.6 to 1.6.
            float cursor = Random.Range(0f, 1.5f);
            while (cursor < len - 2f)
            {
                float height = Random.Range(7f, 26f);
                float width = Random.Range(3f, 6.5f);
                float depth = Random.Range(3f, 4.6f);
                // A building on the billboard's side whose centre is within 4 units of the middle
                // is pushed 4 units further out.
                bool billboardSide = streetSide == side && Mathf.Abs(cursor + depth * 0.5f - half) < 4f;
                float extra = billboardSide ? 4f : 0f;
                // Offset is road half-width, plus 3.2 clearance, plus the billboard extra, plus up
                // to 4 of setback, plus half the width, so the near face starts at that distance.
                float offset = streetSide * (roadW * 0.5f + 3.2f + extra + Random.Range(0f, 4f) + width * 0.5f);
                var target = Random.value < 0.5f ? bldA : bldB;
                // Centre y is height/2 - 3, which sinks each base 3 units below the road. A coin
                // flip picks which facade mesh gets the building.
                target.AddBox(new Vector3(offset, height * 0.5f - 3f, cursor + depth * 0.5f), new Vector3(width, height, depth), Quaternion.identity, 10f);
                cursor += depth + Random.Range(0.6f, 1.6f);
            }
        }
        bldA.WriteTo(s.buildingsA);
        bldB.WriteTo(s.buildingsB);

        codeA.Clear();
        codeB.Clear();
        for (int streetSide = -1; streetSide <= 1; streetSide += 2)
        {
            // Each side gets 9 strips at z = row * len/9 + 1.2. Their outward offset follows a
            // random walk of 0 to 3 steps of 0.3, so neighbouring strips drift rather than jump.
            int bias = 0;
            for (int row = 0; row < 9; row++)
            {
                bias = Mathf.Clamp(bias + Random.Range(-1, 2), 0, 3);
                float w = Random.Range(0.3f, 1.3f);
                float x = roadW * 0.5f + 0.35f + bias * 0.3f + w * 0.5f;
                // About 35% of the strips go to the second tone.
                var target = Random.value < 0.35f ? codeB : codeA;
                // The strips are 0.03 high, centred at 0.115, just above the sidewalk top at y =
                // 0.1.
                target.AddBox(new Vector3(streetSide * x, 0.115f, row * (len / 9f) + 1.2f), new Vector3(w, 0.03f, 0.2f));
            }
        }
        // WriteTo clears and refills the existing dynamic meshes, so nothing is reallocated.
        codeA.WriteTo(s.codeA);
        codeB.WriteTo(s.codeB);
    }

    // Цилиндр панорамы вокруг кота — двигается вместе, без параллакса (город не скользит под ним)
    private void BuildBackdrop()
    {
        // The ring needs both the material and the sky transform it is parented to.
        if (backdropMat == null || sky == null) return;
        // An open cylinder of 48 slices, radius 210, from y -12 to 118. The first and last columns
        // coincide at ±π but keep separate vertices.
        const int slices = 48;
        const float r = 210f;
        var v = new Vector3[(slices + 1) * 2];
        var uv = new Vector2[v.Length];
        var tri = new int[slices * 6];
        for (int i = 0; i <= slices; i++)
        {
            float ang = Mathf.Lerp(-Mathf.PI, Mathf.PI, i / (float)slices);
            float x = Mathf.Sin(ang) * r, z = Mathf.Cos(ang) * r;
            // u = 0.5 + ang/π runs from -0.5 to 1.5, advancing by 2 around the ring.
            float u = 0.5f + ang / Mathf.PI;
            v[i * 2] = new Vector3(x, -12f, z); v[i * 2 + 1] = new Vector3(x, 118f, z);
            uv[i * 2] = new Vector2(u, 0f); uv[i * 2 + 1] = new Vector2(u, 1f);
        }
        for (int i = 0; i < slices; i++)
        {
            int q = i * 2, t = i * 6;
            // Each slice is a quad of two triangles between the bottom and top vertices of columns
            // i and i+1.
            tri[t] = q; tri[t + 1] = q + 1; tri[t + 2] = q + 2;
            tri[t + 3] = q + 1; tri[t + 4] = q + 3; tri[t + 5] = q + 2;
        }
        var mesh = new Mesh { name = "Backdrop", vertices = v, uv = uv, triangles = tri };
        // The explicit 600-unit bounds enclose the whole ring, which spans radius 210 and y -12 to
        // 118.
        mesh.bounds = new Bounds(Vector3.zero, Vector3.one * 600f);
        var go = new GameObject("Backdrop");
        go.transform.SetParent(sky, false);
        go.AddComponent<MeshFilter>().sharedMesh = mesh;
        var mr = go.AddComponent<MeshRenderer>();
        mr.sharedMaterial = backdropMat;
        mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        mr.receiveShadows = false;
    }

    private Obstacle MakeObstacle(ObstacleKind kind)
    {
        var root = new GameObject(kind == ObstacleKind.Bug ? "Bug" : "Conflict");
        // Created under poolRoot and left inactive. The trigger collider matches the visible box.
        root.transform.SetParent(poolRoot, false);
        var obstacle = root.AddComponent<Obstacle>();
        obstacle.kind = kind;
        var col = root.AddComponent<BoxCollider>();
        col.isTrigger = true;

        if (kind == ObstacleKind.Conflict)
        {
            // A conflict is a bar 0.8 high and 85% of a lane wide. Its label sits just in front of
            // the bar's -z face.
            var size = new Vector3(laneWidth * 0.85f, 0.8f, 0.6f);
            col.size = size;
            col.center = new Vector3(0f, 0.4f, 0f);
            Box(root.transform, new Vector3(0f, 0.4f, 0f), size, barrierMat, true);
            Label(root.transform, "<<<<<<< HEAD\nCONFLICT", new Vector3(0f, 0.42f, -0.32f), 0.032f, new Color(0.08f, 0.06f, 0.02f));
        }
        else
        {
            // Only the Body child is assigned to wiggle, so the sway in Update turns the visuals
            // while the root collider stays fixed.
            var size = new Vector3(laneWidth * 0.8f, 2.8f, 1.2f);
            col.size = size;
            col.center = new Vector3(0f, 1.4f, 0f);

            var body = new GameObject("Body").transform;
            body.SetParent(root.transform, false);
            obstacle.wiggle = body;
            Box(body, new Vector3(0f, 1.4f, 0f), size, blockMat, true);

            // a buggy little emoji on the front
            obstacleMb.Clear();
            obstacleMb.AddBox(new Vector3(-0.42f, 2.15f, -0.62f), new Vector3(0.34f, 0.34f, 0.06f)); // eyes
            obstacleMb.AddBox(new Vector3(0.42f, 2.15f, -0.62f), new Vector3(0.34f, 0.34f, 0.06f));
            MeshPart(body, "Eyes", obstacleMb.ToMesh(), eyeMat, false, false);
            obstacleMb.Clear();
            // Small dark boxes sit just in front of the eyes, and two thin rods tilted ±22 degrees
            // rise above the 2.8 top.
            obstacleMb.AddBox(new Vector3(-0.38f, 2.12f, -0.66f), new Vector3(0.14f, 0.16f, 0.04f));
            obstacleMb.AddBox(new Vector3(0.46f, 2.12f, -0.66f), new Vector3(0.14f, 0.16f, 0.04f));
            obstacleMb.AddBox(new Vector3(-0.35f, 3.05f, -0.2f), new Vector3(0.07f, 0.55f, 0.07f), Quaternion.Euler(0f, 0f, 22f));
            obstacleMb.AddBox(new Vector3(0.35f, 3.05f, -0.2f), new Vector3(0.07f, 0.55f, 0.07f), Quaternion.Euler(0f, 0f, -22f));
            MeshPart(body, "Details", obstacleMb.ToMesh(), darkMat, false, false);
            Label(body, "BUG", new Vector3(0f, 1.25f, -0.62f), 0.12f, Color.white);
        }

        root.SetActive(false);
        return obstacle;
    }

    private Battery MakeToken()
    {
        var root = new GameObject("Token");
        root.transform.SetParent(poolRoot, false);
        var battery = root.AddComponent<Battery>();
        var col = root.AddComponent<BoxCollider>();
        col.isTrigger = true;
        // The 1.05 trigger is larger than the 0.45 visual cube.
        col.size = new Vector3(1.05f, 1.05f, 1.05f);

        var diamond = Box(root.transform, Vector3.zero, new Vector3(0.45f, 0.45f, 0.45f), batteryMat, false);
        // Tilting 45 degrees on x and z stands the cube on a corner. Spin gets axis up and speed
        // 140.
        diamond.transform.localRotation = Quaternion.Euler(45f, 0f, 45f);
        diamond.AddComponent<Spin>().axis = Vector3.up;
        diamond.GetComponent<Spin>().speed = 140f;

        root.SetActive(false);
        return battery;
    }

    private Mesh NewDynamicMesh()
    {
        var mesh = new Mesh { name = "SegmentDynamic" };
        // Marked dynamic because PlaceSegment rewrites these meshes on every placement.
        mesh.MarkDynamic();
        return mesh;
    }

    private Mesh MeshPart(Transform parent, string name, Mesh mesh, Material mat, bool castShadows, bool receiveShadows)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent, false);
        go.AddComponent<MeshFilter>().sharedMesh = mesh;
        var mr = go.AddComponent<MeshRenderer>();
        mr.sharedMaterial = mat;
        mr.shadowCastingMode = castShadows ? UnityEngine.Rendering.ShadowCastingMode.On : UnityEngine.Rendering.ShadowCastingMode.Off;
        mr.receiveShadows = receiveShadows;
        // Returns the mesh so BuildSegment can keep handles to the dynamic ones.
        return mesh;
    }

    private GameObject Box(Transform parent, Vector3 localPos, Vector3 size, Material mat, bool castShadows)
    {
        var go = new GameObject("Box");
        go.transform.SetParent(parent, false);
        go.transform.localPosition = localPos;
        go.transform.localScale = size;
        // Every box shares the one unit cube scaled by localScale, so cube must exist before any
        // Box call; EnsureBuilt creates it first.
        go.AddComponent<MeshFilter>().sharedMesh = cube;
        var mr = go.AddComponent<MeshRenderer>();
        mr.sharedMaterial = mat;
        mr.shadowCastingMode = castShadows ? UnityEngine.Rendering.ShadowCastingMode.On : UnityEngine.Rendering.ShadowCastingMode.Off;
        return go;
    }

    // 3D-надпись шрифтом бренда: живёт в мире и чувствует туман
    private TextMesh Label(Transform parent, string text, Vector3 localPos, float charSize, Color color)
    {
        // Without a brand font no label is made, and callers ignore the null.
        if (brandFont == null) return null;
        var go = new GameObject("Label");
        go.transform.SetParent(parent, false);
        go.transform.localPosition = localPos;
        var t = go.AddComponent<TextMesh>();
        t.font = brandFont;
        t.text = text;
        t.fontSize = 64;
        t.characterSize = charSize;
        t.anchor = TextAnchor.MiddleCenter;
        t.alignment = TextAlignment.Center;
        t.color = color;
        var mr = go.GetComponent<MeshRenderer>();
        // Falls back to the font's own material when textMat is unset.
        mr.sharedMaterial = textMat != null ? textMat : brandFont.material;
        mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        mr.receiveShadows = false;
        return t;
    }

    /// CPU mesh assembly — one Mesh per segment keeps draw calls near zero.
    private class MeshBuilder
    {
        /// <summary>
        /// 24 corners, four per face, in the same face order as CubeN: +x, -x, +y, -y, +z, -z.
        /// </summary>
        private static readonly Vector3[] CubeV = {
            new Vector3( 0.5f,-0.5f,-0.5f), new Vector3( 0.5f, 0.5f,-0.5f), new Vector3( 0.5f, 0.5f, 0.5f), new Vector3( 0.5f,-0.5f, 0.5f),
            new Vector3(-0.5f,-0.5f, 0.5f), new Vector3(-0.5f, 0.5f, 0.5f), new Vector3(-0.5f, 0.5f,-0.5f), new Vector3(-0.5f,-0.5f,-0.5f),
            new Vector3(-0.5f, 0.5f,-0.5f), new Vector3(-0.5f, 0.5f, 0.5f), new Vector3( 0.5f, 0.5f, 0.5f), new Vector3( 0.5f, 0.5f,-0.5f),
            new Vector3(-0.5f,-0.5f, 0.5f), new Vector3(-0.5f,-0.5f,-0.5f), new Vector3( 0.5f,-0.5f,-0.5f), new Vector3( 0.5f,-0.5f, 0.5f),
            new Vector3( 0.5f,-0.5f, 0.5f), new Vector3( 0.5f, 0.5f, 0.5f), new Vector3(-0.5f, 0.5f, 0.5f), new Vector3(-0.5f,-0.5f, 0.5f),
            new Vector3(-0.5f,-0.5f,-0.5f), new Vector3(-0.5f, 0.5f,-0.5f), new Vector3( 0.5f, 0.5f,-0.5f), new Vector3( 0.5f,-0.5f,-0.5f)
        };
        private static readonly Vector3[] CubeN = {
            Vector3.right, Vector3.left, Vector3.up, Vector3.down, Vector3.forward, Vector3.back
        };
        private static readonly Vector2[] FaceUV = { new Vector2(0, 0), new Vector2(0, 1), new Vector2(1, 1), new Vector2(1, 0) };

        /// <summary>
        /// Capacity 512 holds about 21 boxes of 24 vertices before the lists grow, and Clear keeps
        /// that capacity.
        /// </summary>
        private readonly List<Vector3> v = new List<Vector3>(512);
        private readonly List<Vector3> n = new List<Vector3>(512);
        private readonly List<Vector2> uv = new List<Vector2>(512);
        private readonly List<int> tri = new List<int>(768);

        public void Clear() { v.Clear(); n.Clear(); uv.Clear(); tri.Clear(); }

        public void AddBox(Vector3 center, Vector3 size)
        {
            // Tile 0 gives each face the full 0–1 UV range.
            AddBox(center, size, Quaternion.identity, 0f);
        }

        public void AddBox(Vector3 center, Vector3 size, Quaternion rot) { AddBox(center, size, rot, 0f); }

        /// <param name="tile">World units per UV repeat (0 = one quad per face).</param>
        public void AddBox(Vector3 center, Vector3 size, Quaternion rot, float tile)
        {
            for (int f = 0; f < 6; f++)
            {
                int b = v.Count;
                var nrm = rot * CubeN[f];
                // Face UV extents: x faces span z by y, y faces span x by z, and z faces span x by
                // y. With tile 10 the road's 9 by 30 top gets u up to 0.9 and v up to 3.
                float faceU = f < 2 ? size.z : size.x;
                float faceV = (f == 2 || f == 3) ? size.z : size.y;
                float su = tile > 0f ? faceU / tile : 1f;
                float sv = tile > 0f ? faceV / tile : 1f;
                for (int i = 0; i < 4; i++)
                {
                    var lv = CubeV[f * 4 + i];
                    // Each corner is scaled by size, then rotated, then offset by center.
                    v.Add(center + rot * new Vector3(lv.x * size.x, lv.y * size.y, lv.z * size.z));
                    n.Add(nrm);
                    uv.Add(new Vector2(FaceUV[i].x * su, FaceUV[i].y * sv));
                }
                tri.Add(b); tri.Add(b + 1); tri.Add(b + 2);
                // Two triangles per face: (b, b+1, b+2) and (b, b+2, b+3).
                tri.Add(b); tri.Add(b + 2); tri.Add(b + 3);
            }
        }

        public void WriteTo(Mesh mesh)
        {
            // Clearing first lets the vertex count change without old triangles pointing past the
            // new vertices. The final true recalculates bounds.
            mesh.Clear();
            mesh.SetVertices(v);
            mesh.SetNormals(n);
            mesh.SetUVs(0, uv);
            mesh.SetTriangles(tri, 0, true);
        }

        public Mesh ToMesh()
        {
            // Always a new Mesh, so the builder can be cleared and reused afterwards.
            var m = new Mesh { name = "Combined" };
            WriteTo(m);
            return m;
        }

        public static Mesh CreateCube()
        {
            // A unit cube centred at the origin, shared by every Box.
            var b = new MeshBuilder();
            b.AddBox(Vector3.zero, Vector3.one);
            var m = b.ToMesh();
            m.name = "VibecatCube";
            return m;
        }
    }
}
