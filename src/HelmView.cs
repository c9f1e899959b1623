using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace SeaLegs;

// What the captain sees while steering. The view gets two small, reversible behaviours on the ship the player is steering:
//
//   * the sail goes see-through. A clone of each sail material, on a simple transparent shader and carrying the sail's texture, is swapped onto the sail's renderers while steering and put back the moment the player leaves the helm. Opacity sets how visible it stays.
//   * the camera can sit farther back, and is shifted sideways and up by the camera settings.
//
// Both follow "currently steering a ship": when the steered ship changes or goes away, the old one is restored first.
[HarmonyPatch]
internal static class HelmView
{
	static Ship _ship;

	// GameCamera.m_maxDistanceBoat clamps the camera distance on a boat, so a farther camera has to raise that clamp while steering.
	// The original clamp is taken once, raised while steering and put back on leaving. m_distance is set through reflection.
	static readonly FieldInfo CamDistance = AccessTools.Field(typeof(GameCamera), "m_distance");
	static float _origMaxBoat = -1f;

	// The sail's own materials and their see-through copies, one entry per renderer, so the originals can go back and the copies be destroyed.
	class SailSwap
	{
		public Renderer R;
		public Material[] Original;
		public Material[] SeeThrough;
	}

	static readonly List<SailSwap> Swaps = new List<SailSwap>();

	static float _appliedOpacity = -1f;

	// Current camera offsets, taken from the settings on first use. NaN until then.
	static float _side = float.NaN;
	static float _height = float.NaN;

	static bool _moving;

	// Shader for the see-through sail, looked up once on the first steering.
	static Shader _shader;

	static bool _shaderChecked;

	internal static void Update()
	{
		Ship ship = Plugin.Steering();
		// Compared as references, so a steered ship that was destroyed (equal to null for Unity) is still left.
		if (!ReferenceEquals(ship, _ship))
		{
			// The old ship is restored before the new one is touched. Leave does nothing when no
			// ship is held.
			Leave();
			if (ship != null)
				Enter(ship);
		}

		if (_ship == null) return;

		Song.UpdateHelm(_ship);

		ArrowKeys();

		// The see-through setting is followed while steering: off restores every renderer, on applies the clones.
		if (Plugin.SeeThroughSail.Value && Swaps.Count == 0) SailOn(_ship);
		if (!Plugin.SeeThroughSail.Value && Swaps.Count > 0) SailOff();

		// A changed opacity only rewrites the clones' colour, nothing is swapped again.
		if (Swaps.Count > 0 && !Mathf.Approximately(_appliedOpacity, Plugin.SailOpacity.Value))
			SetOpacity();
	}

	static void Enter(Ship ship)
	{
		_ship = ship;
		Plugin.Debug($"[helm] took the helm of {ship.name}");

		GameCamera cam = GameCamera.instance;
		float want = Plugin.CameraDistance.Value;
		// A wanted distance of 0 or less leaves the camera as the game has it.
		if (cam != null && want > 0f)
		{
			// -1 means not taken yet. Once taken it is never read again, so a clamp this code
			// raised is never recorded as the original.
			if (_origMaxBoat < 0f) _origMaxBoat = cam.m_maxDistanceBoat;
			// The clamp is only ever raised: with an original of 6 and a wanted 4 it stays 6,
			// while the distance below is still set to 4.
			cam.m_maxDistanceBoat = Mathf.Max(_origMaxBoat, want);
			// The camera's current distance is set as well, so it starts out at the wanted distance.
			if (CamDistance != null) CamDistance.SetValue(cam, want);
			Plugin.Debug($"[helm] camera distance {want} (boat max was {_origMaxBoat})");
		}
	}

	static void SailOn(Ship ship)
	{
		if (ship.m_sailObject == null) return;

		Shader shader = FindShader();
		if (shader == null) return;

		// Inactive renderers are included, so parts hidden now are swapped too.
		foreach (Renderer r in ship.m_sailObject.GetComponentsInChildren<Renderer>(true))
		{
			Material[] all = r.sharedMaterials;
			if (all == null || all.Length == 0) continue;

			SailSwap swap = new SailSwap { R = r, Original = all, SeeThrough = new Material[all.Length] };
			for (int i = 0; i < all.Length; i++)
			{
				// The clone uses the see-through shader and keeps the sail's texture with its tiling and offset.
				Material m = new Material(shader) { hideFlags = HideFlags.HideAndDontSave };
				// A null or textureless slot still gets a plain clone, so the array keeps one
				// material per slot.
				if (all[i] != null && all[i].HasProperty("_MainTex"))
				{
					m.mainTexture = all[i].mainTexture;
					m.mainTextureScale = all[i].mainTextureScale;
					m.mainTextureOffset = all[i].mainTextureOffset;
				}
				swap.SeeThrough[i] = m;
			}

			r.sharedMaterials = swap.SeeThrough;
			Swaps.Add(swap);
		}

		_appliedOpacity = -1f;
		SetOpacity();
		Plugin.Debug($"[helm] sail see-through: {Swaps.Count} renderer(s), shader {shader.name}");
	}

	static void SetOpacity()
	{
		float a = Mathf.Clamp01(Plugin.SailOpacity.Value);
		foreach (SailSwap swap in Swaps)
			foreach (Material m in swap.SeeThrough)
				if (m != null) m.color = new Color(0.85f, 0.85f, 0.85f, a);

		foreach (SailSwap swap in Swaps)
			if (swap.R != null) swap.R.enabled = a > 0.001f;

		// The raw setting is stored, not the clamped one, so Update's comparison settles even for
		// a value like 1.5.
		_appliedOpacity = Plugin.SailOpacity.Value;
	}

