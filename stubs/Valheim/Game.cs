// Stand-in for the game: characters, the player and the boat, with the behaviour the mod meets.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public interface Hoverable
{
    string GetHoverText();
}

public interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);
}

public class ItemDrop : MonoBehaviour
{
    public class ItemData { }
}

public class Piece : MonoBehaviour { }

public class Character : MonoBehaviour
{
    ZNetView m_nview;
    // The way the movement keys push this frame; zero when standing still.
    Vector3 m_moveDir;

    protected virtual void Awake() { m_nview = GetComponent<ZNetView>(); }

    protected void SetMoveDir(Vector3 dir) { m_moveDir = dir; }
    /// <summary>
    /// These four checks give fixed values here, while the game works them out from the character's
    /// health, ground contact, current attack, block state and carried weight.
    /// </summary>
    public bool IsDead() { return false; }
    public bool IsOnGround() { return true; }
    public bool InAttack() { return false; }
    public bool IsBlocking() { return false; }
    public bool IsEncumbered() { return false; }
}

public class Humanoid : Character { }

public class Player : Humanoid
{
    public static Player m_localPlayer;
    static readonly KeyCode[] MoveKeys = { KeyCode.W, KeyCode.A, KeyCode.S, KeyCode.D };

    public long m_playerID;
    bool m_attached;
    bool m_attachedToShip;
    Transform m_attachPoint;
    Vector3 m_detachOffset;
    GameObject m_hovering;
    internal ShipControlls m_shipControl;
    internal Ship m_standingOnShip;

    public long GetPlayerID() { return m_playerID; }
    public bool IsAttached() { return m_attached; }
    public bool IsAttachedToShip() { return m_attached && m_attachedToShip; }
    public Transform GetAttachPoint() { return m_attachPoint; }
    public Ship GetStandingOnShip() { return m_standingOnShip; }
    public Ship GetControlledShip() { return m_shipControl != null ? m_shipControl.m_ship : null; }
    public GameObject GetHoverObject() { return m_hovering; }

    public void AttachStart(Transform attachPoint, GameObject colliderRoot, bool hideWeapons, bool isBed, bool onShip,
        string attachAnimation, Vector3 detachOffset, Transform cameraPos = null)
    {
        m_attached = true;
        m_attachedToShip = onShip;
        m_attachPoint = attachPoint;
        m_detachOffset = detachOffset;
        Follow();
    }

    public void AttachStop()
    {
        if (!m_attached) return;
        if (m_attachPoint != null) transform.position = m_attachPoint.position + m_detachOffset;
        m_attached = false;
        m_attachPoint = null;
        if (m_shipControl != null) m_shipControl.Release(this);
        m_shipControl = null;
    }

    // The game's emote message: other clients play what the ZDO holds.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool StartEmote(string emote, bool oneshot = true)
    {
        ZDO zdo = GetComponent<ZNetView>().GetZDO();
        zdo.Set(ZDOVars.s_emoteID, zdo.GetInt(ZDOVars.s_emoteID) + 1);
        zdo.Set(ZDOVars.s_emote, emote);
        zdo.Set(ZDOVars.s_emoteOneshot, oneshot);
        return true;
    }

    // What the player looks at; nothing here but what a mod puts there.
    [MethodImpl(MethodImplOptions.NoInlining)]
    void FindHoverObject(out GameObject hover, out Character hoverCreature)
    {
        hover = null;
        hoverCreature = null;
    }

    void Update()
    {
        if (this != m_localPlayer) return;
        FindHoverObject(out m_hovering, out Character _);

        Vector3 move = Vector3.zero;
        // Movement reads the fixed keys W, A, S and D through Unity's Input here, while the game
        // reads its own rebindable input bindings.
        foreach (KeyCode k in MoveKeys) if (Input.GetKey(k)) move += k == KeyCode.W ? Vector3.forward : k == KeyCode.S ? Vector3.back : k == KeyCode.A ? Vector3.left : Vector3.right;
        SetMoveDir(move.normalized);
        // Any movement key stands the player up from a seat, the helm or a hold, and ends an emote.
        if (move != Vector3.zero)
        {
            AttachStop();
            ZDO zdo = GetComponent<ZNetView>().GetZDO();
            if (zdo.GetString(ZDOVars.s_emote) != "") zdo.Set(ZDOVars.s_emote, "");
        }

        if (Input.GetKeyDown(KeyCode.E) && m_hovering != null)
        {
            Interactable target = m_hovering.GetComponentInParent<Interactable>();
            if (target != null) target.Interact(this, false, false);
        }
    }

