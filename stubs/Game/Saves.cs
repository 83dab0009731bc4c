// Stand-in for the game's own save and campaign types (the game cannot be had here): GameState with its JSON
// root and ship loadout, one JSON file per slot under saves/ in the game folder (the current directory),
// the anomaly seed, and the contract catalog.
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RalveVan.Accretion;
using UnityEngine;

namespace RalveVan
{
    public enum SaveSlot { One, Two, Three, Cadet }

    public static class SaveSlots
    {
        /// <summary>The slot that GameState.Load and Save use.</summary>
        public static SaveSlot Active { get; private set; } = SaveSlot.One;

        public static void Switch(SaveSlot slot) => Active = slot;

        /// <summary>saves/&lt;slot&gt;.json under the game folder; the folder is made if missing.</summary>
        public static string SavePathFor(SaveSlot slot)
        {
            string dir = Path.Combine(System.Environment.CurrentDirectory, "saves");
            Directory.CreateDirectory(dir);
            return Path.Combine(dir, slot.ToString().ToLowerInvariant() + ".json");
        }
    }

    public static class SaveFile
    {
        /// <summary>Writes json to path through a temporary file; false when the write fails.</summary>
        public static bool Write(string path, string json)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
                string tmp = path + ".tmp";
                File.WriteAllText(tmp, json);
                File.Move(tmp, path, true);
                return true;
            }
            catch (System.Exception e) when (e is IOException || e is System.UnauthorizedAccessException)
            {
                return false;
            }
        }
    }

    public class GameState
    {
        public static GameState I { get; private set; }

        public JObject Root { get; }

        private AccretionShip _ship;

        public AccretionShip Ship => _ship;

        public int LevelSeed => (int?)Root["level_seed"] ?? 0;

        private GameState(JObject root)
        {
            Root = root;
            if (!(Root["profile"] is JObject)) Root["profile"] = new JObject();
            if (!(Root["ship"] is JObject)) Root["ship"] = AccretionShip.Default().ToJson();
            _ship = AccretionShip.FromJson((JObject)Root["ship"]);
        }

        /// <summary>Reads the active slot's file into I, or makes a fresh state when there is none.</summary>
        public static GameState Load()
        {
            string path = SaveSlots.SavePathFor(SaveSlots.Active);
            JObject root = null;
            try { if (File.Exists(path)) root = JObject.Parse(File.ReadAllText(path)); }
            catch (JsonException) { }
            I = new GameState(root ?? new JObject { ["version"] = 1, ["money"] = 0 });
            return I;
        }

        /// <summary>Writes Root to the active slot; cloud sync does not exist here.</summary>
        public void Save(bool cloud) => SaveFile.Write(SaveSlots.SavePathFor(SaveSlots.Active), Root.ToString(Formatting.Indented));

        public void RecordDestroyed(int q, int r)
        {
            if (!(Root["destroyed"] is JArray list)) Root["destroyed"] = list = new JArray();
            string key = q + "," + r;
            foreach (var t in list) if ((string)t == key) return;
            list.Add(key);
        }

        /// <summary>Starts a contract: a new level seed, the starting money, no destroyed tiles.</summary>
        public void NewContract(string id, int startingMoney)
        {
            Root["contract"] = id;
            Root["money"] = startingMoney;
            Root["level_seed"] = new System.Random().Next(1, int.MaxValue);
            Root["destroyed"] = new JArray();
        }
    }

    public static class AnomalyState
    {
        /// <summary>profile.anomaly_seed, made (non-zero) when absent.</summary>
        public static int Seed(GameState state)
        {
            if (!(state.Root["profile"] is JObject profile)) state.Root["profile"] = profile = new JObject();
            int seed = (int?)profile["anomaly_seed"] ?? 0;
            if (seed == 0) profile["anomaly_seed"] = seed = new System.Random().Next(1, int.MaxValue);
            return seed;
        }
    }

    public class StructureDef
    {
        public enum Layer { Crust, Mantle, Core }

        public class Band
        {
            public Layer layer;
            public int depth;
        }

        public string id;
        public string DisplayName;
        public string DisplayDescription;
        public int startingMoney;
        public int cellCount;
        public int glyphCount;
        public Band[] bands;
    }

    public class StructureCatalog
    {
        public static StructureCatalog I { get; } = new StructureCatalog();

        public List<StructureDef> Contracts = new List<StructureDef>
        {
            Def("relay_spire", "Relay Spire", "A dead relay tower wrapped in ore.", 200, 48, 0, StructureDef.Layer.Crust),
            Def("hollow_moon", "Hollow Moon", "A cored moonlet; the drones nest inside.", 350, 64, 2,
                StructureDef.Layer.Crust, StructureDef.Layer.Mantle),
            Def("glass_reef", "Glass Reef", "Brittle crystal shelves over a hot core.", 500, 80, 4,
                StructureDef.Layer.Crust, StructureDef.Layer.Mantle, StructureDef.Layer.Core),
        };

        public static StructureDef Resolve(string id)
        {
            if (string.IsNullOrEmpty(id)) return null;
            foreach (var d in I.Contracts) if (d != null && d.id == id) return d;
            return null;
        }

        static StructureDef Def(string id, string name, string text, int money, int cells, int glyphs, params StructureDef.Layer[] layers)
        {
            var bands = new StructureDef.Band[layers.Length];
            for (int i = 0; i < layers.Length; i++) bands[i] = new StructureDef.Band { layer = layers[i], depth = i };
            return new StructureDef
            {
                id = id, DisplayName = name, DisplayDescription = text, startingMoney = money,
                cellCount = cells, glyphCount = glyphs, bands = bands,
            };
        }
    }
}

