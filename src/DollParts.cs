/*
 * Turns limbs torn off dolls into objects the player can pick up, using the game's small enemy orb
 * as the physics body and hiding it behind a visible copy of the limb. The host spawns the orb,
 * records a P entry in the shared static List, dresses it, and in HostUpdate applies the launch
 * impulse, makes resting limbs twitch for a few seconds and removes dead or fallen ones. Whenever
 * the list changes, and every 2 seconds otherwise, the host broadcasts keys, dolls and packed
 * flags; clients rebuild their List from that in OnEvent. LateUpdate runs on every machine and
 * builds, poses and animates each visible copy.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace NorteRix;

/// <summary>
/// Les membres arraches que le joueur peut ramasser. Ils sont crees comme un objet de valeur du
/// jeu (la petite orbe d'un ennemi) et caches derriere une copie visible du membre.
/// L'hote les cree, les fait gigoter un moment apres leur chute et envoie la liste aux autres
/// joueurs, qui ne font qu'en afficher la copie.
/// </summary>
internal static class DollParts
{
	/// <summary>
	/// Marker name given to every dressed orb; IsPart and the re-dress check in LateUpdate both
	/// compare against it.
	/// </summary>
	internal const string Name = "CreatureMembre";
	// liste des membres envoyee par l'hote
	internal const int KState = 62;

	/// <summary>
	/// One picked-up limb. The host fills every field; clients get only Key, Doll, Limb, Size and
	/// Bloody from the broadcast, and Pgo is looked up later from Key.
	/// </summary>
	internal sealed class P
	{
		public int Key;
		public int Doll;
		public int Limb;
		/// <summary>
		/// Index into Heights, clamped to 0..2 wherever it is read.
		/// </summary>
		public int Size;
		public bool Bloody;
		public PhysGrabObject Pgo;    // l'objet du jeu, dissimule derriere la copie
		public bool Dressed;
		public Vector3 LocalCenter;   // centre des colliders, en local
		public GameObject Vis;        // copie visible, tenue par l'objet physique
		public float Yaw;
		/// <summary>
		/// SeenT stays -1 until the copy is first shown on this machine, which starts the wiggle
		/// and cry timers.
		/// </summary>
		public float NextCry, SeenT = -1f;
		public int Cries;
		public float BornT;
		public float NextKick;
		public float LastSplat;
		public Vector3 PendingV;      // impulsion a donner au premier passage sur le corps
		public bool HasPending;
	}

	internal static readonly List<P> List = new List<P>();
	private static readonly float[] Heights = { 0.4f, 0.55f, 0.85f };
	/// <summary>
	/// syncT counts down to the next periodic broadcast, dirty forces one on the next host update,
	/// and findT paces the slow lookups in LateUpdate to every 0.5 s.
	/// </summary>
	private static float syncT;
	private static bool dirty;
	private static float findT;

	internal static bool IsKey(int key)
	{
		return List.Exists(p => p.Key == key);
	}
	internal static bool IsPart(Component c)
	{
		return c && c.gameObject.name == Name;
	}
	private static P Find(int key)
	{
		return List.Find(p => p.Key == key);
	}
	private static Vector3 Center(P p)
	{
		// Returns world zero when the orb is gone, so callers check Pgo first.
		return p.Pgo ? p.Pgo.transform.TransformPoint(p.LocalCenter) : Vector3.zero;
	}

	// --- hote : une poupee perd un membre

	internal static void HostSpawn(int doll, int size, int limb, Vector3 at, Vector3 dir, bool bloody)
	{
		AssetManager am = AssetManager.instance;
		GameObject prefab = am ? am.enemyValuableSmall : null;
		if (!prefab)
			{ Plugin.Log.LogWarning("Creature : [Membre] orbe du jeu introuvable"); return; }
		try
		{
			// In multiplayer the orb is a room object so it outlives the host's ownership and has
			// a network id; solo it is a plain instance.
			GameObject go = Net.Multi
				? Photon.Pun.PhotonNetwork.InstantiateRoomObject("Valuables/" + prefab.name, at, Quaternion.identity)
				: UnityEngine.Object.Instantiate(prefab, at, Quaternion.identity);
			PhysGrabObject pgo = go ? go.GetComponent<PhysGrabObject>() : null;
			if (!pgo) { if (go) UnityEngine.Object.Destroy(go); return; }

			// A near-zero direction falls back to straight up. The impulse is only stored here:
			// for dir (1,0,0) it comes to 2.2–3.8 sideways plus 1.5–2.6 upward, and HostUpdate
			// applies it once the body is no longer kinematic.
			dir = (dir.sqrMagnitude > 0.0001f ? dir.normalized : Vector3.up);
			P p = new P
			{
				Key = Net.KeyOf(pgo), Doll = doll, Limb = limb, Size = size, Bloody = bloody,
				Pgo = pgo, BornT = Time.time,
				PendingV = dir * UnityEngine.Random.Range(2.2f, 3.8f) + Vector3.up * UnityEngine.Random.Range(1.5f, 2.6f),
				HasPending = true,
				Yaw = UnityEngine.Random.Range(0f, 360f)
			};
			List.Add(p);
			Dress(p);
			// detection des chocs du membre
			PartImpact pi = go.GetComponent<PartImpact>();
			if (!pi) pi = go.AddComponent<PartImpact>();
			pi.Key = p.Key;
			dirty = true;
			// Keeps at most 24 limbs by destroying the oldest one nobody is holding; if every one
			// is held, the loop stops and the list stays over the cap.
			while (List.Count > 24)
			{
				int idx = List.FindIndex(x => x.Pgo && (x.Pgo.playerGrabbing == null || x.Pgo.playerGrabbing.Count == 0));
				if (idx < 0) break;
				DestroyNet(List[idx]); KillVis(List[idx]); List.RemoveAt(idx);
			}
			Plugin.Log.LogInfo("Creature : [Membre] membre " + limb + " de la poupee " + doll + " ramassable (" + List.Count + " par terre)");
		}
		catch (Exception ex)
		{
			Plugin.Log.LogWarning("Creature : [Membre] creation impossible (" + ex.Message + ")");
		}
	}

	internal static void HostRemove(int doll, int limb)
	{
		// Only the first match from the end is removed, and its copy is handed back to the doll
		// instead of being destroyed.
		for (int i = List.Count - 1; i >= 0; i--)
		{
			P p = List[i];
			if (p.Doll != doll || p.Limb != limb) continue;
			DestroyNet(p);
			List.RemoveAt(i);
			dirty = true;
			ReturnVis(p);
			return;
		}
	}

	// choc violent d'un membre ensanglante : eclaboussure
	internal static void HostImpact(int key, float dv, Vector3 at, Vector3 n)
	{
		P p = Find(key);
		// Splashes need a bloody limb, an impact speed of at least 4.5 and 0.3 s since the last
		// one. The strength maps dv linearly: 7.5 gives 50, and 10.5 or more gives 100.
		if (p == null || !p.Bloody || dv < 4.5f || Time.time - p.LastSplat < 0.3f)
			return;
		p.LastSplat = Time.time;
		Gore.SendFx(6, p.Doll, 0, Mathf.RoundToInt(Mathf.Clamp01((dv - 4.5f) / 6f) * 100f), at, n, -1);
	}

	internal static void HostUpdate(CreatureManager m, float dt)
	{
		float now = Time.time;
		for (int i = List.Count - 1; i >= 0; i--)
		{
			P p = List[i];
			// Orbs destroyed by the game are dropped from the list; only the copy needs cleaning.
			if (!p.Pgo || p.Pgo.dead)
				{ KillVis(p); List.RemoveAt(i); dirty = true; continue; }
			Rigidbody rb = p.Pgo.rb;
			if (!rb) continue;
			// tombe sous la carte : supprime
			if (Center(p).y < -60f)
			{
				DestroyNet(p); KillVis(p); List.RemoveAt(i); dirty = true;
				continue;
			}
			// The stored launch is applied once, on the first update where physics drives the
			// body.
			if (p.HasPending && !rb.isKinematic) { rb.linearVelocity = p.PendingV; rb.angularVelocity = UnityEngine.Random.insideUnitSphere * 12f; p.HasPending = false; }
			float life = now - p.BornT;
			// Twitching only happens between 1.2 and 9 s after spawn, while nobody holds the limb
			// and it rests within 0.35 of the ground. Strength fades linearly, so at 4.5 s fade is
			// 0.5.
			if ((p.Pgo.playerGrabbing == null || p.Pgo.playerGrabbing.Count == 0) && life >= 1.2f && life <= 9f && !rb.isKinematic && now >= p.NextKick)
			{
				Vector3 c = Center(p);
				if (Physics.Raycast(c, Vector3.down, 0.35f, LayerMask.GetMask("Default"), QueryTriggerInteraction.Ignore))
				{
					float fade = 1f - life / 9f;
					if (p.Limb >= 2 && p.Limb <= 3) // jambe : sautille vers la poupee
					{
						p.NextKick = now + UnityEngine.Random.Range(0.35f, 0.7f);
						// Limbs 2–3 hop toward their doll when it is between 0.3 and 8 units away
						// horizontally; without the doll they push in a random direction.
						Dolls.Doll d = Dolls.List.Find(x => x.Key == p.Doll);
						Vector3 to = d != null && d.Pgo ? d.Pgo.transform.position - c : UnityEngine.Random.insideUnitSphere;
						to.y = 0f;
						if (to.magnitude > 0.3f && to.magnitude < 8f)
							rb.AddForce(to.normalized * (0.55f * fade) + Vector3.up * (0.35f * fade), ForceMode.Acceleration);
					}
					else if (p.Limb <= 1) // bras : elan aleatoire, roulement
					{
						p.NextKick = now + UnityEngine.Random.Range(0.5f, 1.4f);
						rb.AddForce((UnityEngine.Random.insideUnitSphere * 0.6f + Vector3.up * 1.4f) * fade, ForceMode.Acceleration);
						rb.AddTorque(UnityEngine.Random.insideUnitSphere * 6f * fade, ForceMode.Acceleration);
					}
					else                  // tete : surtout du roulis
					{
						p.NextKick = now + UnityEngine.Random.Range(1.2f, 2.5f);
						rb.AddTorque(UnityEngine.Random.insideUnitSphere * 3f * fade, ForceMode.Acceleration);
					}
				}
			}
		}
		syncT -= dt;
		// Sends the list at once after any change, and every 2 s otherwise so late joiners catch
		// up.
		if (dirty || syncT <= 0f) Broadcast();
	}

	internal static void HostReset()
	{
		foreach (P p in List) { DestroyNet(p); KillVis(p); }
		List.Clear();
		dirty = true;
	}

	private static void DestroyNet(P p)
	{
		if (!p.Pgo) return;
		// Network objects must go through PhotonNetwork.Destroy in multiplayer. Pgo is cleared
		// even if this throws, so the entry is never destroyed twice.
		try { if (Net.Multi) Photon.Pun.PhotonNetwork.Destroy(p.Pgo.gameObject); else UnityEngine.Object.Destroy(p.Pgo.gameObject); }
		catch (Exception ex) { Plugin.Log.LogWarning("Creature : [Membre] suppression impossible (" + ex.Message + ")"); }
		p.Pgo = null;
	}

	private static void Broadcast()
	{
		syncT = 2f;
		dirty = false;
		int n = List.Count;
		int[] keys = new int[n], doll = new int[n], flags = new int[n];
		for (int i = 0; i < n; i++)
		{
			keys[i] = List[i].Key;
			doll[i] = List[i].Doll;
			// Packs Limb in bits 0–3, Size in bits 4–7 and Bloody in bit 8, so both values must
			// stay within 0..15. Limb 3, Size 2, bloody gives 3 | 32 | 256 = 291, and OnEvent
			// unpacks it back to 3, 2, true.
			flags[i] = List[i].Limb | (List[i].Size << 4) | ((List[i].Bloody ? 1 : 0) << 8);
		}
		Net.Send(198, new object[] { KState, CreatureManager.CurrentLevelId(), keys, doll, flags }, -1, false);
	}

	internal static void OnEvent(CreatureManager m, object[] a)
	{
		// The host ignores its own list, and a list from another level is ignored too.
		if ((int)a[0] != KState || m.IsHost) return;
		if ((string)a[1] != CreatureManager.CurrentLevelId()) return;
		int[] keys = (int[])a[2];
		int[] doll = (int[])a[3];
		int[] flags = (int[])a[4];
		HashSet<int> alive = new HashSet<int>(keys);
		// Entries missing from the host's list are removed; existing entries are kept unchanged
		// and only new keys are added.
		foreach (P p in List.ToArray())
			if (!alive.Contains(p.Key)) { KillVis(p); List.Remove(p); }
		for (int i = 0; i < keys.Length; i++)
		{
			if (Find(keys[i]) != null) continue;
			P p = new P { Key = keys[i], Doll = doll[i], Limb = flags[i] & 15, Size = (flags[i] >> 4) & 15, Bloody = ((flags[i] >> 8) & 1) != 0,
				Yaw = UnityEngine.Random.Range(0f, 360f) };
			List.Add(p);
		}
	}

	/// <summary>
	/// Un membre arrache est recousu : sa copie visible repart vers la poupee au lieu de
	/// disparaitre sur place. true si une copie a ete renvoyee.
	/// </summary>
	internal static bool OnSew(int doll, int limb)
	{
		// Only entries that still have a copy match, so a copy is never sent back twice.
		P p = List.Find(x => x.Doll == doll && x.Limb == limb && x.Vis);
		if (p == null) return false;
		ReturnVis(p);
		return true;
	}

	// --- la copie visible

	private static void ReturnVis(P p)
	{
		if (!p.Vis) return;
		// GoreArt takes over the copy; the orb's own renderers are switched off so nothing is left
		// showing where the limb lay.
		GoreArt.AddReturning(p.Vis, p.Doll, p.Limb);
		p.Vis = null;
		if (p.Pgo)
			foreach (Renderer r in p.Pgo.GetComponentsInChildren<Renderer>(true))
				r.enabled = false;
	}

	private static void Dress(P p)
	{
		PhysGrabObject pgo = p.Pgo;
		if (!pgo) return;
		p.Dressed = true;
		// Renaming also lets LateUpdate notice if the game renames the object, and dress it again.
		pgo.gameObject.name = Name;   // reperable par IsPart
		if (pgo.impactDetector)
			pgo.impactDetector.isIndestructible = true;
		Rehide(p);
		// les particules de l'orbe sont coupees, et le centre des colliders devient le centre du membre
		foreach (ParticleSystem ps in pgo.GetComponentsInChildren<ParticleSystem>(true))
			ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
		// Merges the bounds of all solid colliders. With none, the centre falls back to the pivot
		// and LocalCenter becomes zero.
		Bounds b = new Bounds(pgo.transform.position, Vector3.zero);
		bool first = false;
		foreach (Collider c in pgo.GetComponentsInChildren<Collider>(true))
			if (c && !c.isTrigger) { if (!first) { b = c.bounds; first = true; } else b.Encapsulate(c.bounds); }
		p.LocalCenter = pgo.transform.InverseTransformPoint(first ? b.center : pgo.transform.position);
	}

	/// <summary>
	/// Cache les renderers et les lumieres de l'orbe du jeu, sauf la copie visible.
	/// </summary>
	private static void Rehide(P p)
	{
		if (!p.Pgo) return;
		foreach (Renderer r in p.Pgo.GetComponentsInChildren<Renderer>(true))
			if (r.enabled && (!p.Vis || !r.transform.IsChildOf(p.Vis.transform)))
				r.enabled = false;
		foreach (Light l in p.Pgo.GetComponentsInChildren<Light>(true))
			if (l.enabled) l.enabled = false;
	}

	private static void Build(P p)
	{
		DollVisual d = null;
		try
		{
			// A whole doll visual is built only to detach one limb and is always destroyed
			// afterwards. On failure Vis stays null, and LateUpdate retries every frame.
			d = DollVisual.Build(p.Doll, p.Size, Heights[Mathf.Clamp(p.Size, 0, 2)]);
			p.Vis = d.DetachCopy(p.Limb, p.Bloody);
			if (p.Vis) p.Vis.name = "CreatureMembreRamassable";
		}
		catch (Exception ex) { Plugin.Log.LogWarning("Creature : [Membre] apparence impossible : " + ex.Message); }
		finally { d?.Destroy(); }
	}

	private static void KillVis(P p)
	{
		if (p.Vis) UnityEngine.Object.Destroy(p.Vis);
		p.Vis = null;
	}

	internal static void ClearAll()
	{
		foreach (P p in List) KillVis(p);
		List.Clear();
	}

	internal static void LateUpdate(CreatureManager m)
	{
		// When the feature is off, the host destroys the network orbs while clients only drop
		// their copies.
		if (!m.Active || !Gore.Enabled)
			{ if (List.Count > 0) { if (m.IsHost) HostReset(); else ClearAll(); } return; }
		if (m.IsHost) HostUpdate(m, Time.deltaTime);

		float dt = Time.deltaTime, now = Time.time;
		findT -= dt;
		bool look = findT <= 0f;
		if (look) findT = 0.5f;

		// l'objet que je tiens
		PlayerAvatar pa = PlayerAvatar.instance;
		PhysGrabObject held = pa && pa.physGrabber && pa.physGrabber.grabbed ? pa.physGrabber.grabbedPhysGrabObject : null;
		int ground = LayerMask.GetMask("Default");

		foreach (P p in List)
		{
			// Clients resolve the orb by using Key as a PhotonView id, at most every 0.5 s; until
			// then the copy stays hidden.
			if (!p.Pgo && look && Net.Multi)
			{
				Photon.Pun.PhotonView view = Photon.Pun.PhotonView.Find(p.Key);
				if (view) p.Pgo = view.GetComponent<PhysGrabObject>();
			}
			if (!p.Pgo)
				{ if (p.Vis) p.Vis.SetActive(false); continue; }

			if (!p.Dressed || p.Pgo.gameObject.name != Name)
				Dress(p);
			else if (look)                // rafraichissement lent : pas une recherche par image
				Rehide(p);

			if (!p.Vis) Build(p);
			if (!p.Vis) continue;
			if (!p.Vis.activeSelf) p.Vis.SetActive(true);
			if (p.SeenT < 0f) { p.SeenT = now; p.NextCry = now + 0.8f; }

			float height = Heights[Mathf.Clamp(p.Size, 0, 2)];
			bool leg = p.Limb == 4;
			// attach is the copy's offset from its own pivot to the point placed on the collider
			// centre. Limb 4 uses an upward offset and a sideways lying pose, every other limb a
			// downward offset lying flat.
			Vector3 attach = leg ? new Vector3(0f, 0.16f * height, 0f) : new Vector3(0f, -0.13f * height, 0f);
			Vector3 c = Center(p);
			Rigidbody rb = p.Pgo.rb;
			bool tenu = (p.Pgo.playerGrabbing != null && p.Pgo.playerGrabbing.Count > 0)
				|| (held && held == p.Pgo);
			float speed = rb ? rb.linearVelocity.magnitude : 0f;

			Quaternion want; Vector3 wantPos;
			// While held, the copy turns to face the camera at 300°/s with a small ±6° sway.
			if (tenu)
			{
				Camera cam = Camera.main;
				if (cam)
				{
					Vector3 to = c - cam.transform.position;
					to.y = 0f;
					if (to.sqrMagnitude > 0.01f)
						p.Yaw = Mathf.MoveTowardsAngle(p.Yaw, Mathf.Atan2(to.x, to.z) * 57.29578f + 180f, 300f * dt);
				}
				want = Quaternion.Euler(Mathf.Sin(now * 3f) * 6f, p.Yaw, Mathf.Sin(now * 2.3f) * 6f);
				wantPos = c - want * attach;
			}
			else if (speed > 2.2f || !Physics.Raycast(c, Vector3.down, out RaycastHit gh, 0.4f, ground, QueryTriggerInteraction.Ignore))
			{
				// When the limb moves faster than 2.2 or no ground lies within 0.4 below it, the
				// copy simply follows the orb's rotation.
				want = ((UnityEngine.Component)p.Pgo).transform.rotation; wantPos = c - want * attach;
			}
			else
			{
				float age = now - p.SeenT;
				// On the ground the copy wiggles 8° at first, fading to nothing 9 s after it was
				// first shown.
				float wig = age < 9f ? Mathf.Sin(age * 17f) * 8f * (1f - age / 9f) : 0f;
				// au sol, l'orientation suit la vitesse residuelle
				if (speed > 0.3f)
				{
					Vector3 v = rb.linearVelocity; v.y = 0f;
					if (v.sqrMagnitude > 0.01f)
						p.Yaw = Mathf.MoveTowardsAngle(p.Yaw, Mathf.Atan2(v.x, v.z) * 57.29578f + 180f, 200f * dt);
				}
				want = Quaternion.Euler(0f, p.Yaw + wig, 0f) * (leg ? Quaternion.Euler(0f, 0f, 90f) : Quaternion.Euler(90f, 0f, 0f));
				float clearance = leg ? 0.17f * height : 0.04f * height;
				// The copy is laid on the ground hit point plus a clearance scaled by size, not at
				// the orb's own height.
				wantPos = new Vector3(c.x, gh.point.y + clearance, c.z) - want * attach;
			}

			Transform t = p.Vis.transform;
			// Jumps of more than 2 units snap the copy into place. Otherwise it eases in
			// frame-rate independently: at 60 fps k is about 0.26.
			if ((t.position - wantPos).sqrMagnitude > 4f)
				t.SetPositionAndRotation(wantPos, want);
			else
			{
				float k = 1f - Mathf.Exp(-dt * 18f);
				t.SetPositionAndRotation(Vector3.Lerp(t.position, wantPos, k), Quaternion.Slerp(t.rotation, want, k));
			}

			// la tete gemit, trois fois au plus
			if (leg && p.Cries < 3 && now >= p.NextCry)
			{
				p.Cries++;
				p.NextCry = now + UnityEngine.Random.Range(2.2f, 3.6f);
				GoreSfx.Whimper(c, p.Cries);
			}
			// A held bloody limb drips about 2.5 times per second onto ground up to 3 units below.
			if (p.Bloody && tenu && UnityEngine.Random.value < dt * 2.5f && Physics.Raycast(c, Vector3.down, out RaycastHit dt0, 3f, ground, QueryTriggerInteraction.Ignore))
				GoreArt.Drop(dt0.point, dt0.normal, UnityEngine.Random.Range(0.012f, 0.025f), true);
		}
	}

	internal static string DebugLine()
	{
		return List.Count + " membre(s) ramassable(s)";
	}
}
