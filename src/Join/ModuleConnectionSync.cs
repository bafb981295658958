/*
 * Sends a late-joining player the connection flags of every set-up Module, once per actor per
 * room. ReplayTo reads each module's private flags through the cached FieldInfos, with false as
 * the fallback. It then sends either the eight-flag mega RPC or the four-side RPC, each followed
 * by First. ServedActors remembers who has been served, and Clear resets it for a new room.
 */
using System.Collections.Generic;
using System.Reflection;
using LateJoinPlus.Core;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace LateJoinPlus.Join
{
    // Replays the connection flags of every set-up module to a late joiner, once per actor.
    internal static class ModuleConnectionSync
    {
        private static readonly FieldInfo PhotonViewField = Reflect.Field(typeof(Module), "photonView");
        private static readonly FieldInfo SetupDoneField = Reflect.Field(typeof(Module), "SetupDone");
        private static readonly FieldInfo TopField = Reflect.Field(typeof(Module), "ConnectingTop");
        private static readonly FieldInfo BottomField = Reflect.Field(typeof(Module), "ConnectingBottom");
        private static readonly FieldInfo RightField = Reflect.Field(typeof(Module), "ConnectingRight");
        private static readonly FieldInfo LeftField = Reflect.Field(typeof(Module), "ConnectingLeft");
        private static readonly FieldInfo FirstField = Reflect.Field(typeof(Module), "First");
        private static readonly FieldInfo TopRightField = Reflect.Field(typeof(Module), "ConnectingTopRight");
        private static readonly FieldInfo TopLeftField = Reflect.Field(typeof(Module), "ConnectingTopLeft");
        private static readonly FieldInfo RightTopField = Reflect.Field(typeof(Module), "ConnectingRightTop");
        private static readonly FieldInfo RightBotField = Reflect.Field(typeof(Module), "ConnectingRightBot");
        private static readonly FieldInfo BottomRightField = Reflect.Field(typeof(Module), "ConnectingBottomRight");
        private static readonly FieldInfo BottomLeftField = Reflect.Field(typeof(Module), "ConnectingBottomLeft");
        private static readonly FieldInfo LeftTopField = Reflect.Field(typeof(Module), "ConnectingLeftTop");
        private static readonly FieldInfo LeftBotField = Reflect.Field(typeof(Module), "ConnectingLeftBot");
        /// <summary>
        /// HashSet.Add returns false for an actor already in the set. Repeat calls for that actor
        /// therefore send nothing until Clear.
        /// </summary>
        private static readonly HashSet<int> ServedActors = new HashSet<int>();

        private static bool Wanted => PunGate.Ready;

        // New room, new ViewIDs.
        internal static void Clear() { ServedActors.Clear(); }

        internal static int ReplayTo(Player target)
        {
            if (!Wanted || target == null || !PhotonNetwork.IsMasterClient) return 0;
            // The actor is recorded before anything is sent, so it is not retried even if every
            // module fails.
            if (!ServedActors.Add(target.ActorNumber)) { Log.Debug("Already sent module connections to " + JoinQueue.Name(target) + "; not resending."); return 0; }
            int sent = 0;
            foreach (var module in Object.FindObjectsOfType<Module>())
            {
                var view = module != null ? ViewOf(module) : null;
                // Modules without a view, or with ViewID 0, cannot be addressed and are skipped.
                if (view == null || view.ViewID == 0) continue;
                // Modules whose setup has not finished are left out, because their flags are not
                // final yet.
                if (!Reflect.Get(SetupDoneField, module, false)) continue;
                try
                {
                    // Mega modules send eight corner flags plus First. Other modules send top,
                    // bottom, right and left plus First, in the order the RPC expects.
                    if (module.type == Module.Type.Mega)
                    {
                        view.RPC("ModuleConnectionSetMegaRPC", target,
                            Reflect.Get(TopRightField, module, false), Reflect.Get(TopLeftField, module, false),
                            Reflect.Get(RightTopField, module, false), Reflect.Get(RightBotField, module, false),
                            Reflect.Get(BottomRightField, module, false), Reflect.Get(BottomLeftField, module, false),
                            Reflect.Get(LeftTopField, module, false), Reflect.Get(LeftBotField, module, false),
                            Reflect.Get(FirstField, module, false));
                    }
                    else
                    {
                        view.RPC("ModuleConnectionSetRPC", target,
                            Reflect.Get(TopField, module, false), Reflect.Get(BottomField, module, false),
                            Reflect.Get(RightField, module, false), Reflect.Get(LeftField, module, false),
                            Reflect.Get(FirstField, module, false));
                    }
                    // Counted only when the RPC call did not throw. A failure on one module is
                    // logged and the loop moves on to the next.
                    sent++;
                }
                catch (System.Exception ex) { Log.Debug("Could not send module connection " + view.ViewID + ": " + ex); }
            }
            return sent;
        }

        private static PhotonView ViewOf(Module module)
        {
            // Prefers the module's stored photonView field and falls back to GetComponent. The
            // null-conditional covers a field that could not be resolved.
            var value = PhotonViewField?.GetValue(module);
            var view = value as PhotonView;
            if (view != null) return view;
            return module.GetComponent<PhotonView>();
        }
    }
}