	// Tints the clones toward a warm, slightly more opaque colour as k goes from 0 to 1.
	internal static void Glow(float k)
	{
		// _appliedOpacity is left alone, so the tint stays until Glow(0) or an opacity change. A
		// renderer switched off by zero opacity shows no glow.
		if (Swaps.Count == 0) return;

		float a = Mathf.Clamp01(Plugin.SailOpacity.Value);
		// With a = 0.3 and k = 0.5 the colour is (0.925, 0.825, 0.635) with alpha 0.36.
		Color col = Color.Lerp(new Color(0.85f, 0.85f, 0.85f, a), new Color(1f, 0.8f, 0.42f, Mathf.Clamp01(a + 0.12f)), Mathf.Clamp01(k));
		foreach (SailSwap swap in Swaps)
			foreach (Material m in swap.SeeThrough)
				if (m != null) m.color = col;
	}

	static void SailOff()
	{
		foreach (SailSwap swap in Swaps)
		{
			if (swap.R != null)
			{
				// The renderer goes back to its own material, and back on in case the opacity setting left it switched off.
				swap.R.sharedMaterials = swap.Original;
				swap.R.enabled = true;
			}
			// The originals are already back, so the renderer never points at a destroyed clone.
			foreach (Material m in swap.SeeThrough)
				if (m != null) Object.Destroy(m);
		}

		if (Swaps.Count > 0) Plugin.Debug("[helm] sail back to normal");
		Swaps.Clear();
	}

	static Shader FindShader()
	{
		if (_shaderChecked) return _shader;
		// Set before the search, so a failed lookup warns once and is not retried.
		_shaderChecked = true;

		// The first supported transparent shader is used; if none is found the sail stays as it is.
		foreach (string name in new[] { "Sprites/Default", "UI/Default", "Legacy Shaders/Transparent/Diffuse" })
		{
			Shader s = Shader.Find(name);
			if (s != null && s.isSupported) { _shader = s; break; }
		}
		if (_shader == null) Plugin.Log.LogWarning("No see-through shader found; the sail stays normal.");
		return _shader;
	}

	internal static void Leave()
	{
		// A destroyed ship still has its clones and the raised clamp to put back.
		if (ReferenceEquals(_ship, null)) return;
		Plugin.Debug("[helm] left the helm");
		SailOff();

		GameCamera cam = GameCamera.instance;
		// Only a captured clamp is put back. m_distance itself is left where it is.
		if (cam != null && _origMaxBoat >= 0f) cam.m_maxDistanceBoat = _origMaxBoat;
		_ship = null;
		Song.UpdateHelm(null);
	}

	// The arrow keys move the camera while steering: left and right shift it sideways, up and down raise and lower it.
	static void ArrowKeys()
	{
		if (float.IsNaN(_side))
		{
			_side = Plugin.CameraSide.Value;
			_height = Plugin.CameraHeight.Value;
		}

		if (!Plugin.CameraKeys.Value || Busy()) return;

		float dx = (Input.GetKey(KeyCode.RightArrow) ? 1f : 0f) - (Input.GetKey(KeyCode.LeftArrow) ? 1f : 0f);
		float dy = (Input.GetKey(KeyCode.UpArrow) ? 1f : 0f) - (Input.GetKey(KeyCode.DownArrow) ? 1f : 0f);
		if (dx != 0f || dy != 0f)
		{
			// Speed is per second: at 2 and 60 fps each frame moves about 0.033 m.
			float step = Plugin.CameraKeySpeed.Value * Time.deltaTime;
			_side   = Mathf.Clamp(_side   + dx * step, -8f, 8f);
			_height = Mathf.Clamp(_height + dy * step, -2f, 10f);
			_moving = true;
			return;
		}

		// The settings are only written once the keys are let go, not every frame.
		if (_moving)
		{
			_moving = false;
			// Rounded to two decimals, so 1.23456 is saved as 1.23.
			Plugin.CameraSide.Value   = (float)System.Math.Round(_side, 2);
			Plugin.CameraHeight.Value = (float)System.Math.Round(_height, 2);
			Plugin.Debug($"[helm] camera moved: side {Plugin.CameraSide.Value} m, height {Plugin.CameraHeight.Value} m");
		}
	}

	// Keys belong elsewhere while the chat box has focus, or the console, a menu, the inventory, a text input or the map is open.
	internal static bool Busy()
	{
		// && binds tighter than ||, so the null test guards only the chat check.
		return Chat.instance != null && Chat.instance.HasFocus() || Console.IsVisible() || Menu.IsVisible() || InventoryGui.IsVisible() || TextInput.IsVisible() || Minimap.IsOpen();
	}

	// The side offset and the height are added to the position the game computed for this frame.
	// The sideways push follows the camera's right, flattened, so it turns with the view; the height is world up.
	[HarmonyPostfix]
	[HarmonyPatch(typeof(GameCamera), "GetCameraPosition")]
	static void Raise(ref Vector3 pos, ref Quaternion rot)
	{
		if (_ship == null || !Plugin.Enabled.Value) return;

		// While keys are held the local values win. Otherwise the settings are reread every frame,
		// so edits made elsewhere apply at once.
		if (!_moving)
		{
			_side   = Plugin.CameraSide.Value;
			_height = Plugin.CameraHeight.Value;
		}

		Vector3 right = rot * Vector3.right;
		right.y = 0f;
		// A rolled camera can flatten to a zero vector, and then the side push is skipped rather
		// than normalizing nothing.
		if (right.sqrMagnitude > 0.0001f) pos += right.normalized * _side;

		pos += Vector3.up * _height;
	}
}
