/*
 * Places two rings on the deck of the local player's ship, one per side, and lets the local player
 * attach to one in a rowing pose. Update builds a rig for the ship the player is on and drops rigs
 * whose ship is gone or more than 80 m away. While the player rows, Update publishes the side
 * under RowKey on the player's ZDO. The Hover postfix makes the nearest ring the hover target, and
 * Spot.Interact starts or stops rowing through StartRowing and StopRowing, which share the static
 * _rowingAt. On the ship owner's machine, Push counts the published sides of the players aboard,
 * leaving out the steering user, and accelerates the hull sideways toward a capped speed.
 */
using HarmonyLib;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace SeaLegs
{
    // Two spots, one on each side of the boat. Using one holds you in a
    // rowing animation, and everyone who is also holding one pushes the boat
    // sideways.
    //
    // The push is an acceleration added sideways while you are seated, and
    // nothing while you are not. It moves the boat toward a capped sideways
    // speed.
    [HarmonyPatch]
    internal static class Rowing
    {
        /// <summary>
        /// Spots[0] is the left spot (Side -1) and Spots[1] the right (Side 1); Build fills them in
        /// that order and Drop checks both.
        /// </summary>
        private class Rig
        {
            public Ship Ship;
            public Spot[] Spots = new Spot[2];
        }

        /// <summary>
        /// Both fields are read by reflection. If the lookup yields null, Build measures without a
        /// body, and Push returns before doing anything.
        /// </summary>
        private static readonly FieldInfo ShipBody = AccessTools.Field(typeof(Ship), "m_body");
        private static readonly FieldInfo ShipView = AccessTools.Field(typeof(Ship), "m_nview");
        /// <summary>
        /// Entries are created only in Build, for the local ship, and are removed only through
        /// Drop, which also stops rowing at a removed spot.
        /// </summary>
        private static readonly Dictionary<Ship, Rig> Rigs = new Dictionary<Ship, Rig>();
        /// <summary>
        /// Ship names whose rope list has already been logged, so RopeFeet logs the ropes once for
        /// each name.
        /// </summary>
        private static readonly HashSet<string> Listed = new HashSet<string>();
        private static Material _mat;
        /// <summary>
        /// The spot the local player is rowing at, or null. IsRowing, the hover text, the ring
        /// fading and Update's publishing all read it.
        /// </summary>
        private static Spot _rowingAt;
        /// <summary>
        /// Time.time of the next emote repeat. StartRowing resets it to 0, so the first Update
        /// after starting plays the emote at once.
        /// </summary>
        private static float _nextEmote;
        /// <summary>
        /// Time.time of the last Push log line, used to space those lines at least 5 s apart.
        /// </summary>
        private static float _lastLog;

        /// <summary>
        /// The value is 0 when the player is not rowing, and -1 or 1 for the side being rowed.
        /// StopRowing writes 0 and Push reads it.
        /// </summary>
        internal const string RowKey = "SeaLegs_row";

        internal static bool IsRowing { get { return _rowingAt != null; } }

        /// <summary>
        /// Rings show and accept hover only when the local player is alive and not steering, the
        /// ship is the local ship, and Song.OnBoard agrees.
        /// </summary>
        private static bool ShowFor(Ship ship)
        {
            Player me = Player.m_localPlayer;
            return me != null && !me.IsDead() && me.GetControlledShip() == null
                && Ship.GetLocalShip() == ship && Song.OnBoard(ship, me);
        }

        // ------------------------------------------------------------------
        // Spots
        // ------------------------------------------------------------------

        internal static void Update()
        {
            // Works in three stages: build a rig the first time the player is on board the local
            // ship, drop rigs that are gone or too far away, then check that rowing is still valid
            // and publish it.
            Player me = Player.m_localPlayer;
            // With the switch off nothing is drawn, nothing can be hovered,
            // and anybody already at a spot is put back on their feet.
            if (!Plugin.SideRowing.Value)
            {
                StopRowing();
                Clear();
                return;
            }

            Ship ship = me != null ? Ship.GetLocalShip() : null;
            // ContainsKey keeps Build to one run per ship. If the player is not on board yet, no
            // rig is made and the next call tries again.
            if (ship != null && !Rigs.ContainsKey(ship) && Song.OnBoard(ship, me))
            {
                Build(ship);
            }

            if (Rigs.Count > 0)
            {
                // Ships to drop are collected first, because Drop removes from Rigs and a
                // dictionary cannot change while it is being enumerated.
                List<Ship> gone = null;
                foreach (KeyValuePair<Ship, Rig> kv in Rigs)
                {
                    // A destroyed ship compares equal to null under Unity. With no local player,
                    // every rig is dropped.
                    if (kv.Key == null || me == null
                        || Vector3.Distance(kv.Key.transform.position, me.transform.position) > 80f)
                    {
                        if (gone == null) gone = new List<Ship>();
                        gone.Add(kv.Key);
                    }
                }
                if (gone != null) foreach (Ship s in gone) Drop(s);
            }

            // Compared as a reference, so rowing on a ship that was destroyed (a spot equal to
            // null for Unity) is still stopped below.
            if (ReferenceEquals(_rowingAt, null)) return;

            // Rowing ends on death, when the ship is gone, when the player is detached or attached
            // to something other than this hold, or when the player takes control of a ship.
            if (me == null || me.IsDead() || _rowingAt.Ship == null || !me.IsAttached()
                || me.GetAttachPoint() != _rowingAt.Hold || me.GetControlledShip() != null)
            {
                StopRowing();
                return;
            }

            // Publish the side being rowed, so the ship's owner can count
            // it, and repeat the rowing emote at its interval.
            ZDO zdo = Song.Zdo(me);
            if (zdo == null) return;
            // The value is written only when it differs, so the ZDO is not set again on every
            // frame.
            if (zdo.GetInt(RowKey, 0) != _rowingAt.Side) zdo.Set(RowKey, _rowingAt.Side);
            if (Time.time >= _nextEmote && !string.IsNullOrEmpty(Plugin.RowEmote.Value))
            {
                // The emote ID is raised on each repeat, so each repeat carries a new ID even
                // though the emote name stays the same.
                zdo.Set(ZDOVars.s_emoteID, zdo.GetInt(ZDOVars.s_emoteID, 0) + 1, false);
                zdo.Set(ZDOVars.s_emote, Plugin.RowEmote.Value);
                zdo.Set(ZDOVars.s_emoteOneshot, true);
                // The interval has a floor of 0.5 s. For example, a setting of 0.2 repeats every
                // 0.5 s.
                _nextEmote = Time.time + Mathf.Max(0.5f, Plugin.RowEmoteSeconds.Value);
            }
        }

        /// <summary>
        /// Returns true only when the game really attached the player. Any earlier attachment is
        /// stopped first, and a holder left over at this spot is destroyed.
        /// </summary>
        private static bool StartRowing(Spot spot)
        {
            Player me = Player.m_localPlayer;
            if (me == null || me.IsDead() || me.GetControlledShip() != null
                || !Song.OnBoard(spot.Ship, me)) return false;

            if (me.IsAttached()) me.AttachStop();
            if (spot.Hold != null && spot.Hold != spot.transform) Object.Destroy(spot.Hold.gameObject);

            // A new holder is placed at the player's current position, so attaching does not move
            // them. It is parented to the ship so it travels with the hull, and it faces outward
            // along local -x for the left spot or +x for the right.
            GameObject holder = new GameObject("SeaLegs_row_hold");
            holder.transform.SetParent(spot.Ship.transform, false);
            holder.transform.position = me.transform.position;
            holder.transform.localRotation = Quaternion.LookRotation(
                new Vector3(spot.Side, 0f, 0f), Vector3.up);
            spot.Hold = holder.transform;

            // The player is held 0.3 m above the holder in the configured rowing animation.
            me.AttachStart(spot.Hold, null, false, false, true,
                Plugin.RowAnimation.Value, new Vector3(0f, 0.3f, 0f), null);

            if (!me.IsAttached())
            {
                // The hold made above is not kept, since Drop only cleans up after rowing.
                Object.Destroy(holder);
                // When Hold points at the spot's own transform, there is no extra holder, and the
                // cleanup checks in StartRowing and StopRowing skip it.
                spot.Hold = spot.transform;
                Plugin.Debug("[row] the game did not hold you at the " + (spot.Side < 0 ? "left" : "right") + " spot");
                return false;
            }
            _rowingAt = spot;
            _nextEmote = 0f;
            Plugin.Debug("[row] rowing to the " + (spot.Side < 0 ? "left" : "right") + " on " + spot.Ship.name);
            return true;
        }

        internal static void StopRowing()
        {
            // The reference compare lets a spot that Unity has destroyed still be cleared here.
            // _rowingAt is nulled before any other step.
            if (ReferenceEquals(_rowingAt, null)) return;
            Spot spot = _rowingAt;
            _rowingAt = null;

            Player me = Player.m_localPlayer;
            // The player is detached only if still attached to this hold, so a seat or helm taken
            // since then is left alone.
            if (me != null && me.IsAttached() && spot != null && me.GetAttachPoint() == spot.Hold)
            {
                me.AttachStop();
            }
            if (spot != null && spot.Hold != null && spot.Hold != spot.transform)
            {
                Object.Destroy(spot.Hold.gameObject);
                spot.Hold = spot.transform;
            }
            // RowKey goes back to 0 so the owner stops counting this player. The emote is cleared
            // only if it is still the rowing emote, leaving any other emote the player has
            // started.
            ZDO zdo = Song.Zdo(me);
            if (zdo != null)
            {
                zdo.Set(RowKey, 0);
                if (zdo.GetString(ZDOVars.s_emote, "") == Plugin.RowEmote.Value)
                {
                    zdo.Set(ZDOVars.s_emoteID, zdo.GetInt(ZDOVars.s_emoteID, 0) + 1, false);
                    zdo.Set(ZDOVars.s_emote, "");
                }
            }
            Plugin.Debug("[row] stopped rowing");
        }

        internal static void Clear()
        {
            // The keys are copied first, because Drop removes entries from Rigs.
            foreach (Ship s in new List<Ship>(Rigs.Keys)) Drop(s);
        }

        /// <summary>
        /// The entry is removed before rowing is stopped. Destroying each spot's GameObject also
        /// takes its two rings, which are its children. The extra holder is parented to the ship,
        /// so StopRowing removes it.
        /// </summary>
        private static void Drop(Ship ship)
        {
            Rig rig;
            if (!Rigs.TryGetValue(ship, out rig)) return;
            Rigs.Remove(ship);
            if (_rowingAt != null && (rig.Spots[0] == _rowingAt || rig.Spots[1] == _rowingAt)) StopRowing();
            foreach (Spot s in rig.Spots)
            {
                if (s != null) Object.Destroy(s.gameObject);
            }
        }

        private static void Build(Ship ship)
        {
            // The rig is registered before measuring, so Update's ContainsKey check sees it.
            Rig rig = new Rig();
            rig.Ship = ship;
            Rigs[ship] = rig;
            Transform tr = ship.transform;

            // Without a float collider, the centre is the ship's origin and the half-beam is 1.5
            // m.
            Vector3 center = Vector3.zero;
            float half = 1.5f;
            BoxCollider floater = ship.m_floatCollider;
            if (floater != null)
            {
                center = tr.InverseTransformPoint(floater.transform.TransformPoint(floater.center));
                // Half of the collider's world width. For example, size.x 3 at scale 1 gives 1.5
                // m.
                half = Mathf.Abs(floater.size.x * floater.transform.lossyScale.x) * 0.5f;
            }
            Rigidbody body = ShipBody != null ? ShipBody.GetValue(ship) as Rigidbody : null;

            // Where the ropes are tied on each side, if the ship has any.
            Vector3[] ropes = RopeFeet(ship, center);

            Player me = Player.m_localPlayer;
            // The deck height is the local player's feet in ship space, which assumes the player
            // is standing on deck when the rig is built.
            float deck = me != null ? tr.InverseTransformPoint(me.transform.position).y : center.y;
            float mastZ = ship.m_mastObject != null
                ? tr.InverseTransformPoint(ship.m_mastObject.transform.position).z
                : center.z;

            for (int i = 0; i < 2; i++)
            {
                int side = i == 0 ? -1 : 1;
                // A zero vector from RopeFeet means no rope was found on that side.
                bool showRope = ropes[i] != Vector3.zero;

                // Along the ship the spot sits at the rope's foot, or level
                // with the mast; across the beam it sits a little in from the
                // deck edge, at the height of the deck under it.
                float edge = DeckEdge(ship, body, center.x, showRope ? ropes[i].z : mastZ, side, half, deck);
                // Example: an edge of 1.2 m and an inset of 0.25 give 1.2 - 0.15 - 0.25 = 0.8, so
                // the right spot sits 0.8 m from the centre. The result is never closer than 0.2
                // m.
                float x = center.x + side * Mathf.Max(0.2f, edge - 0.15f - Plugin.RowSpotInset.Value);
                Vector3 p = new Vector3(x, center.y,
                    showRope ? ropes[i].z : mastZ);
                // The height is sampled again at the spot's own position, because the deck may not
                // be level with the player.
                p.y = Deck(ship, body, p);

                GameObject go = new GameObject("SeaLegs_row_" + (side < 0 ? "left" : "right"));
                go.transform.SetParent(tr, false);
                go.transform.localPosition = p;
                go.transform.localRotation = Quaternion.LookRotation(new Vector3(side, 0f, 0f), Vector3.up);

                Spot spot = go.AddComponent<Spot>();
                spot.Ship = ship;
                spot.Side = side;
                spot.Hold = go.transform;
                // Ring sets the out LineRenderer fields directly on the Spot.
                spot.Outer = Ring(go.transform, "outer", out spot.OuterLine);
                spot.Inner = Ring(go.transform, "inner", out spot.InnerLine);
                rig.Spots[i] = spot;

                Plugin.Debug("[row] " + ship.name + " " + (side < 0 ? "left" : "right")
                    + " spot at " + p.ToString("0.00") + ", deck edge " + edge.ToString("0.00")
                    + " m from the middle" + (showRope ? ", rope foot " + ropes[i].ToString("0.00") : ", level with the mast"));
            }
        }

        // The lowest point of each side's ropes nearest the mast, averaged
        // over the points close to it, in the ship's local space. A side
        // without ropes stays at zero.
        private static Vector3[] RopeFeet(Ship ship, Vector3 center)
        {
            Vector3[] feet = new Vector3[2];
            Transform tr = ship.transform;
            float mastZ = ship.m_mastObject != null
                ? tr.InverseTransformPoint(ship.m_mastObject.transform.position).z
                : center.z;
            // group[0] collects points left of the centre, group[1] points right of it.
            List<Vector3>[] group = new[] { new List<Vector3>(), new List<Vector3>() };
            List<string> names = new List<string>();

            // Inactive renderers are included. The mod's own objects, named with the SeaLegs
            // prefix, are skipped.
            foreach (Renderer r in ship.GetComponentsInChildren<Renderer>(true))
            {
                if (r.name.StartsWith("SeaLegs")) continue;

                string desc = r.name;
                Mesh mesh = null;
                MeshFilter mf = r.GetComponent<MeshFilter>();
                if (mf != null) mesh = mf.sharedMesh;
                SkinnedMeshRenderer smr = r as SkinnedMeshRenderer;
                if (smr != null) mesh = smr.sharedMesh;
                if (mesh != null) desc += "/" + mesh.name;
                // A renderer counts as a rope when its name or mesh name contains "rope", in any
                // case.
                if (desc.ToLowerInvariant().IndexOf("rope") < 0) continue;

                LineRenderer line = r as LineRenderer;
                // This description is only used for the one-time log below.
                names.Add(desc + " [" + r.GetType().Name + (r.enabled ? "" : ", off")
                    + (line != null ? ", " + line.positionCount + " points"
                        : mesh != null ? ", " + (mesh.isReadable ? mesh.vertexCount + " vertices" : "not readable") : "")
                    + ", size " + r.bounds.size.ToString("0.0") + "]");

                // Despite its name, this list holds world-space points. They are turned into ship
                // space further down.
                List<Vector3> local = new List<Vector3>();
                if (line != null)
                {
                    for (int v = 0; v < line.positionCount; v++)
                    {
                        // LineRenderer positions are local to their own transform unless
                        // useWorldSpace is set.
                        local.Add(line.useWorldSpace
                            ? line.GetPosition(v)
                            : line.transform.TransformPoint(line.GetPosition(v)));
                    }
                }
                else if (mesh != null && mesh.isReadable)
                {
                    Vector3[] verts = mesh.vertices;
                    // At most about 400 vertices are sampled. For example, 2000 vertices give a
                    // step of 5, and fewer than 400 give a step of 1.
                    for (int v = 0; v < verts.Length; v += Mathf.Max(1, verts.Length / 400))
                    {
                        local.Add(r.transform.TransformPoint(verts[v]));
                    }
                }
                else
                {
                    // A rope whose mesh cannot be read still has an extent.
                    Bounds b = r.bounds;
                    // The eight corners come from the bits of c: bit 0 picks x, bit 1 picks y, bit
                    // 2 picks z.
                    for (int c = 0; c < 8; c++)
                    {
                        local.Add(new Vector3((c & 1) == 0 ? b.min.x : b.max.x,
                            (c & 2) == 0 ? b.min.y : b.max.y, (c & 4) == 0 ? b.min.z : b.max.z));
                    }
                }

                foreach (Vector3 w in local)
                {
                    Vector3 l = tr.InverseTransformPoint(w);
                    float dx = l.x - center.x;
                    // Points within 0.4 m of the centre line cannot be told to either side, so
                    // they are dropped.
                    if (Mathf.Abs(dx) < 0.4f) continue;
                    group[dx < 0f ? 0 : 1].Add(l);
                }
            }

            if (Listed.Add(ship.name))
            {
                Plugin.Debug("[row] " + ship.name + " ropes: " + (names.Count == 0 ? "none" : string.Join(", ", names.ToArray())));
            }

            for (int side = 0; side < 2; side++)
            {
                List<Vector3> pts = group[side];
                if (pts.Count == 0) continue;

                float lowest = float.MaxValue;
                foreach (Vector3 p in pts) lowest = Mathf.Min(lowest, p.y);

                Vector3 anchor = Vector3.zero;
                float inFrom = float.MaxValue;
                foreach (Vector3 p in pts)
                {
                    // The anchor is the point within 0.5 m of the side's lowest height that lies
                    // nearest the mast along z.
                    if (p.y < lowest + 0.5f && Mathf.Abs(p.z - mastZ) < inFrom)
                    {
                        inFrom = Mathf.Abs(p.z - mastZ);
                        anchor = p;
                    }
                }

                Vector3 sum = Vector3.zero;
                int n = 0;
                foreach (Vector3 p in pts)
                {
                    // The foot is the average of the low points within 0.8 m of the anchor, so a
                    // single stray vertex does not set it.
                    if (p.y < lowest + 0.5f && Vector3.Distance(p, anchor) < 0.8f) { sum += p; n++; }
                }
                if (n > 0) feet[side] = sum / n;
            }
            return feet;
        }

        // How far out from the middle, on one side and at one point along
        // the ship, the deck still lies near the given deck height.
        private static float DeckEdge(Ship ship, Rigidbody body, float cx, float z, int side, float half, float deckY)
        {
            // Probes step outward from 0.3 m in 0.1 m steps up to half + 1 m. For example, half
            // 1.5 probes from 0.3 to about 2.4 m.
            float inset = 0f;
            bool found = false;
            for (float o = 0.3f; o < half + 1f; o += 0.1f)
            {
                float hitY = DeckHit(ship, body, new Vector3(cx + side * o, deckY, z));
                if (float.IsNaN(hitY))
                {
                    // Nothing under this point after there has already been
                    // deck: the edge has been passed.
                    if (found) break;
                    continue;
                }
                // A surface more than 0.45 m above the deck, such as a raised side, ends the scan
                // at the last good probe.
                if (hitY > deckY + 0.45f) break;
                // A hit more than 0.8 m below counts as off the deck. Before any deck is found, it
                // is skipped; after that, it ends the scan.
                if (hitY < deckY - 0.8f) { if (found) break; continue; }
                found = true;
                inset = o;
            }
            // If no deck is found, the fallback is 60% of the half-beam, at least 0.6 m. For
            // example, half 1.5 gives 0.9.
            return found ? inset : Mathf.Max(0.6f, half * 0.6f);
        }

        /// <summary>
        /// Casts 3.5 m along the ship's down, from 1.6 m above the point. Only upward-facing hits
        /// on this ship's body or children are kept, and characters are skipped so a standing
        /// player is not taken for deck. Returns the highest hit in ship space, or NaN when there
        /// is none.
        /// </summary>
        private static float DeckHit(Ship ship, Rigidbody body, Vector3 local)
        {
            Transform tr = ship.transform;
            Vector3 from = tr.TransformPoint(new Vector3(local.x, local.y + 1.6f, local.z));
            float highest = float.NaN;
            foreach (RaycastHit hit in Physics.RaycastAll(from, -tr.up, 3.5f, ~0, QueryTriggerInteraction.Ignore))
            {
                if (hit.collider == null || hit.normal.y < 0.6f) continue;
                if (hit.collider.attachedRigidbody != body && hit.collider.GetComponentInParent<Ship>() != ship) continue;
                if (hit.collider.GetComponentInParent<Character>() != null) continue;
                float y = tr.InverseTransformPoint(hit.point).y;
                if (float.IsNaN(highest) || y > highest) highest = y;
            }
            return highest;
        }

        private static float Deck(Ship ship, Rigidbody body, Vector3 local)
        {
            Transform tr = ship.transform;
            // Casts from 4 m above over 8 m, so the deck is found even when the start height is
            // off by a few metres. Characters are not filtered out here.
            Vector3 from = tr.TransformPoint(local + Vector3.up * 4f);
            float highest = float.NegativeInfinity;
            foreach (RaycastHit hit in Physics.RaycastAll(from, -tr.up, 8f, ~0, QueryTriggerInteraction.Ignore))
            {
                if (hit.collider == null || hit.normal.y < 0.6f) continue;
                if (hit.collider.attachedRigidbody != body && hit.collider.GetComponentInParent<Ship>() != ship) continue;
                float y = tr.InverseTransformPoint(hit.point).y;
                if (y > highest) highest = y;
            }
            // No deck under the spot at all: stay at the height the local
            // player is standing at rather than sinking.
            if (float.IsNegativeInfinity(highest))
            {
                Player me = Player.m_localPlayer;
                return me != null ? tr.InverseTransformPoint(me.transform.position).y : local.y;
            }
            return highest;
        }

        private static Material Mat()
        {
            // The material is made once and shared by every ring.
            if (_mat != null) return _mat;
            Shader sh = Shader.Find("Sprites/Default");
            if (sh == null) sh = Shader.Find("UI/Default");
            _mat = new Material(sh);
            // HideAndDontSave keeps the material out of the hierarchy and out of saved scenes, and
            // stops it being unloaded as unused.
            _mat.hideFlags = HideFlags.HideAndDontSave;
            return _mat;
        }

        private static Transform Ring(Transform parent, string name, out LineRenderer lr)
        {
            // Builds a 40-point unit circle in the local xz plane, looped and raised 0.06 m above
            // the spot. Spot.Update sets its size through scaling.
            GameObject go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.transform.localPosition = new Vector3(0f, 0.06f, 0f);
            lr = go.AddComponent<LineRenderer>();
            lr.useWorldSpace = false;
            lr.loop = true;
            lr.sharedMaterial = Mat();
            lr.widthMultiplier = 0.035f;
            lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            lr.receiveShadows = false;
            lr.positionCount = 40;
            for (int i = 0; i < 40; i++)
            {
                float a = i * Mathf.PI * 2f / 40f;
                lr.SetPosition(i, new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)));
            }
            return go.transform;
        }

        // ------------------------------------------------------------------
        // Hover and interact
        // ------------------------------------------------------------------

        // The nearest spot within reach of the player, at about the same
        // height, becomes the hover object.
        [HarmonyPatch(typeof(Player), "FindHoverObject")]
        [HarmonyPostfix]
        private static void Hover(Player __instance, ref GameObject hover)
        {
            // Returns early unless this is the local player, both switches are on and at least one
            // rig exists.
            if (!Plugin.Enabled.Value || !Plugin.SideRowing.Value || __instance != Player.m_localPlayer || Rigs.Count == 0) return;
            // Doors, fires, fishing rods: whatever was already there wins.
            if (hover != null && hover.GetComponentInParent<Interactable>() != null
                && hover.GetComponentInParent<Spot>() == null) return;

            Ship ship = Ship.GetLocalShip();
            Rig rig;
            if (ship == null || !Rigs.TryGetValue(ship, out rig) || !ShowFor(ship)) return;

            Vector3 p = __instance.transform.position;
            Spot best = null;
            // The reach starts as the best distance, so a spot must be strictly nearer than the
            // reach. For example, with reach 2, a spot 1.9 m away wins.
            float bestDist = Plugin.RowSpotReach.Value;
            foreach (Spot s in rig.Spots)
            {
                if (s == null) continue;
                Vector3 d = s.transform.position - p;
                // A spot more than 1.5 m above or below is rejected. Spots at the right height are
                // compared by horizontal distance only.
                if (Mathf.Abs(d.y) > 1.5f) continue;
                d.y = 0f;
                float m = d.magnitude;
                if (m < bestDist) { bestDist = m; best = s; }
            }
            if (best != null) hover = best.gameObject;
        }

        /// <summary>
        /// Sits on each spot's GameObject, so the game's hover and interact handling reaches it
        /// through the hover object set in Hover.
        /// </summary>
        internal class Spot : MonoBehaviour, Hoverable, Interactable
        {
            public Ship Ship;
            public int Side; // -1 left, 1 right
            public Transform Hold;
            public Transform Inner;
            public Transform Outer;
            public LineRenderer InnerLine;
            public LineRenderer OuterLine;

            public string GetHoverText()
            {
                string where = Side < 0 ? "left" : "right";
                string action = _rowingAt == this ? "Stop rowing" : "Row the boat to the " + where;
                // The $KEY_Use token is replaced with the bound key by Localize.
                return Localization.instance.Localize("Side rowing\n[<color=yellow><b>$KEY_Use</b></color>] " + action);
            }

            public string GetHoverName() { return "Side rowing"; }

            public float GetHoverOffset() { return 0f; }

            public bool Interact(Humanoid user, bool hold, bool alt)
            {
                // A held key is ignored so rowing does not toggle over and over, and only the
                // local player may use a spot. After a stop, false is returned.
                if (hold || user != Player.m_localPlayer) return false;
                if (_rowingAt == this) { StopRowing(); return false; }
                return StartRowing(this);
            }

            public bool UseItem(Humanoid user, ItemDrop.ItemData item) { return false; }

            private void Update()
            {
                if (Ship == null) return;
                bool visible = Plugin.SideRowing.Value && ShowFor(Ship);
                // Only InnerLine's state is checked, and both lines are always switched together.
                if (InnerLine.enabled != visible)
                {
                    InnerLine.enabled = visible;
                    OuterLine.enabled = visible;
                }
                if (!visible) return;

                float pulse = Time.time * 2.2f;
                // The spot being rowed at is shown at 45% of the configured alpha.
                float alpha = Plugin.RowSpotColor.Value.a * (_rowingAt == this ? 0.45f : 1f);
                // With pulse at 2.2 rad/s, one cycle takes about 2.9 s. The outer ring swings
                // between 0.47 and 0.63, and the inner ring between 0.23 and 0.37, out of phase by
                // 1.6 rad.
                Outer.localScale = Vector3.one * (0.55f + 0.08f * Mathf.Sin(pulse));
                Inner.localScale = Vector3.one * (0.3f + 0.07f * Mathf.Sin(pulse + 1.6f));

                Color c = Plugin.RowSpotColor.Value;
                // The outer ring's opacity runs from 0.30 to 0.80 of alpha, the inner ring's from
                // 0.50 to 1.00.
                Color outer = new Color(c.r, c.g, c.b, alpha * (0.55f + 0.25f * Mathf.Sin(pulse)));
                Color inner = new Color(c.r, c.g, c.b, alpha * (0.75f + 0.25f * Mathf.Sin(pulse + 1.6f)));
                OuterLine.startColor = OuterLine.endColor = outer;
                InnerLine.startColor = InnerLine.endColor = inner;
            }
        }

        // ------------------------------------------------------------------
        // The push
        //
        // Added after the ship's own fixed step, by the ship's owner only,
        // from the sides published by everyone on board who is not steering.
        // ------------------------------------------------------------------

        [HarmonyPatch(typeof(Ship), "CustomFixedUpdate")]
        [HarmonyPostfix]
        private static void Push(Ship __instance, float fixedDeltaTime)
        {
            if (!Plugin.Enabled.Value || !Plugin.SideRowing.Value) return;

            // Only the machine that owns the ship's view applies the push, so the force is added
            // once.
            ZNetView view = ShipView != null ? ShipView.GetValue(__instance) as ZNetView : null;
            if (view == null || !view.IsValid() || !view.IsOwner()) return;
            Rigidbody body = ShipBody != null ? ShipBody.GetValue(__instance) as Rigidbody : null;
            // A kinematic body ignores forces, so it is skipped.
            if (body == null || body.isKinematic) return;

            List<Player> squad = Song.Players(__instance);
            if (squad == null || squad.Count == 0) return;

            // The controls' user ID is compared with each player's ID to leave out the steering
            // player; it is 0 when the ship has no controls.
            long pilot = __instance.m_shipControlls != null ? __instance.m_shipControlls.GetUser() : 0L;
            int left = 0, right = 0;
            foreach (Player p in squad)
            {
                if (p == null || p.IsDead() || p.GetPlayerID() == pilot) continue;
                ZDO zdo = Song.Zdo(p);
                if (zdo == null) continue;
                int side = zdo.GetInt(RowKey, 0);
                if (side < 0) left++;
                else if (side > 0) right++;
            }

            // Each side is clamped to MaxRowers, at least 1, before subtracting. For example,
            // MaxRowers 2 with 3 on the right and 1 on the left gives a net of 1 to the right.
            int max = Mathf.Max(1, Plugin.MaxRowers.Value);
            int net = Mathf.Min(right, max) - Mathf.Min(left, max);
            if (net == 0) return;

            // The hull's own across, kept flat so a heeled boat is not
            // pushed up or down.
            Vector3 across = __instance.transform.right;
            across.y = 0f;
            // If the hull's right axis is nearly vertical, there is no usable sideways direction,
            // so nothing is pushed.
            if (across.sqrMagnitude < 0.01f) return;
            across.Normalize();
            float sign = Mathf.Sign(net);

            // Toward a cap rather than a shove each tick, so each rower adds
            // to the target speed and the sideways speed does not rise
            // without limit.
            float cap = Mathf.Min(Plugin.MaxRowSpeed.Value, Mathf.Abs(net) * Plugin.RowSpeed.Value);
            // The current speed along the pushed direction. It is negative while the boat still
            // drifts the other way, which leaves more room under the cap.
            float sp = Vector3.Dot(body.linearVelocity, across) * sign;
            if (sp >= cap) return;

            // An acceleration, so the hull's mass does not change the result.
            float deficit = Mathf.Min(Plugin.RowAcceleration.Value, (cap - sp) * 3f);
            body.AddForce(across * (sign * deficit), ForceMode.Acceleration);

            // Logs at most once every 5 s, and only with detailed logging on.
            if (Plugin.DetailedLog.Value && Time.time - _lastLog > 5f)
            {
                _lastLog = Time.time;
                Plugin.Log.LogInfo("[row] " + __instance.name + ": " + left + " rowing left, "
                    + right + " right; sideways " + (sp * sign).ToString("0.00")
                    + " m/s, target " + (cap * sign).ToString("0.00"));
            }
        }
    }
}
