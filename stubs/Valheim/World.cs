// Stand-in for the game: the world it would load (one boat on the water, the player, rocks) and the
// player's moves that the host asks for.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class World
{
    // Height of the deck above the boat's origin, which floats at the water line.
    public const float DeckHeight = 0.5f;
    static readonly Vector3 Dock = new Vector3(10f, 30.5f, 0f);

    public Ship Ship;
    public Player Player;
    public Chair Bench;
    public readonly List<Player> Crew = new List<Player>();

    public static World Load()
    {
        World w = new World();
        Make<ZNet>("ZNet");
        Make<ZoneSystem>("ZoneSystem");
        Make<MessageHud>("MessageHud");
        Make<MusicMan>("MusicMan");
        Make<AudioMan>("AudioMan");
        Make<Chat>("Chat");
        MakeHud();
        GameObject cam = new GameObject("Main Camera");
        cam.AddComponent<Camera>();
        cam.AddComponent<GameCamera>();

        w.Ship = MakeShip(out w.Bench);
        w.Player = MakePlayer("Player", 1001L, ZNet.instance.m_uid);
        w.Player.transform.position = Dock;
        Player.m_localPlayer = w.Player;

        // Rocks near the water line ahead of the boat: a box rising out of the water, a mesh just under it.
        GameObject box = Part("rock_box", null, new Vector3(4f, 29f, 25f));
        box.layer = LayerMask.NameToLayer("static_solid");
        box.AddComponent<BoxCollider>().size = new Vector3(5f, 4f, 5f);
        GameObject mesh = Part("rock_mesh", null, new Vector3(-5f, 28f, 34f));
        mesh.layer = box.layer;
        mesh.AddComponent<MeshCollider>().sharedMesh = Pyramid();
        return w;
    }

    static T Make<T>(string name) where T : Component { return new GameObject(name).AddComponent<T>(); }

    static GameObject Part(string name, Transform parent, Vector3 local)
    {
        GameObject go = new GameObject(name);
        go.transform.SetParent(parent, false);
        go.transform.localPosition = local;
        return go;
    }

    static void MakeHud()
    {
        Hud hud = Make<Hud>("Hud");
        hud.m_shipHudRoot = Part("ShipHud", hud.transform, Vector3.zero);
        hud.m_shipHudRoot.SetActive(false);
        GameObject indicator = new GameObject("WindIndicator", typeof(RectTransform));
        indicator.transform.SetParent(hud.m_shipHudRoot.transform, false);
        indicator.transform.localPosition = new Vector3(960f, 250f, 0f);
        hud.m_shipWindIndicatorRoot = (RectTransform)indicator.transform;
        GameObject iconRoot = new GameObject("WindIconRoot", typeof(RectTransform));
        iconRoot.transform.SetParent(indicator.transform, false);
        hud.m_shipWindIconRoot = (RectTransform)iconRoot.transform;
        hud.m_shipWindIcon = Part("WindIcon", iconRoot.transform, Vector3.zero).AddComponent<Image>();
    }

    static Ship MakeShip(out Chair bench)
    {
        GameObject go = new GameObject("Karve");
        go.transform.position = new Vector3(0f, 30f, 0f);
        go.AddComponent<ZNetView>().m_zdo = new ZDO(ZNet.instance.m_uid);
        go.AddComponent<Rigidbody>().mass = 1000f;
        Ship ship = go.AddComponent<Ship>();
        Transform t = go.transform;

        BoxCollider floater = Part("floater", t, new Vector3(0f, -0.25f, 0f)).AddComponent<BoxCollider>();
        floater.size = new Vector3(3f, 0.5f, 10f);
        ship.m_floatCollider = floater;
        Part("deck", t, new Vector3(0f, DeckHeight - 0.1f, 0f)).AddComponent<BoxCollider>().size = new Vector3(3f, 0.2f, 10f);
        foreach (int side in new[] { -1, 1 })
        {
            Part(side < 0 ? "rail_left" : "rail_right", t, new Vector3(side * 1.45f, 0.8f, 0f)).AddComponent<BoxCollider>().size = new Vector3(0.1f, 0.6f, 10f);
            LineRenderer rope = Part(side < 0 ? "rope_left" : "rope_right", t, Vector3.zero).AddComponent<LineRenderer>();
            rope.useWorldSpace = false;
            rope.positionCount = 2;
            rope.SetPosition(0, new Vector3(side * 1.4f, 1.1f, 0.5f));
            rope.SetPosition(1, new Vector3(side * 0.1f, 6.5f, 0f));
        }

        ship.m_mastObject = Part("mast", t, new Vector3(0f, DeckHeight, 0f));
        ship.m_sailObject = Part("sail", t, new Vector3(0f, 4f, 0.2f));
        ship.m_sailObject.AddComponent<MeshFilter>().sharedMesh = Quad();
        Material cloth = new Material(Shader.Find("Standard")) { name = "sail", mainTexture = new Texture2D(64, 64, TextureFormat.RGBA32, false) };
        ship.m_sailObject.AddComponent<MeshRenderer>().sharedMaterial = cloth;

        ship.m_shipControlls = Part("helm", t, new Vector3(0f, DeckHeight, -4.5f)).AddComponent<ShipControlls>();
        ship.m_shipControlls.m_ship = ship;
        bench = Part("bench", t, new Vector3(0f, DeckHeight + 0.4f, -2.5f)).AddComponent<Chair>();
        return ship;
    }

    static Player MakePlayer(string name, long id, long owner)
    {
        GameObject go = new GameObject(name);
        go.AddComponent<ZNetView>().m_zdo = new ZDO(owner);
        Player p = go.AddComponent<Player>();
        p.m_playerID = id;
        return p;
    }

    // The sail cloth: four metres square, facing forward.
    static Mesh Quad()
    {
        Mesh m = new Mesh { name = "sail" };
        m.vertices = new[] { new Vector3(-2f, -2f, 0f), new Vector3(2f, -2f, 0f), new Vector3(2f, 2f, 0f), new Vector3(-2f, 2f, 0f) };
        m.triangles = new[] { 0, 2, 1, 0, 3, 2 };
        m.RecalculateBounds();
        return m;
    }

    static Mesh Pyramid()
    {
        Mesh m = new Mesh { name = "rock" };
        m.vertices = new[] { new Vector3(-2.5f, -2f, -2.5f), new Vector3(2.5f, -2f, -2.5f), new Vector3(2.5f, -2f, 2.5f), new Vector3(-2.5f, -2f, 2.5f), new Vector3(0f, 1.8f, 0f) };
        m.triangles = new[] { 0, 1, 2, 0, 2, 3, 0, 4, 1, 1, 4, 2, 2, 4, 3, 3, 4, 0 };
        m.RecalculateBounds();
        return m;
    }

    public bool Aboard { get { return Ship.Players.Contains(Player); } }

    public void Board()
    {
        if (Aboard) return;
        Ship.Players.Add(Player);
        Player.m_standingOnShip = Ship;
        Player.transform.SetParent(Ship.transform, true);
        Player.transform.localPosition = new Vector3(0f, DeckHeight, 1f);
        Player.transform.localRotation = Quaternion.identity;
    }

    public void Ashore()
    {
        Player.AttachStop();
        Ship.Players.Remove(Player);
        Player.m_standingOnShip = null;
        Player.transform.SetParent(null, true);
        Player.transform.position = Dock;
    }

    // Walks to a place on the deck, in the boat's own axes.
    public void At(float x, float z)
    {
        if (!Aboard) return;
        Player.AttachStop();
        Player.transform.localPosition = new Vector3(x, DeckHeight, z);
    }

    public void Sit()
    {
        if (Aboard) Player.AttachStart(Bench.transform, null, false, false, Bench.m_inShip, Bench.m_attachAnimation, Vector3.zero);
    }

    public void Helm()
    {
        if (Player.GetControlledShip() != null) Player.AttachStop();
        else if (Aboard) Ship.m_shipControlls.Take(Player);
    }

    public void SetSpeed(Ship.Speed speed)
    {
        if (Player.GetControlledShip() == Ship) Ship.SetSpeedSetting(speed);
    }

    // N crewmates on the deck, each a player of another client; an emote is written to their ZDO as
    // their game would.
    public void SetCrew(int n, string emote)
    {
        foreach (Player p in Crew)
        {
            Ship.Players.Remove(p);
            Object.Destroy(p.gameObject);
        }
        Crew.Clear();
        for (int i = 1; i <= n; i++)
        {
            Player p = MakePlayer("Crewmate " + i, 2000L + i, 100L + i);
            p.transform.SetParent(Ship.transform, false);
            p.transform.localPosition = new Vector3(i % 2 == 0 ? 0.8f : -0.8f, DeckHeight, -1f - i * 0.6f);
            p.m_standingOnShip = Ship;
            Ship.Players.Add(p);
            Crew.Add(p);
            if (!string.IsNullOrEmpty(emote)) p.StartEmote(emote);
        }
    }
}