    void LateUpdate() { Follow(); }

    void Follow()
    {
        if (!m_attached || m_attachPoint == null) return;
        transform.position = m_attachPoint.position;
        transform.rotation = m_attachPoint.rotation;
    }
}

public class Chair : MonoBehaviour
{
    public string m_attachAnimation = "attach_chair";
    public bool m_inShip = true;
}

public class ShipControlls : MonoBehaviour
{
    public Ship m_ship;

    ZDO ShipZdo() { return m_ship.GetComponent<ZNetView>().GetZDO(); }

    // The helmsman's id is kept on the ship's ZDO, so every client sees who steers.
    public long GetUser() { return ShipZdo().GetLong(ZDOVars.s_user); }

    public bool HaveValidUser()
    {
        long user = GetUser();
        if (user == 0L) return false;
        foreach (Player p in m_ship.Players) if (p != null && p.GetPlayerID() == user) return true;
        return false;
    }

    public void Take(Player player)
    {
        player.AttachStop();
        ShipZdo().Set(ZDOVars.s_user, player.GetPlayerID());
        player.AttachStart(transform, null, false, false, true, "attach_ship", Vector3.zero);
        player.m_shipControl = this;
    }

    internal void Release(Player player)
    {
        if (GetUser() == player.GetPlayerID()) ShipZdo().Set(ZDOVars.s_user, 0L);
    }
}

public class Ship : MonoBehaviour
{
    public enum Speed { Stop, Back, Slow, Half, Full }

    static readonly List<Ship> s_ships = new List<Ship>();

    public ShipControlls m_shipControlls;
    public GameObject m_mastObject;
    public GameObject m_sailObject;
    public BoxCollider m_floatCollider;
    // Push of the oars at Slow and Back (m/s each second).
    public float m_backwardForce = 0.5f;
    // Push of the full sail (m/s each second); half at Half.
    public float m_sailForceFactor = 1.2f;
    // Share of the speed the water takes away each second.
    public float m_waterDrag = 0.2f;
    Speed m_speed = Speed.Stop;

    List<Player> m_players = new List<Player>();
    Rigidbody m_body;
    ZNetView m_nview;

    internal List<Player> Players { get { return m_players; } }

    void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_body = GetComponent<Rigidbody>();
        s_ships.Add(this);
    }

    public static Ship GetLocalShip()
    {
        Player me = Player.m_localPlayer;
        foreach (Ship s in s_ships) if (s != null && me != null && s.m_players.Contains(me)) return s;
        return null;
    }

    public Speed GetSpeedSetting() { return m_speed; }
    public void SetSpeedSetting(Speed speed) { m_speed = speed; }
    public bool IsSailUp() { return m_speed == Speed.Half || m_speed == Speed.Full; }

    void FixedUpdate() { CustomFixedUpdate(Time.fixedDeltaTime); }

    // The owner's fixed step: the sail or the oars push the hull, the water holds it back.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CustomFixedUpdate(float fixedDeltaTime)
    {
        if (!m_nview.IsOwner()) return;
        // Only the push of the sail or oars and the water drag act here; the game's own step also
        // keeps the hull afloat on the water and turns it with the rudder.
        if (IsSailUp()) m_body.AddForce(GetSailForce(m_speed == Speed.Full ? 1f : 0.5f, fixedDeltaTime), ForceMode.Acceleration);
        else if (m_speed == Speed.Slow) m_body.AddForce(transform.forward * m_backwardForce, ForceMode.Acceleration);
        else if (m_speed == Speed.Back) m_body.AddForce(-transform.forward * m_backwardForce, ForceMode.Acceleration);
        Vector3 v = m_body.linearVelocity;
        v.y = 0f;
        m_body.AddForce(-v * m_waterDrag, ForceMode.Acceleration);
    }

    // The wind always blows from astern here.
    [MethodImpl(MethodImplOptions.NoInlining)]
    Vector3 GetSailForce(float sailSize, float dt)
    {
        return transform.forward * (m_sailForceFactor * sailSize);
    }
}
