/*
 * Runs a red-button exhibit and builds a small office. Each accepted click tears one limb off a
 * doll in a tank, up to three, and later clicks start the busy sequence. A seated NPC greets,
 * reacts to the tears and turns between the camera, the platform and the button. Four sound clips
 * are synthesized sample by sample, and the office gets a bookcase, an L-shaped desk, two monitors
 * and up to two NPCs copied from the local player. The methods share static fields: ExInput sets
 * the tear count and reaction timers, and ExhibitNpcUpdate reads them. ExClips must run before
 * ExPlay can make any sound.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.InputSystem;

namespace NorteRix;

internal static partial class ExorcistTruck
{

	/// <summary>
	/// Records limb i as torn and spawns blood around it; every spawned piece goes into exJunk.
	/// ExInput increments exTorn before calling here, so the gore level Min(6, exTorn + 2) runs 3,
	/// 4, 5 over the three tears.
	/// </summary>
	private static void Tear(int i, float now)
	{
		// The detached copy may come back missing. It is parented and tracked only when both it
		// and the limb's slide carriage exist.
		var r = exDoll.DetachCopy(i, true);
		if (r && exSlide[i])
		{
			// the doll's own arm goes with its skin — one carriage, both pieces
			r.transform.SetParent(exSlide[i], true);
			exJunk.Add(r);
		}

		// Bits accumulate, so SetGore always receives every torn limb. For example, tearing 0 then
		// 2 leaves exMask = 1 | 4 = 5.
		exMask |= 1 << i;
		exTearT[i] = now;
		exJerk = now;
		exDoll.SetGore(exMask, true, Mathf.Min(6, exTorn + 2));
		var pos = exDoll.JointWorld(i);
		// Limb 3 plays sound 2 and the other limbs play sound 0.
		DollSfx.Play(i == 3 ? 2 : 0, exDoll.Root.transform, pos, 1);
		ExPlay(exRip, 0.85f);

		var tr = exT;
		// The integer Range excludes its upper bound, so 2 to 4 splats are made.
		var n = UnityEngine.Random.Range(2, 5);
		for (var k = 0; k < n; k++)
		{
			var side = UnityEngine.Random.Range(-65f, 65f) * Mathf.Deg2Rad;
			var along = UnityEngine.Random.Range(0.12f, 0.5f);
			// Each splat sits at 0.3425 from the tank axis.
			var rr = 0.125f + 0.2175f; // state-rig radius + clothed doll shell
			var dir = new Vector3(Mathf.Sin(side), 0f, Mathf.Cos(side));
			// The splat lies on a circle in the XZ plane within ±65° of +Z, at a random height
			// above ExTop. With side = 0, dir is (0,0,1) and the spot is (0, ExTop + along, ExCz +
			// 0.3425).
			var spot = new Vector3(0f, ExTop + along, ExCz) + dir * rr;
			var sz = UnityEngine.Random.Range(0.012f, 0.03f);
			exJunk.Add(Box(tr, spot, new Vector3(sz, sz * UnityEngine.Random.Range(1f, 1.6f), 0.003f),
				exBlood, Quaternion.LookRotation(dir).eulerAngles +
				new Vector3(0f, 0f, UnityEngine.Random.Range(0f, 180f)), PrimitiveType.Sphere));
			// Drips appear 60% of the time. A drip is centred half its length below the splat, so
			// its top meets the splat.
			if (UnityEngine.Random.value < 0.6f)
			{
				var dl = UnityEngine.Random.Range(0.03f, 0.08f);
				exJunk.Add(Box(tr, spot + Vector3.down * (dl * 0.5f), new Vector3(0.005f, dl, 0.002f),
					exBlood, Quaternion.LookRotation(dir).eulerAngles, PrimitiveType.Sphere));
			}
		}

		// The platform marks are placed from the carriage's rest position and pushed 0.002 along
		// forward. They mark where the limb left, not where the carriage is now.
		var c = exSlide0[i] + Vector3.forward * 0.002f;
		exJunk.Add(Box(exPlat, c - exSlideDir[i] * 0.02f, new Vector3(0.04f, 0.03f, 0.003f), exBlood, default, PrimitiveType.Sphere));
		exJunk.Add(Box(exPlat, c + Vector3.down * 0.05f, new Vector3(0.008f, 0.07f, 0.003f), exBlood, default, PrimitiveType.Sphere));
	}

	/// <summary>
	/// Returns true only when the camera is close to the doll, the doll is near the centre of view
	/// and, if exPlat exists, the view isn't too side-on to the platform.
	/// </summary>
	private static bool ExWatched()
	{
		var cam = Camera.main;
		if (!cam || exDoll == null || !exDoll.Root)
		{
			return false;
		}

		var cp = cam.transform.position;
		// The target point is 0.25 above the doll root, and beyond 2.8 m the doll doesn't count as
		// watched.
		var to = exDoll.Root.transform.position + Vector3.up * 0.25f - cp;
		if (to.magnitude > 2.8f)
		{
			return false;
		}

		// seen through the tank wall, never from the other side of it
		if (Vector3.Angle(cam.transform.forward, to) > 22f)
		{
			return false;
		}

		// The horizontal camera offset must lie within about 63° of the platform's forward axis,
		// since |dot| < 0.45 is rejected.
		if (exPlat)
		{
			var inward = exPlat.forward;
			inward.y = 0f;
			var from = cp - (exDoll.Root.transform.position + Vector3.up * 0.25f);
			from.y = 0f;
			// The 0.01 guards skip this test when either vector is nearly vertical. In that case
			// the method returns true.
			if (inward.sqrMagnitude > 0.01f && from.sqrMagnitude > 0.01f
				&& Mathf.Abs(Vector3.Dot(inward.normalized, from.normalized)) < 0.45f)
			{
				return false;
			}
		}

		return true;
	}

	/// <summary>
	/// Plays nothing until ExClips has built the clip and the audio source exists. The bus is
	/// CamionVolume × 2 clamped to 0..1, so 0.3 gives 0.6 and anything from 0.5 up gives full
	/// volume; without a config entry it is 0.8.
	/// </summary>
	private static void ExPlay(AudioClip c, float v)
	{
		if (!exAudio || !c)
		{
			return;
		}

		var bus = Cfg.CamionVolume != null ? Mathf.Clamp01(Cfg.CamionVolume.Value * 2f) : 0.8f;
		exAudio.PlayOneShot(c, v * bus);
	}

	private static void ExInput(float now)
	{
		var cam = Camera.main;
		var me = PlayerAvatar.instance;
		if (!cam || !exBtn || me && me.isDisabled || TutoPlayer.Playing || LoreBook.Reading)
		{
			return;
		}

		var ro = cam.transform.position;
		var rd = cam.transform.forward;
		var to = exBtn.position - ro;
		// d is how far along the view ray the button projects. The hit test accepts 0.1 < d ≤ 2.1
		// with a miss distance of at most 0.1 + 0.02d, so a button 2 m away tolerates 0.14 m.
		var d = Vector3.Dot(to, rd);
		if (d <= 0.1f || d > 2.1f || (to - rd * d).magnitude > 0.1f + d * 0.02f)
		{
			return;
		}

		// The 0.35 s hint is re-sent every 0.2 s while aiming, so it stays up and fades soon after
		// looking away.
		if (!ExBusy && now > exHint)
		{
			exHint = now + 0.2f;
			Hud.Message("[Clic] Appuyer sur le bouton rouge", 0.35f);
		}

		var mouse = Mouse.current;
		var grab = InputManager.instance;
		var pressed = (mouse != null && mouse.leftButton.wasPressedThisFrame)
			|| (grab && grab.KeyDown(InputKey.Grab, false));
		// This is a 0.3 s debounce. exClickT is stamped before the busy check, so rejected presses
		// still play the click.
		if (!pressed || now - exClickT < 0.3f)
		{
			return;
		}

		exClickT = now;
		ExPlay(exClick, DropAt);
		// While busy, or within 0.5 s of the last tear, a press only clicks.
		if (ExBusy || now - exJerk < 0.5f)
		{
			return;
		}

		// each press wrenches one limb off
		if (exTorn < 3)
		{
			var part = NextLimb();
			exTorn++;
			Tear(part, now);
			DollSfx.Play(2, exDoll.Root.transform, exDoll.Root.transform.position, 1);
			exSqueakAt = now + UnityEngine.Random.Range(0.5f, 0.8f);
			exStruggleEnd = now;
			exNextStruggle = now + UnityEngine.Random.Range(3f, 5f);
			if (exTorn == 1 && exCount <= 1)
			{
				exNpcReactAt = now + 2.2f;
				exReactLine = 0;
			}
			return;
		}

		exPress = now;
		exSwapped = false;
		exSoulSaid = false;
		exSqueakAt = -1f;
		DollSfx.Play(2, exDoll.Root.transform, exDoll.Root.transform.position, 1);
		exNpcReactAt = now + 2.4f;
		exReactLine = UnityEngine.Random.Range(1, IgnaceReact.Length);
	}

	// ---------- sounds made at runtime ----------
	private static AudioClip ExClip(string name, float dur,
		Func<float, System.Random, float> f)
	{
		// Samples f at 44.1 kHz mono, clamping each value to ±1, so 0.12 s gives 5292 samples. The
		// noise generator is seeded from the name's hash, so each clip has its own stream.
		var n = (int)(44100 * dur);
		var d = new float[n];
		var r = new System.Random(name.GetHashCode());
		for (var i = 0; i < n; i++)
		{
			d[i] = Mathf.Clamp(f(i / 44100f, r), -1f, 1f);
		}

		var c = AudioClip.Create(name, n, 1, 44100, false);
		c.SetData(d, 0);
		return c;
	}

	/// <summary>
	/// All four clips are built together the first time, and later calls return at once because
	/// exClick is set.
	/// </summary>
	private static void ExClips()
	{
		if (exClick)
		{
			return;
		}

		// button click with a short ring
		exClick = ExClip("CreatureBoutonClic", 0.12f, (t, r) =>
			(float)(r.NextDouble() * 2 - 1) * Mathf.Exp(-t * 400f) * 0.8f
			+ Mathf.Sin(t * 6.283185f * 2300f) * Mathf.Exp(-t * 90f) * 0.35f
			+ (t > 0.06f ? (float)(r.NextDouble() * 2 - 1) * Mathf.Exp(-(t - 0.06f) * 500f) * 0.5f : 0f));
		// soft strands tearing
		var lp = 0f;
		// f runs in sample order, so the captured lp and gate carry state across samples. lp is a
		// one-pole low-pass with factor 0.35. gate is redrawn on about 1% of samples, giving full
		// or quarter loudness in bursts, and a 5 ms attack ramp comes from Clamp01(t × 200).
		var gate = 0f;
		exRip = ExClip("CreatureDechirure", 0.4f, (t, r) =>
		{
			if (r.NextDouble() < 0.01)
			{
				gate = (float)r.NextDouble();
			}

			var n = (float)(r.NextDouble() * 2 - 1);
			lp += (n - lp) * 0.35f;
			return lp * (gate > 0.35f ? 1f : 0.25f) * Mathf.Exp(-t * 5f) * 1.4f
				* Mathf.Clamp01(t * 200f);
		});
		// motor hum with brush clicks
		var m1 = 0f;
		// The envelope rises over 1/6 s and falls over the last 0.2 s. Under it sit a 72 Hz saw,
		// sines at 144 and 431 Hz, low-passed noise (factor 0.08) and a 4 ms noise burst every 85
		// ms.
		exMotor = ExClip("CreatureAscenseur", 1.9f, (t, r) =>
		{
			var env = Mathf.Clamp01(t * 6f) * Mathf.Clamp01((1.9f - t) * 5f);
			var saw = (Mathf.Repeat(t * 72f, 1f) * 2f - 1f) * 0.25f
				+ Mathf.Sin(t * 6.283185f * 144f) * 0.2f
				+ Mathf.Sin(t * 6.283185f * 431f) * 0.04f;
			var n = (float)(r.NextDouble() * 2 - 1);
			m1 += (n - m1) * 0.08f;
			var brush = Mathf.Repeat(t, 0.085f) < 0.004f
				? (float)(r.NextDouble() * 2 - 1) * 0.6f : 0f;
			return (saw + m1 * 0.5f + brush) * env * 0.7f;
		});
		// wooden clunk: a deep thud that falls in pitch, a click in the latch, then hush
		exClunk = ExClip("CreatureTrappe", 0.45f, (t, r) =>
			Mathf.Sin(t * 6.283185f * (55f + 30f * Mathf.Exp(-t * 20f))) * Mathf.Exp(-t * 11f) * 0.9f
			+ Mathf.Sin(t * 6.283185f * 870f) * Mathf.Exp(-t * 18f) * 0.15f
			+ (float)(r.NextDouble() * 2 - 1) * Mathf.Exp(-t * 60f) * 0.4f);
	}

	private static void ExNpcBuild()
	{
		// The chair point is in exT's local space, and the NPC faces the button horizontally. If
		// the button is straight above, it faces exT.forward instead.
		var chair = new Vector3(-1.08f, 0f, ExTop);
		var spot = exT.TransformPoint(chair);
		var to = exBtn.position - spot;
		to.y = 0f;
		var yaw = Quaternion.LookRotation(to.sqrMagnitude > 0.0001f ? to : exT.forward).eulerAngles.y;
		exNpc = NpcRig.Create("CreatureFrereIgnace", spot, yaw, new Color(0.12f, 0.3f, 0.14f), 1);
		// If the rig can't be made, nothing else is set, and ExhibitNpcUpdate returns early on
		// every call.
		if (exNpc == null)
		{
			return;
		}

		exNpc.Root.transform.SetParent(root.transform, true);
		exNpc.Collider(0.28f);
		exNpcYaw = yaw;
		// This random seed offsets the idle sway phase.
		exNpcSeed = UnityEngine.Random.value * 10f;

		exNpcVoice = exNpc.Root.AddComponent<AudioSource>();
		exNpcVoice.clip = VoiceClip();
		exNpcVoice.spatialBlend = 1f;
		exNpcVoice.rolloffMode = AudioRolloffMode.Linear;
		exNpcVoice.minDistance = 1f;
		exNpcVoice.maxDistance = 8f;
		exNpcVoice.dopplerLevel = 0f;
		exNpcVoice.pitch = 1.08f;
	}

	/// <summary>
	/// Volume is CamionVolume × 2.2 clamped to 0..1, so the default 0.5 gives 1. The exNpcTalkT
	/// stamp makes ExhibitNpcUpdate face the camera for 4 s.
	/// </summary>
	private static void IgnaceSay(string line, float pitch)
	{
		// his mouth and the subtitle come together
		Hud.Message("Frere Ignace : \"" + line + "\"", 4.5f);
		if (exNpcVoice)
		{
			exNpcVoice.pitch = pitch;
			exNpcVoice.volume = Mathf.Clamp01(
				(Cfg.CamionVolume != null ? Cfg.CamionVolume.Value : 0.5f) * 2.2f);
			exNpcVoice.Play();
		}

		NpcTalk.Said(Time.time);
		exNpcTalkT = Time.time;
	}

	internal static void ExhibitNpcUpdate()
	{
		if (exNpc == null || !exNpc.Root)
		{
			return;
		}

		var now = Time.time;
		var t = now + exNpcSeed;

		// Bones are reset first so the Head and Arm calls below pose from a clean rig.
		exNpc.ResetBones();
		var cam = Camera.main;
		var tr = exNpc.Root.transform;
		var head = tr.position;
		var dist = cam ? cam.transform.position - head : Vector3.one * 99f;
		// Near means within 2.5 m vertically and 2 m horizontally, and with no camera the 99
		// offset is never near. Tracking exNpcNear makes the greeting fire only on arrival, and at
		// most once per 20 s.
		var near = Mathf.Abs(dist.y) < 2.5f && new Vector2(dist.x, dist.z).magnitude < 2f;
		if (near && !exNpcNear && now >= exNpcNextTalk && !ExBusy && NpcTalk.Free(now))
		{
			IgnaceSay("Je me demande ce que ca fait si je clique sur le bouton...", 1.08f);
			exNpcNextTalk = now + 20f;
		}

		exNpcNear = near;

		// the lines that land when he hears the tears
		if (exNpcReactAt > 0f && now >= exNpcReactAt)
		{
			// The timer is cleared before the checks, so a reaction missed because the player is 7
			// m or more away, or because someone else is talking, is dropped rather than retried.
			exNpcReactAt = -1f;
			if (dist.magnitude < 7f && NpcTalk.Free(now))
			{
				IgnaceSay(IgnaceReact[Mathf.Clamp(exReactLine, 0, IgnaceReact.Length - 1)], 0.98f);
			}
		}

		var target = exBtn ? exBtn.position : head + tr.forward;
		var eyes = exPlat ? exPlat.position + Vector3.up * 0.25f : target;
		var watch = now - exNpcTalkT < 4f && cam;
		// Facing priority is the camera for 4 s after speaking, then the platform while busy, then
		// the button.
		var aim = watch ? dist : (ExBusy ? eyes - head : target - head);
		aim.y = 0f;
		var wantYaw = aim.sqrMagnitude > 0.0001f
			? Quaternion.LookRotation(aim).eulerAngles.y : exNpcYaw;
		// He turns at up to 110° per second toward the wanted yaw.
		exNpcYaw = Mathf.MoveTowardsAngle(exNpcYaw, wantYaw, 110f * Time.deltaTime);
		tr.rotation = Quaternion.Euler(0f, exNpcYaw, 0f);
		if (watch)
		{
			// he watches whoever he is talking to
			exNpc.Head(-6f, 0f, now - exNpcTalkT < 1.2f ? 12f : 6f, 6f);
		}
		else if (ExBusy)
		{
			// The busy head shake decays as exp(-0.8 s), which is about 0.45 after 1 s and 0.09
			// after 3 s.
			var s = Mathf.Exp(-(now - exPress) * 0.8f);
			exNpc.Head(8f + 3f * Mathf.Sin(now * 20f) * s, 0f, 0f, 9f);
		}
		else
		{
			exNpc.Head(26f + 3f * Mathf.Sin(t * 0.7f), 6f * Mathf.Sin(t * 0.4f),
				3f * Mathf.Sin(t * 0.3f), 6f);
		}

		// one hand gestures at the red thing
		if (!watch && !ExBusy)
		{
			var ignWrist = head + Vector3.up * 1.05f + tr.right * 0.2f;
			// Reach swings between 0.3 and 0.65 and drops by 0.25 during the first 0.6 s of each 9
			// s cycle.
			var cig = 0.3f + 0.35f * Mathf.Clamp01(0.5f + 0.7f * Mathf.Sin(t * 0.8f))
				- (Mathf.Repeat(t, 9f) < 0.6f ? 0.25f : 0f);
			exNpc.Arm(true, target - ignWrist, cig);
		}
		else
		{
			// A zero target with weight 0 lets the arm go.
			exNpc.Arm(true, Vector3.zero, 0f);
		}
	}

	private static void Office()
	{
		// Both lists are cleared first so a rebuild doesn't keep entries from an earlier office.
		npcs.Clear();
		screenMats.Clear();

		// The furniture goes against the back wall when doorFront is set, otherwise the front
		// wall. n is the inward direction, +1 or -1.
		var w = doorFront ? backX : frontX;
		var n = doorFront ? 1f : -1f;
		var slot = n > 0f ? -90f : 90f;
		var H = ceilY - floorY;
		var D = 1.6f;
		var thick = 0.38f;
		// The bookcase is 2.35 tall, or 0.5 below the ceiling if the room is lower.
		var bh = Mathf.Min(2.35f, H - 0.5f);
		var bcz = zL + 0.12f + D * 0.5f;
		var shelfFace = w + n * (thick * 0.5f + 0.02f);
		Bookcase(Node(root.transform, new Vector3(shelfFace, floorY, bcz),
			new Vector3(0f, n > 0 ? 90f : -90f, 0f)), D, thick, bh);
		Col(new Vector3(shelfFace, floorY + bh * 0.5f, bcz), new Vector3(thick, bh, D));

		// an L: a back wing under the monitors and a side wing with the chair's desk-end to it
		var dx = w + n * 0.02f;
		var czb = zR - 0.02f;
		// Both wings sit against the zR wall. With n = 1 the back wing's centre is 0.34 in from dx
		// and the side wing's centre is 1.14 in, so the side wing starts where the back wing ends.
		var desk = new Vector3(dx + n * (0.68f * 0.5f), floorY, czb - 0.875f);
		var side = new Vector3(dx + n * (0.68f + 0.92f * 0.5f), floorY, czb - 0.34f);
		DeskWing(desk, new Vector3(0.68f, 0.76f, 1.75f), true);
		DeskWing(side, new Vector3(0.92f, 0.76f, 0.68f), false);
		Col(desk + Vector3.up * (0.76f * 0.5f), new Vector3(0.68f, 0.76f, 1.75f));
		Col(side + Vector3.up * (0.76f * 0.5f), new Vector3(0.92f, 0.76f, 0.68f));
		// the chair, nudged to the inside corner so he reaches both screens
		var chairP = new Vector3(dx + n * 1.05f, floorY, czb - 1.05f);
		var lookin = new Vector3(dx, floorY, czb) - chairP;
		lookin.y = 0f;
		var faceDir = Quaternion.LookRotation(lookin).eulerAngles.y;
		var monC = new Vector3(dx + n * 0.36f, floorY + 0.76f, czb - ExTop);
		var monE = new Vector3(dx + n * ExTop, floorY + 0.76f, czb - 0.36f);
		Monitor(monC, chairP);
		Monitor(monE, chairP);
		DeskClutter(dx, czb, n, 0.76f);
		Chair(chairP, faceDir);

		var av = PlayerAvatar.instance;
		// Without a player avatar or officeM the furniture stays but no NPCs are made.
		if (!av || officeM == null)
		{
			Plugin.Log.LogWarning("Creature : [Chapelle] bureau : pas de personnage a copier, pas d'exorcistes");
			return;
		}

		// one at the corner desk, who watches two screens at once
		var fin = MakeNpc(av, chairP, faceDir, false, new Color(0.5f, 0.07f, 0.09f));
		if (fin != null)
		{
			// ScreenYaw is half the horizontal angle between the two monitors as seen from the
			// chair. Monitors 40° apart give 20.
			var a = (monC - chairP).normalized;
			var b = (monE - chairP).normalized;
			fin.ScreenYaw = Mathf.Abs(Mathf.DeltaAngle(
				Quaternion.LookRotation(new Vector3(a.x, 0f, a.z)).eulerAngles.y,
				Quaternion.LookRotation(new Vector3(b.x, 0f, b.z)).eulerAngles.y)) * 0.5f;
		}

		// one on the bench
		var benchP = new Vector3(shelfFace + n * (thick * 0.5f + 0.47f), floorY, bcz + 0.15f);
		var beni = MakeNpc(av, benchP, slot - 8f * n, true, new Color(0.1f, 0.13f, 0.32f));

		Plugin.Log.LogInfo($"Creature : [Chapelle] bureau des exorcistes : bureau d'angle (2 ecrans), chaise, bibliotheque, {(fin != null ? 1 : 0) + (beni != null ? 1 : 0)} exorciste(s)");
	}

	// a box the copied character can stand up against
	private static void Col(Vector3 lp, Vector3 size)
	{
		var c = new GameObject("CreatureCamionCollision");
		// lp is in root's local space, the same frame as the furniture.
		c.transform.SetParent(root.transform, false);
		c.transform.localPosition = lp;
		c.layer = LayerMask.NameToLayer("Default");
		c.AddComponent<BoxCollider>().size = size;
	}

	// spines facing the room, a face-cut in hide per colour, the odd volume hauled out a few degrees
	private static void Bookcase(Transform t, float W, float D, float H)
	{
		// The leather materials are built once and shared by every later bookcase.
		if (leather == null)
		{
			var cols = new[]
			{
				new Color(0.32f, 0.05f, 0.04f), new Color(0.22f, 0.12f, 0.06f),
				new Color(0.08f, 0.16f, 0.09f), new Color(0.06f, 0.06f, 0.07f),
				new Color(0.08f, 0.10f, 0.22f), new Color(0.38f, 0.26f, 0.12f),
				new Color(0.45f, 0.4f, 0.32f)
			};
			leather = new Material[cols.Length];
			for (var i = 0; i < cols.Length; i++)
			{
				leather[i] = Std(cols[i], 0.35f);
			}
		}

		var wood = ChapelArt.DarkWood;
		// carcass: back, two sides, a foot, a top
		Box(t, new Vector3(0f, H * 0.5f, -D * 0.5f + 0.01f), new Vector3(W, H, 0.02f), wood, default, PrimitiveType.Cube);
		Box(t, new Vector3(-W * 0.5f + 0.025f, H * 0.5f, 0f), new Vector3(0.05f, H, D), wood, default, PrimitiveType.Cube);
		Box(t, new Vector3(W * 0.5f - 0.025f, H * 0.5f, 0f), new Vector3(0.05f, H, D), wood, default, PrimitiveType.Cube);
		Box(t, new Vector3(0f, H - 0.03f, 0.02f), new Vector3(W + 0.1f, 0.06f, D + 0.06f), wood, default, PrimitiveType.Cube);
		Box(t, new Vector3(0f, H + 0.02f, 0.03f), new Vector3(W + 0.14f, 0.04f, D + 0.08f), ChapelArt.Beam, default, PrimitiveType.Cube);
		Box(t, new Vector3(0f, 0.06f, 0.01f), new Vector3(W + 0.04f, 0.12f, D + 0.02f), ChapelArt.Beam, default, PrimitiveType.Cube);

		var shelves = 5;
		var top = 0.12f;
		// With H = 2.35 the five shelves are (2.35 - 0.18) / 5 = 0.434 apart.
		var pitch = (H - 0.06f - top) / shelves;
		// The fixed seed gives the same book layout on every build.
		var rng = new System.Random(77);
		for (var s = 0; s < shelves; s++)
		{
			var y = top + s * pitch;
			// the shelf, its own wood, with a gold lip on the face
			Box(t, new Vector3(0f, y + 0.012f, 0f), new Vector3(W - 0.1f, 0.024f, D - 0.02f),
				wood, default, PrimitiveType.Cube);
			Box(t, new Vector3(0f, y + 0.012f, D * 0.5f - 0.005f), new Vector3(W - 0.1f, 0.04f, 0.012f),
				ChapelArt.Gold, default, PrimitiveType.Cube);

			// spines, hugging each other, never quite even with the shelf
			var x = -W * 0.5f + 0.07f;
			var right = W * 0.5f - 0.07f;
			var floor = y + 0.024f;
			while (x < right - 0.03f)
			{
				// One roll picks the case. Below 0.07 leaves a gap, below 0.13 lays a flat stack
				// if it fits, above 0.93 leans a book out, and anything else stands a book
				// upright.
				var roll = rng.NextDouble();
				if (roll < 0.07)
				{
					x += 0.06f + (float)rng.NextDouble() * 0.12f; // an empty run
					continue;
				}

				var th = 0.025f + (float)rng.NextDouble() * 0.045f;
				// Book height is capped at the shelf pitch less 0.06 so books clear the shelf
				// above.
				var h = Mathf.Min(pitch - 0.06f, 0.18f + (float)rng.NextDouble() * 0.17f);
				var dep = 0.16f + (float)rng.NextDouble() * 0.12f;
				// The row ends once the next upright book would pass the right margin.
				if (x + th > right)
				{
					break;
				}

				var col = leather[rng.Next(leather.Length)];
				if (roll < 0.13 && x + h < right)
				{
					// a stack lying flat: one to three volumes along the shelf, spines forward
					var n = 1 + rng.Next(3);
					// In a flat stack h becomes the length along the shelf, and zc climbs by each
					// volume's thickness.
					var zc = floor;
					for (var j = 0; j < n; j++)
					{
						var th2 = 0.03f + (float)rng.NextDouble() * 0.03f;
						Box(t, new Vector3(x + h * 0.5f, zc + th2 * 0.5f, D * 0.5f - 0.03f - dep * 0.5f),
							new Vector3(h, th2, dep), leather[rng.Next(leather.Length)],
							new Vector3(0f, (float)(rng.NextDouble() - 0.5) * 10f, 0f), PrimitiveType.Cube);
						zc += th2;
					}

					x += h + 0.01f;
					continue;
				}

				// A leaning book is turned 12 to 22° about Z, shifted toward +x, and followed by a
				// gap of 0.3h instead of 0.002.
				var tilt = roll > 0.93 ? -(12f + (float)rng.NextDouble() * 10f) : 0f; // leaning out
				var book = Box(t, new Vector3(x + th * 0.5f, floor + h * 0.5f, D * 0.5f - 0.03f - dep * 0.5f),
					new Vector3(th, h, dep), col, new Vector3(0f, 0f, tilt), PrimitiveType.Cube);
				if (tilt != 0f)
				{
					book.transform.localPosition += new Vector3(h * 0.15f, -h * 0.02f, 0f);
				}

				if (rng.NextDouble() < 0.55)
				{
					for (var g = 0; g < 2; g++)
					{
						// The bands are placed in the book's own unit space, so 0.502 puts them
						// just past its front face at any book size.
						Box(book.transform, new Vector3(0f, 0.3f - g * 0.6f, 0.502f),
							new Vector3(1.02f, 0.035f, 0.01f), ChapelArt.Gold, default, PrimitiveType.Cube); // two gilt bands
					}
				}

				x += th + (tilt != 0f ? h * 0.3f : 0.002f);
			}
		}

		// The top is dressed with wax shapes, a candle, a parchment roll and a warm point light
		// above them.
		Box(t, new Vector3(-W * 0.3f, H + SitDrop, 0.02f), new Vector3(0.14f, 0.16f, 0.17f), wax, default, PrimitiveType.Sphere);
		Box(t, new Vector3(-W * 0.3f, H + 0.07f, 0.09f), new Vector3(0.09f, 0.06f, 0.06f), wax, default, PrimitiveType.Cube);
		Box(t, new Vector3(-W * 0.3f - 0.035f, H + 0.15f, 0.1f), new Vector3(0.035f, 0.035f, 0.01f),
			Std(new Color(0.03f, 0.02f, 0.02f), 0.1f), default, PrimitiveType.Sphere);
		Box(t, new Vector3(-W * 0.3f + 0.035f, H + 0.15f, 0.1f), new Vector3(0.035f, 0.035f, 0.01f),
			Std(new Color(0.03f, 0.02f, 0.02f), 0.1f), default, PrimitiveType.Sphere);
		Candle(t, new Vector3(W * 0.05f, H + 0.04f, 0.04f), 1.2f);
		Box(t, new Vector3(W * 0.3f, H + 0.08f, 0.02f), new Vector3(0.07f, 0.17f, 0.07f), parchment,
			new Vector3(0f, 0f, 90f), PrimitiveType.Cylinder);

		AddLight(t, new Vector3(W * 0.05f, H + 0.35f, 0.25f), new Color(1f, 0.62f, 0.3f), 0.7f, 2.8f);
	}

	// one wing of the corner desk, banded in gold under the top
	private static void DeskWing(Vector3 c, Vector3 s, bool alongZ)
	{
		// The top's texture tiling follows its longer side: a 1.75 m top repeats about 1.46 times.
		ChapelArt.Tile(Box(root.transform, c + Vector3.up * (s.y - 0.025f),
			new Vector3(s.x, 0.05f, s.z), ChapelArt.DarkWood, default, PrimitiveType.Cube).GetComponent<Renderer>(),
			Mathf.Max(s.x, s.z) / 1.2f, 1f);
		Box(root.transform, c + Vector3.up * (s.y - 0.09f), new Vector3(s.x - 0.05f, 0.08f, s.z - 0.05f), ChapelArt.Beam, default, PrimitiveType.Cube);
		Box(root.transform, c + Vector3.up * (s.y - 0.05f), new Vector3(s.x + 0.01f, 0.008f, s.z + 0.01f), ChapelArt.Gold, default, PrimitiveType.Cube);
		foreach (var sx in new[] { -0.5f, 0.5f })
		{
			foreach (var sz in new[] { -0.5f, 0.5f })
			{
				// Legs are inset 0.05 from each edge of the top.
				var p = c + new Vector3(sx * (s.x - 0.1f), 0f, sz * (s.z - 0.1f));
				// The Y size is half the leg length, which matches the two-unit height of Unity's
				// cylinder primitive, and the centre at half that length puts the leg's foot on
				// the floor.
				Box(root.transform, p + Vector3.up * ((s.y - 0.1f) * 0.5f),
					new Vector3(0.06f, (s.y - 0.1f) * 0.5f, 0.06f), ChapelArt.Beam, default, PrimitiveType.Cylinder);
				Box(root.transform, p + Vector3.up * 0.03f, new Vector3(0.08f, 0.03f, 0.08f), ChapelArt.Gold, default, PrimitiveType.Cylinder);
			}
		}

		// the waist rail under the top, wainscoting-colour on the inside
		ChapelArt.Tile(Box(root.transform, c + Vector3.up * 0.4f,
			alongZ ? new Vector3(0.02f, 0.5f, s.z - 0.14f) : new Vector3(s.x - 0.14f, 0.5f, 0.02f),
			ChapelArt.Wainscot, default, PrimitiveType.Cube).GetComponent<Renderer>(), (alongZ ? s.z : s.x) / 0.7f, 1f);
	}

	// terminal text, faintly green, starting at a random scroll position
	private static Material NewScreenMat()
	{
		// Each call makes a new material with its own texture, which it also uses for emission. A
		// vertical scale of 0.5 shows half the texture, and the random offset picks where the
		// scroll starts.
		var tex = TermTex();
		var m = Std(Color.white, 0.9f, tex);
		m.EnableKeyword("_EMISSION");
		m.SetTexture("_EmissionMap", tex);
		m.SetColor("_EmissionColor", new Color(0.9f, 1f, 0.9f) * 1.3f);
		m.mainTextureScale = new Vector2(1f, 0.5f);
		m.mainTextureOffset = new Vector2(0f, UnityEngine.Random.value);
		return m;
	}
}
