// Stand-in for the game's own world types that the plug-in calls: the local player, terrain paint
// operations over loaded terrain patches, the minimap with its fog of war, and the console. Paint
// marks vertices as modified with a colour per paint type: red for dirt, blue for paved, green for
// cultivated ground, and reset clears them.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;

public class Player : MonoBehaviour { public static Player? m_localPlayer; }

public class TerrainModifier { public enum PaintType { Dirt, Cultivate, Paved, Reset } }

/// <summary>Instantiated at a position with its settings; on waking it paints the terrain patches below it.</summary>
public class TerrainOp : MonoBehaviour
{
    public class Settings
    {
        public bool m_paintCleared = true;
        public TerrainModifier.PaintType m_paintType;
        public float m_paintRadius = 2f;
    }
    public Settings m_settings = new();

    private void Awake() { foreach (var comp in TerrainComp.s_loaded) comp.ApplyOperation(this); }
}

public class Heightmap : MonoBehaviour
{
    public int m_width;
    public float m_scale = 1f;
}

/// <summary>One square patch of terrain: m_width + 1 vertices a row, one unit apart, centred on its transform.</summary>
public class TerrainComp : MonoBehaviour
{
    public static readonly List<TerrainComp> s_loaded = new();
    private bool[] m_modifiedPaint = Array.Empty<bool>();
    private Color[] m_paintMask = Array.Empty<Color>();
    private Heightmap m_hmap = null!;

    public static TerrainComp Load(Vector3 center, int width)
    {
        var go = new GameObject();
        go.transform.position = center;
        var comp = go.AddComponent<TerrainComp>();
        comp.m_hmap = go.AddComponent<Heightmap>();
        comp.m_hmap.m_width = width;
        comp.m_modifiedPaint = new bool[(width + 1) * (width + 1)];
        comp.m_paintMask = new Color[comp.m_modifiedPaint.Length];
        s_loaded.Add(comp);
        return comp;
    }

    private void OnDestroy() => s_loaded.Remove(this);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ApplyOperation(TerrainOp op)
    {
        var settings = op.m_settings;
        var center = op.transform.position;
        var row = m_hmap.m_width + 1;
        var origin = m_hmap.transform.position;
        var half = m_hmap.m_width * m_hmap.m_scale * 0.5f;
        for (var index = 0; index < m_modifiedPaint.Length; index++)
        {
            var dx = origin.x - half + index % row * m_hmap.m_scale - center.x;
            var dz = origin.z - half + index / row * m_hmap.m_scale - center.z;
            if (dx * dx + dz * dz > settings.m_paintRadius * settings.m_paintRadius) continue;
            m_modifiedPaint[index] = settings.m_paintType != TerrainModifier.PaintType.Reset;
            m_paintMask[index] = settings.m_paintType switch
            {
                TerrainModifier.PaintType.Dirt => new Color(1f, 0f, 0f),
                TerrainModifier.PaintType.Paved => new Color(0f, 0f, 1f),
                TerrainModifier.PaintType.Cultivate => new Color(0f, 1f, 0f),
                _ => default
            };
        }
    }
}

/// <summary>
/// The map: a square exploration texture of m_textureSize texels, m_pixelSize world units each,
/// centred on the world origin. Each frame it explores around the local player and centres the
/// small map's window on it; the large map shows the whole texture.
/// </summary>
public class Minimap : MonoBehaviour
{
    public enum MapMode { None, Small, Large }
    public static Minimap? instance;
    public MapMode m_mode = MapMode.Small;
    public RawImage m_mapImageSmall = new(), m_mapImageLarge = new();
    public int m_textureSize = 2048;
    public float m_pixelSize = 12f;
    public float m_exploreRadius = 30f;
    private bool[] m_explored = null!;

    private void Awake()
    {
        instance = this;
        m_explored = new bool[m_textureSize * m_textureSize];
        m_mapImageSmall.rectTransform.screenRect = new Rect(1700, 860, 200, 200);
        m_mapImageLarge.rectTransform.screenRect = new Rect(100, 40, 1000, 1000);
    }

    private void OnDestroy() => instance = null;

    private void Update()
    {
        if (!Player.m_localPlayer) return;
        var p = Player.m_localPlayer!.transform.position;
        int cx = Texel(p.x), cz = Texel(p.z), r = (int)(m_exploreRadius / m_pixelSize);
        for (var z = Math.Max(0, cz - r); z <= Math.Min(m_textureSize - 1, cz + r); z++)
            for (var x = Math.Max(0, cx - r); x <= Math.Min(m_textureSize - 1, cx + r); x++)
                if ((x - cx) * (x - cx) + (z - cz) * (z - cz) <= r * r) m_explored[z * m_textureSize + x] = true;
        const float window = 0.01f;
        m_mapImageSmall.uvRect = new Rect(p.x / m_pixelSize / m_textureSize + 0.5f - window / 2, p.z / m_pixelSize / m_textureSize + 0.5f - window / 2, window, window);
    }

    private int Texel(float world) => Mathf.RoundToInt(world / m_pixelSize + m_textureSize * 0.5f);
}

/// <summary>The console: named commands, and a context that prints what they add.</summary>
public class Terminal
{
    public delegate void ConsoleEvent(ConsoleEventArgs args);
    private static readonly Dictionary<string, ConsoleCommand> commands = new();
    private static readonly Terminal Console = new();

    public void AddString(string text) => System.Console.WriteLine(text);

    /// <summary>Runs a typed line; false when no command of its first word is registered.</summary>
    public static bool TryRunCommand(string line)
    {
        var words = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0 || !commands.TryGetValue(words[0], out var command)) return false;
        command.Action(new ConsoleEventArgs(words, Console));
        return true;
    }

    public class ConsoleCommand
    {
        public ConsoleCommand(string command, string description, ConsoleEvent action) { Action = action; commands[command] = this; }
        internal readonly ConsoleEvent Action;
    }

    public class ConsoleEventArgs
    {
        private readonly string[] _words;
        public ConsoleEventArgs(string[] words, Terminal context) { _words = words; Context = context; }
        public Terminal Context { get; }
        public int Length => _words.Length;
        public string this[int index] => _words[index];
    }
}