namespace RalveVan.Accretion
{
    /// <summary>The ship loadout: parts placed on a cell grid, kept in the save under "ship".</summary>
    public class AccretionShip
    {
        public class PlacedPart
        {
            public int uid;
            public string type;
            public int level = 1;
            public int tier = 1;
            public List<Vector2Int> cells = new List<Vector2Int>();
            public List<string> mods = new List<string>();
            public List<string> powerups = new List<string>();
        }

        public List<PlacedPart> placed = new List<PlacedPart>();
        public int nextUid = 1;

        /// <summary>The starter ship: core, thruster and one part of each weapon kind.</summary>
        public static AccretionShip Default()
        {
            var s = new AccretionShip();
            s.Add("Core", 0, 0);
            s.Add("Thruster", 0, -1);
            s.Add("Blaster", -1, 0, "twin");
            s.Add("Probe", 1, 0);
            s.Add("BeamLaser", 0, 1, "split");
            s.Add("Dynamo", -1, 1);
            s.Add("Resonator", 1, -1);
            s.Add("ArcCoil", 1, 1, "chain");
            return s;
        }

        void Add(string type, int x, int y, params string[] mods)
        {
            var p = new PlacedPart { uid = nextUid++, type = type, mods = new List<string>(mods) };
            p.cells.Add(new Vector2Int(x, y));
            placed.Add(p);
        }

        public JObject ToJson()
        {
            var parts = new JArray();
            foreach (var p in placed)
            {
                var cells = new JArray();
                foreach (var c in p.cells) cells.Add(c.x + "," + c.y);
                parts.Add(new JObject
                {
                    ["uid"] = p.uid, ["type"] = p.type, ["level"] = p.level, ["tier"] = p.tier, ["cells"] = cells,
                    ["mods"] = new JArray(p.mods), ["powerups"] = new JArray(p.powerups),
                });
            }
            return new JObject { ["nextUid"] = nextUid, ["placed"] = parts };
        }

        public static AccretionShip FromJson(JObject o)
        {
            var s = new AccretionShip { nextUid = (int?)o["nextUid"] ?? 1 };
            if (!(o["placed"] is JArray parts)) return s;
            foreach (var t in parts)
            {
                var p = new PlacedPart
                {
                    uid = (int?)t["uid"] ?? 0, type = (string)t["type"], level = (int?)t["level"] ?? 1,
                    tier = (int?)t["tier"] ?? 1,
                    mods = t["mods"]?.ToObject<List<string>>() ?? new List<string>(),
                    powerups = t["powerups"]?.ToObject<List<string>>() ?? new List<string>(),
                };
                if (t["cells"] is JArray cells)
                    foreach (var c in cells)
                    {
                        var xy = ((string)c)?.Split(',');
                        if (xy?.Length == 2 && int.TryParse(xy[0], out int x) && int.TryParse(xy[1], out int y))
                            p.cells.Add(new Vector2Int(x, y));
                    }
                s.placed.Add(p);
            }
            return s;
        }
    }
}
