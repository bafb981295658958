/*
 * Estimates room connections on non-master clients, then settles each estimate against the host's
 * data. Tick waits until all modules of the current generator have arrived. It marks which grid
 * cells are occupied, then guesses each side of every module that is not yet set up from whether
 * the neighbouring cell is occupied. It invokes the game's connection RPC through reflection and
 * stores each guess in Guesses. OnHostData then removes guesses one by one as master data arrives.
 * Reset clears the guesses, the counters and the record of which generator was handled.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using LateJoinPlus.Core;
using LateJoinPlus.Join;
using Photon.Pun;
using UnityEngine;

namespace LateJoinPlus.Client;

// Estimates each room's connections from the level layout before the host's data arrives,
// applies the estimate as if the host had sent it, and reconciles it with the host's data
// once that arrives.
internal static class ModuleEstimate
{
    /// <summary>
    /// Holds one module's estimate until OnHostData compares it with the host's data for that
    /// module.
    /// </summary>
    private sealed class Guess
    {
        // TR TL RT RB BR BL LT LB F for mega modules, T B R L F otherwise.
        internal bool[] Sides;
        // Connection sides of the room's prop switches before the estimate, restored when the
        // host's data differs.
        internal readonly Dictionary<ModulePropSwitch, ModulePropSwitch.Connection> InitialSides = new();
    }

    /// <summary>
    /// Modules whose estimate is still waiting for host data. An entry is removed when master data
    /// for that module arrives, and while the dictionary is empty OnHostData passes everything
    /// through.
    /// </summary>
    private static readonly Dictionary<Module, Guess> Guesses = new();
    /// <summary>
    /// Private game members reached by reflection. Tick gives up when a connection RPC or SetupDone
    /// cannot be found, and failed field reads fall back to the given defaults.
    /// </summary>
    private static readonly FieldInfo SetupDoneField = Reflect.Field(typeof(Module), "SetupDone");
    private static readonly FieldInfo TopField = Reflect.Field(typeof(Module), "ConnectingTop");
    private static readonly FieldInfo BottomField = Reflect.Field(typeof(Module), "ConnectingBottom");
    private static readonly FieldInfo RightField = Reflect.Field(typeof(Module), "ConnectingRight");
    private static readonly FieldInfo LeftField = Reflect.Field(typeof(Module), "ConnectingLeft");
    private static readonly FieldInfo FirstField = Reflect.Field(typeof(Module), "First");
    private static readonly FieldInfo ConnectedField = Reflect.Field(typeof(ModulePropSwitch), "Connected");
    private static readonly MethodInfo ConnectionRpc = Reflect.Method(typeof(Module), "ModuleConnectionSetRPC");
    /// <summary>
    /// Mega side fields in the same order as the first eight entries of Guess.Sides, so index i of
    /// the host's data maps to MegaSides[i]. F is set separately.
    /// </summary>
    private static readonly FieldInfo[] MegaSides =
    {
        Reflect.Field(typeof(Module), "ConnectingTopRight"), Reflect.Field(typeof(Module), "ConnectingTopLeft"),
        Reflect.Field(typeof(Module), "ConnectingRightTop"), Reflect.Field(typeof(Module), "ConnectingRightBot"),
        Reflect.Field(typeof(Module), "ConnectingBottomRight"), Reflect.Field(typeof(Module), "ConnectingBottomLeft"),
        Reflect.Field(typeof(Module), "ConnectingLeftTop"), Reflect.Field(typeof(Module), "ConnectingLeftBot")
    };
    private static readonly MethodInfo MegaConnectionRpc = Reflect.Method(typeof(Module), "ModuleConnectionSetMegaRPC");
    private static readonly FieldInfo DonePendingField = Reflect.Field(typeof(LevelGenerator), "generateDonePending");
    private static readonly FieldInfo AmountReceivedField = Reflect.Field(typeof(LevelGenerator), "moduleAmountReceived");
    private static readonly FieldInfo AmountField = Reflect.Field(typeof(LevelGenerator), "ModulesSpawnedTarget");

    /// <summary>
    /// The generator already handled, so the scan runs once per level instead of on every Tick.
    /// </summary>
    private static LevelGenerator _checked;
    /// <summary>
    /// Counts of settled estimates, reported once the last guess is settled.
    /// </summary>
    private static int _matched;
    private static int _corrected;

    // One module cell.
    private static float Cell => LevelGenerator.ModuleWidth * LevelGenerator.TileSize;

    /// <summary>
    /// Drops pending guesses without reconciling them and resets the counters and the handled
    /// generator.
    /// </summary>
    internal static void Reset()
    {
        Guesses.Clear();
        _checked = null;
        _matched = 0;
        _corrected = 0;
    }

    internal static void Tick()
    {
        var generator = LevelGenerator.Instance;
        // Proceeds only on non-master clients, only once the level is generated or its completion
        // is pending, and only for a generator not yet handled.
        if (generator == null ||
            (!generator.Generated && !Reflect.Get<bool>(DonePendingField, generator, false)) ||
            generator == _checked || PhotonNetwork.IsMasterClient)
            return;
        if (ConnectionRpc == null || MegaConnectionRpc == null || SetupDoneField == null)
            return;

        // Spawn modules and start rooms are filtered out, so they neither occupy cells nor receive
        // estimates.
        var modules = Object.FindObjectsOfType<Module>()
            .Where(module => module.gameObject.scene == generator.gameObject.scene && module.type != Module.Type.Spawn &&
                module.GetComponent<StartRoom>() == null).ToArray();
        // Wait until every module of the level has been received.
        if (!Reflect.Get<bool>(AmountReceivedField, generator, false) || modules.Length != Reflect.Get<int>(AmountField, generator, -1))
            return;
        // Set before estimating, so a level whose modules are all set up already is not scanned
        // again.
        _checked = generator;

        // Holds the occupied cells. A mega module fills a 2x2 block from its CellOf corner: corner
        // (2,1) adds (2,1), (2,2), (3,1) and (3,2), because k and l count down from 2 to 0.
        var mask = new HashSet<(int, int)>();
        foreach (var module in modules)
        {
            if (module.GetComponent<StartRoom>() != null)
                continue;
            var cell = CellOf(module);
            for (var k = module.type == Module.Type.MegaStart ? 2 : 1; k-- > 0;)
                for (var l = module.type == Module.Type.MegaStart ? 2 : 1; l-- > 0;)
                    mask.Add((cell.Cx + k, cell.Cz + l));
        }

        foreach (var module in modules)
        {
            if (module.GetComponent<StartRoom>() != null)
                continue;
            // Modules already set up from host data need no estimate. If the field cannot be read,
            // the default of true skips the module.
            if (Reflect.Get<bool>(SetupDoneField, module, true))
                continue;
            var view = module.GetComponent<PhotonView>();
            if (view == null)
                continue;

            var cell = CellOf(module);
            var mega = module.type == Module.Type.MegaStart;
            // A module whose bottom row is at z 0 and that spans x 0 borders the start. It gets
            // its bottom side set, or for a mega module only the bottom half over x 0, and F set.
            var start = cell.Cz == 0 && (cell.Cx == 0 || (mega && cell.Cx + 1 == 0));
            // Each side is true when the neighbouring cell is occupied. For example, a normal
            // module at (2,1) takes T from (2,2), B from (2,0), R from (3,1) and L from (1,1).
            var guess = new Guess
            {
                Sides = mega
                    ? new[]
                    {
                        mask.Contains((cell.Cx + 1, cell.Cz + 2)), mask.Contains((cell.Cx, cell.Cz + 2)),
                        mask.Contains((cell.Cx + 2, cell.Cz + 1)), mask.Contains((cell.Cx + 2, cell.Cz)),
                        mask.Contains((cell.Cx + 1, cell.Cz - 1)) || (start && cell.Cx + 1 == 0),
                        mask.Contains((cell.Cx, cell.Cz - 1)) || (start && cell.Cx == 0),
                        mask.Contains((cell.Cx - 1, cell.Cz + 1)), mask.Contains((cell.Cx - 1, cell.Cz)),
                        start
                    }
                    : new[]
                    {
                        mask.Contains((cell.Cx, cell.Cz + 1)), mask.Contains((cell.Cx, cell.Cz - 1)) || start,
                        mask.Contains((cell.Cx + 1, cell.Cz)), mask.Contains((cell.Cx - 1, cell.Cz)),
                        start
                    }
            };
            // Recorded before the RPC can change them, so that a correction can restore them.
            foreach (var propSwitch in module.GetComponentsInChildren<ModulePropSwitch>())
                guess.InitialSides[propSwitch] = propSwitch.ConnectionSide;

            // Applied as if the master client had sent it.
            var host = new PhotonMessageInfo(PhotonNetwork.MasterClient, PhotonNetwork.ServerTimestamp, view);
            // The RPC takes the side flags and then the message info, so it receives 5 or 9 bools
            // plus one more argument.
            var args = guess.Sides.Cast<object>().Concat(new object[] { host }).ToArray();
            (mega ? MegaConnectionRpc : ConnectionRpc).Invoke(module, args);
            Guesses[module] = guess;
        }
        // The navmesh is rebuilt because the estimate has just connected rooms.
        if (Guesses.Count > 0)
        {
            Log.Info("The host has not sent " + Guesses.Count +
                " room connection(s) yet; rebuilt them from the level layout. The host's data replaces them if it arrives and differs.");
            NavMeshResync.RebuildHere("level pieces connected");
        }
    }

    /// <summary>
    /// Returns true when this data settles no estimate. Returns false once the data has been
    /// compared with the guess and, where they differ, written over it.
    /// </summary>
    internal static bool OnHostData(Module module, bool[] sides, PhotonMessageInfo info)
    {
        if (Guesses.Count == 0 || module == null || !Guesses.TryGetValue(module, out var guess))
            return true;
        // Only data from the master client settles an estimate.
        if (info.Sender != PhotonNetwork.MasterClient)
            return true;
        Guesses.Remove(module);
        var match = true;
        // Compares element by element over the host's array, which is read against a guess of the
        // same layout.
        for (var i = 0; i < sides.Length; i++)
        {
            match &= sides[i] == guess.Sides[i];
        }
        if (match)
            _matched++;
        else
        {
            _corrected++;
            // The host's values are written straight to the side fields instead of rerunning the
            // RPC. Indices follow MegaSides, or T B R L for a normal module.
            if (module.type == Module.Type.MegaStart)
                for (var i = 0; i < MegaSides.Length; i++)
                    Reflect.Set(MegaSides[i], module, sides[i]);
            else
            {
                Reflect.Set(TopField, module, sides[0]);
                Reflect.Set(BottomField, module, sides[1]);
                Reflect.Set(RightField, module, sides[2]);
                Reflect.Set(LeftField, module, sides[3]);
            }
            // F is the last element in both layouts.
            Reflect.Set(FirstField, module, sides[sides.Length - 1]);
            // Each switch gets back its recorded side and is marked unconnected, so Setup
            // evaluates it again against the host's sides. Destroyed switches are skipped.
            foreach (var entry in guess.InitialSides)
            {
                if (entry.Key == null)
                    continue;
                entry.Key.ConnectionSide = entry.Value;
                Reflect.Set(ConnectedField, entry.Key, false);
                entry.Key.Setup();
            }
            Log.Debug("Room " + module.name + ": estimated " + Describe(guess.Sides) + ", host sent " + Describe(sides) +
                "; applied the host's.");
        }
        // Once the last estimate is settled, the summary is logged, and the navmesh is rebuilt
        // only if a room was corrected.
        if (Guesses.Count == 0)
        {
            Log.Info("Host room connections received: " + _matched + " matched our estimate, " + _corrected +
                " corrected to the host's.");
            if (_corrected > 0)
                NavMeshResync.RebuildHere("host corrected " + _corrected + " connection(s)");
        }
        return false;
    }

    /// <summary>
    /// Rounds the position to the grid, with z offset by half a cell. With a Cell of 10, (20, 0,
    /// 15) gives (2, 1). A mega module is first shifted back half a cell on x and z, so (25, 0, 20)
    /// gives its corner cell (2, 1).
    /// </summary>
    private static (int Cx, int Cz) CellOf(Module m)
    {
        var position = m.transform.position;
        if (m.type == Module.Type.MegaStart)
            position -= new Vector3(Cell / 2, 0, Cell / 2);
        return (Mathf.RoundToInt(position.x / Cell), Mathf.RoundToInt((position.z - Cell / 2) / Cell));
    }

    /// <summary>
    /// Formats side flags for the log. A 9-element array is read as the mega layout, and any other
    /// array as T B R L F.
    /// </summary>
    private static string Describe(bool[] s) => s.Length == 9
        ? "TR TL RT RB BR BL LT LB F: " + string.Join(" ", s.Select(side => side ? "1" : "0"))
        : "T" + (s[0] ? 1 : 0) + " B" + (s[1] ? 1 : 0) + " R" + (s[2] ? 1 : 0) + " L" + (s[3] ? 1 : 0) + " F" + (s[4] ? 1 : 0);
}
