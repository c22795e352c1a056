/*
 * Builds procedural clerical-robe geometry on character bodies, animates the office NPCs and
 * synthesizes two audio clips, all as members of one static partial class sharing its static
 * fields. Robe measures the body, lays a revolved cassock, cape, trim, collar, belt and buttons
 * under a metre-scaled child object, and can add a hood either draped on the back or raised round
 * the head, where HeadBox, Grid and SkinTo combine into a mesh skinned between body and head.
 * OfficeAnimate runs per frame over npcs and screenMats, scrolling screen textures, turning heads
 * between screens and making reading NPCs greet and face a nearby camera. VoiceClip and TypeClip
 * generate their samples once with fixed seeds and cache the clip in voiceClip and typeClip.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx.Configuration;
using Photon.Pun;
using UnityEngine;
using Random = UnityEngine.Random;
using Object = UnityEngine.Object;

namespace NorteRix
{
	internal static partial class ExorcistTruck
	{
		// Petite piece (bouton, perle) posee en coordonnees monde, taille en metres
		// quel que soit le rescale du parent.
		private static void Bead(Transform parent, Vector3 world, float size, Material m,
		                         PrimitiveType type, Quaternion rot, Vector3 dims = default)
		{
			// A missing material makes the call a no-op, so no object is created at all.
			if (!m) return;
			// An all-zero dims means "not given", so every axis falls back to size.
			if (dims == default(Vector3)) dims = Vector3.one * size;
			GameObject g = GameObject.CreatePrimitive(type);
			UnityEngine.Object.Destroy(g.GetComponent<Collider>());
			g.transform.SetParent(parent, false);
			// Position and rotation are set in world space after parenting, so the bead lands at
			// the given world point whatever the parent's transform.
			g.transform.SetPositionAndRotation(world, rot);
			Vector3 s = parent.lossyScale;
			// Dividing by the parent's lossy scale cancels it, e.g. parent scale 2 and dims 0.02
			// gives localScale 0.01 and a 2 cm bead; the 1e-4 floor avoids division by zero, and
			// Abs leaves a mirrored parent's sign in place.
			g.transform.localScale = new Vector3(dims.x / Mathf.Max(1e-4f, Mathf.Abs(s.x)),
				dims.y / Mathf.Max(1e-4f, Mathf.Abs(s.y)),
				dims.z / Mathf.Max(1e-4f, Mathf.Abs(s.z)));
			Renderer r = g.GetComponent<Renderer>();
			r.sharedMaterial = m;
			r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
		}

		/// <summary>
		/// Unity's cylinder primitive is 2 units tall and 1 unit across, so x/z scale 2r gives
		/// radius r and y scale h/2 gives height h; unlike Bead, the size is in the parent's local
		/// units.
		/// </summary>
		private static void Ring(Transform parent, float y, float r, float h, Material m)
		{
			GameObject c = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
			UnityEngine.Object.Destroy(c.GetComponent<Collider>());
			c.transform.SetParent(parent, false);
			c.transform.localPosition = new Vector3(0, y, 0);
			c.transform.localScale    = new Vector3(r * 2, h * 0.5f, r * 2);
			c.GetComponent<Renderer>().sharedMaterial = m;
		}

		// Mesh de revolution autour de l'axe local y ; profil (hauteur, rayon).
		private static Mesh Lathe(List<Vector2> prof, int seg)
		{
			// Each profile point becomes a ring of seg+1 vertices, with the last duplicating the
			// first at 2π so u can run 0..6 without a seam; at least two profile points and a
			// positive seg are needed or the uv divisions fail.
			List<Vector3> v = new List<Vector3>();
			List<Vector2> uv = new List<Vector2>();
			List<int> tri = new List<int>();
			for (int i = 0; i < prof.Count; i++)
				for (int j = 0; j <= seg; j++)
				{
					float a = (float)j / seg * Mathf.PI * 2f;
					// Azimuth 0 points along +z and grows toward +x; the profile's x is height and
					// its y is radius.
					v.Add(new Vector3(Mathf.Sin(a) * prof[i].y, prof[i].x, Mathf.Cos(a) * prof[i].y));
					uv.Add(new Vector2((float)j / seg * 6f, (float)i / (prof.Count - 1)));
				}
			int w = seg + 1;
			for (int i = 0; i + 1 < prof.Count; i++)
				for (int j = 0; j < seg; j++)
				{
					// a, b are adjacent vertices on ring i and c, d the same columns on ring i+1;
					// each quad becomes two triangles with matching winding.
					int a = i * w + j, b = a + 1, c = a + w, d = c + 1;
					tri.Add(a); tri.Add(c); tri.Add(b);
					tri.Add(b); tri.Add(c); tri.Add(d);
				}
			Mesh mesh = new Mesh { name = "CreatureSoutane", hideFlags = HideFlags.DontSave };
			mesh.SetVertices(v);
			mesh.SetUVs(0, uv);
			mesh.SetTriangles(tri, 0);
			mesh.RecalculateNormals();
			mesh.RecalculateBounds();
			return mesh;
		}

		internal static void OfficeEyesLate()
		{
			// DoorKeeper's eye source is preferred and PyreKeeper's is the fallback; both may be
			// absent, and the result is passed on as is.
			Transform eye = DoorKeeper.EyeSource;
			if (!eye) eye = PyreKeeper.EyeSource;
			NpcRig.CaptureEyes(eye);
			foreach (Npc n in npcs)
				if (n != null && n.Visual) NpcRig.CopyEyes(n.Visual);
			if (exNpc != null && exNpc.Visual) NpcRig.CopyEyes(exNpc.Visual);
		}

		// Remet les yeux des PNJ du bureau dans leur pose de repos, puis ceux du PNJ expose.
		internal static void OfficeEyes()
		{
			foreach (Npc n in npcs)
			{
				if (n == null || !n.Root) continue;
				foreach (Transform r in n.EyeRot) if (r) r.localRotation = Quaternion.identity;
				// ResetPos0 holds the rest positions by the same index, so it must have at least
				// as many entries as ResetPos.
				for (int i = 0; i < n.ResetPos.Count; i++)
					if (n.ResetPos[i]) n.ResetPos[i].localPosition = n.ResetPos0[i];
				NpcRig.SetPupils(n.Pupils);
			}
			ExhibitNpcUpdate();
		}

		private static void OfficeAnimate()
		{
			float t = Time.time;
			// screenStep counts down; on the frame it reaches zero a new 0.2–0.7 s interval is
			// drawn, and only on that frame can screens scroll.
			screenStep -= Time.deltaTime;
			bool step = screenStep <= 0f;
			if (step) screenStep = Random.Range(0.2f, 0.7f);
			foreach (Material m in screenMats)
			{
				if (!m) continue;
				if (step && Random.value < 0.7f)
				{
					Vector2 o = m.mainTextureOffset;
					// Integer Random.Range excludes its maximum, so the offset advances by 1, 2 or
					// 3 forty-eighths and wraps, e.g. 0.99 + 2/48 ≈ 1.032 becomes 0.032.
					o.y = Mathf.Repeat(o.y + (1f / 48f) * Random.Range(1, 4), 1f);
					m.mainTextureOffset = o;
				}
				// The emission flickers every frame by a factor between 1.17 and 1.33, independent
				// of the scroll step.
				m.SetColor("_EmissionColor",
					new Color(DropAt, 1f, DropAt) * (1.25f + 0.08f * Mathf.Sin(t * 50)));
			}

			Camera mainCam = Camera.main;
			// With no main camera the position is pushed 1e6 away so no reader can count as near.
			Vector3 camPos = mainCam ? mainCam.transform.position : Vector3.one * 1e6f;
			foreach (Npc n in npcs)
			{
				if (!n.Root) continue;
				// Seed shifts each NPC's phase so their sine motions are out of step.
				float k = t + n.Seed;
				float head, pitch = 0f, yaw = n.BaseYaw, side = 0f;
				if (!n.Reader)
				{
					// Rotation en yaw pur : le regard passe d'un ecran a l'autre.
					if (t >= n.SwitchAt)
					{
						// Flipping the sign every 2–6 s swings the gaze from one screen to the
						// other; SmoothDamp eases Look toward it in about 0.22 s.
						n.LookTarget = -n.LookTarget;
						n.SwitchAt   = t + Random.Range(2f, 6f);
					}
					n.Look = Mathf.SmoothDamp(n.Look, n.LookTarget, ref n.LookVel, 0.22f);
					float want = n.Look * n.ScreenYaw;
					yaw  = n.BaseYaw + want * ExCz;
					side = want * 0.55f + Mathf.Sin(k * 0.8f) * 2;
					// The extra 6 degrees applies during the first 0.5 s of each 7 s cycle, e.g. k
					// = 14.3 repeats to 0.3 and nods.
					head = 4 + Mathf.Sin(k * 1.7f) * 2 + (Mathf.Repeat(k, 7f) < 0.5f ? 6 : 0);
				}
				else
				{
					head = -Mathf.Sin(k * 0.31f) * 16 - Mathf.Sin(k * 1.1f) * 3;
					side = Mathf.Sin(k * 0.53f) * 22;
					pitch = Mathf.Sin(k * 0.7f) * 3;
					yaw  = n.BaseYaw + Mathf.Sin(k * 0.21f) * 14;
					Vector3 toWho = camPos - n.Root.position;
					float upDown   = toWho.y;
					toWho.y = 0;
					// Near means under 2.3 m horizontally and under 2.5 m vertically from the NPC
					// root.
					bool near = toWho.magnitude < 2.3f && Mathf.Abs(upDown) < 2.5f;
					// A greeting fires only on the frame the camera becomes near, and at most once
					// every 18 s.
					if (near && !n.Near && t >= n.NextTalkOk)
					{
						n.TalkT      = t;
						n.NextTalkOk = t + 18f;
						Hud.Message("Frere Anselme : \"Monseigneur ?\"", 3f);
						if (n.Voice)
						{
							n.Voice.volume = Mathf.Clamp01(
								(Cfg.CamionVolume != null ? Cfg.CamionVolume.Value : 0.5f) * 2.2f);
							n.Voice.Play();
						}
					}
					n.Near = near;
					// For 4.5 s after a greeting, or as long as the camera stays near, the NPC
					// faces it.
					if (t - n.TalkT < 4.5f || near)
					{
						float want = Quaternion.LookRotation(
							toWho.sqrMagnitude > 0.01f ? toWho : n.Root.forward).eulerAngles.y;
						float host = root ? root.transform.eulerAngles.y : 0f;
						// Root rotation is set as a local yaw, so the host's world yaw is
						// subtracted from the world-space heading; without a host the heading is
						// used directly.
						yaw  = want - host;
						head = -4;
						side = 0f;
						pitch = t - n.TalkT < 1.2f ? 12 : 5;
					}
				}
				// MoveTowardsAngle turns at most 140 degrees per second and takes the short way
				// across ±180, e.g. from 170 to -170 it moves 20 degrees.
				n.Yaw = Mathf.MoveTowardsAngle(n.Yaw, yaw, 140f * Time.deltaTime);
				n.Root.localRotation = Quaternion.Euler(0, n.Yaw, 0);
				foreach (Transform r in n.ResetRot)
					if (r && r != n.HeadUp && r != n.HeadSide) r.localRotation = Quaternion.identity;
				// 1 − exp(−6·dt) gives frame-rate-independent smoothing; at 60 fps dt ≈ 0.0167 and
				// a ≈ 0.095.
				float a = 1f - Mathf.Exp(-Time.deltaTime * 6f);
				if (n.HeadUp)   n.HeadUp.localRotation   = Quaternion.Slerp(
					n.HeadUp.localRotation, Quaternion.Euler(head, 0, pitch), a);
				if (n.HeadSide) n.HeadSide.localRotation = Quaternion.Slerp(
					n.HeadSide.localRotation, Quaternion.Euler(0, side, 0), a);
				if (n.Seated)
				{
					// Seated arms get a world rotation pointing forward and down at half a unit
					// per unit forward, overriding whatever pose they had.
					Quaternion pose = Quaternion.LookRotation(
						(n.Root.forward + Vector3.down * 0.5f).normalized, Vector3.up);
					if (n.ArmL) n.ArmL.rotation = pose;
					if (n.ArmR) n.ArmR.rotation = pose;
				}
			}
		}

		private static Vector3 Hip(Transform bot, float len, float side)
		{
			// Without a parent, a hip height of 0.58 is assumed.
			float up = bot.parent ? bot.parent.localPosition.y : 0.58f;
			// An offset under 5 cm from the centre line is treated as unusable and SitDrop is
			// taken instead; side then scales and signs it.
			float x  = Mathf.Abs(bot.localPosition.x) > 0.05f
				? Mathf.Abs(bot.localPosition.x) : SitDrop;
			return new Vector3(side * x, -up + len, 0f);
		}

		private static void SitLegBone(Transform bot, Vector3 hip, float len,
		                               float ang, float splay)
		{
			if (!bot) return;
			Quaternion q = Quaternion.Euler(-ang, 0f, splay);
			bot.localRotation = q;
			// The bone is placed so that the point len along its rotated up axis lands on hip,
			// keeping the top of the leg at the hip for any angle; with ang and splay 0 it sits
			// straight below at hip − (0, len, 0).
			bot.localPosition = hip - q * (Vector3.up * len);
		}

		// Voix synthetisee : trois syllabes a formants, 1 s a 22050 Hz mono.
		internal static AudioClip VoiceClip()
		{
			// The clip is built once and reused from voiceClip.
			if (voiceClip) return voiceClip;
			const int rate = 22050;
			float[] d = new float[rate];
			float phase = 0, cut = 0;
			// Les syllabes a superposer, debut -> fin (s).
			float[] a0 = {0.05f, 0.27f, 0.47f};
			float[] a1 = {0.23f, 0.44f, 0.9f};
			float[] f0 = {118f, 112f, 110f}, f1 = {116f, 110f, 175f};
			float[] r0 = {650f, 500f, 420f};
			// A fixed seed makes the noise, and so the clip, identical on every build.
			System.Random rng = new System.Random(5);
			for (int i = 0; i < rate; i++)
			{
				float t = i / (float)rate, s = 0;
				for (int k = 0; k < 3; k++)
				{
					if (t < a0[k] || t > a1[k]) continue;
					// phase is shared across syllables and only advances inside them, so each new
					// syllable continues the waveform without a jump.
					float p = (t - a0[k]) / (a1[k] - a0[k]);
					// p² makes the glide slow at first and fast at the end, e.g. the last syllable
					// at p = 0.5 is 110 + 65 · 0.25 = 126.25 Hz.
					float f = Mathf.Lerp(f0[k], f1[k], p * p);
					phase += 2 * Mathf.PI * f / rate;
					// The envelope peaks near p ≈ 0.43 and hits zero at p ≈ 0.87, after which Min
					// holds it at sin(π) = 0, so each syllable's last eighth is silent.
					float vb = Mathf.Sin(Mathf.PI * Mathf.Min(1f, p * 1.15f));
					float src = 0;
					for (int h = 1; h <= 14; h++)
					{
						float w = f * h;
						// Harmonics near r0 (±380 Hz) get up to full gain and those near 1700 Hz
						// up to 0.2, e.g. 118 Hz × 6 = 708 Hz against r0 650 gives about 0.98.
						float g = Mathf.Exp(-Mathf.Pow((w - r0[k]) / 380f, 2))
						        + 0.5f * Mathf.Exp(-Mathf.Pow((w - 1700f) / 500f, 2)) * 0.4f;
						src += Mathf.Sin(phase * h) * g / h * 2f;
					}
					s += src * vb;
					// Syllabe d'intro plus lente : elle met un peu plus de temps a s'ouvrir.
					if (k == 0 && p < 0.25f) s *= p / 0.25f * 0.6f + 0.4f;
				}
				// Noise is added only where the voice is non-zero, so gaps and envelope tails stay
				// exactly silent.
				s += (float)(rng.NextDouble() * 2 - 1) * 0.02f * (s != 0 ? 1 : 0);
				// A one-pole low-pass with coefficient 0.35 softens the tone before the 0.35
				// output gain and clamp.
				cut += (s - cut) * 0.35f;
				d[i] = Mathf.Clamp(cut * 0.35f, -1, 1);
			}
			voiceClip = AudioClip.Create("CreatureMonseigneur", rate, 1, rate, false);
			voiceClip.SetData(d, 0);
			return voiceClip;
		}

		// Clavier en rafales : 0.2 s de calme, puis des rafales de 3-11 touches
		// separees de 0.4-1.8 s de pause, dans un clip de 6 s.
		private static AudioClip TypeClip()
		{
			// Built once and reused from typeClip; seed 11 fixes the rhythm.
			if (typeClip) return typeClip;
			const int rate = 22050;
			float[] d = new float[rate * 6];
			System.Random rng = new System.Random(11);
			float t = 0.2f;
			while (t < 5.7f)
			{
				// Next(9) returns 0..8, so a burst has 3 to 11 keys, cut short if it runs past 5.9
				// s.
				int tu = 3 + rng.Next(9);
				for (int i = 0; i < tu && t < 5.9f; i++)
				{
					int at = (int)(t * rate);
					float amp = 0.25f + (float)rng.NextDouble() * 0.25f;
					float tone = 1800f + (float)rng.NextDouble() * 1400f;
					// Each key is 500 samples (about 23 ms) of noise plus a 1.8–3.2 kHz tone
					// decaying with a 60-sample time constant; keys are at least 0.07 s (about
					// 1543 samples) apart, so their clicks never overlap.
					for (int k = 0; k < 500 && at + k < d.Length; k++)
					{
						float env = Mathf.Exp(-k / 60f);
						d[at + k] += ((float)(rng.NextDouble() * 2 - 1) * 0.6f
						        + Mathf.Sin(k * 2 * Mathf.PI * tone / rate) * 0.4f) * env * amp;
					}
					t += 0.07f + (float)rng.NextDouble() * 0.12f;
				}
				t += 0.4f + (float)rng.NextDouble() * 1.4f;
			}
			// Halving keeps the peak at most 0.25, since one key's peak is at most (0.6 + 0.4) ×
			// 0.5.
			for (int i = 0; i < d.Length; i++) d[i] *= 0.5f;
			typeClip = AudioClip.Create("CreatureClavier", d.Length, 1, rate, false);
			typeClip.SetData(d, 0);
			return typeClip;
		}

		// Soutane + pelerine + ceinture boutonnee, capuche baissee (hood 1) ou
		// dressee (hood 2).
		internal static void Robe(Transform body, bool seated, Color sash, int hood = 0)
		{
			BodyDims d   = Measure(body);
			// RobeMats must run first: robeMat, collarMat and btnMat are read below.
			RobeMats();
			float r0     = d.R * 1.08f + 0.012f;
			float top    = d.Top;
			float bottom = seated ? 0.16f : 0.035f;
			float ankleR = seated ? r0 * 1.06f : r0 * 1.3f;
			// The waist sits 55% of the way down from top toward the hem or body bottom, whichever
			// is higher, e.g. top 1.5 and floor 0.035 give 0.694.
			float waist  = top - (top - Mathf.Max(bottom, d.Bottom)) * 0.55f;
			float amp    = seated ? 0.035f : 0.085f;
			// A fresh random seed per robe shifts the fold pattern so robes differ.
			float seed   = Random.value * 10f;

			// Profil (hauteur, rayon) : col, epaules, taille, puis la jupe qui
			// s'evase en cloche jusqu'a l'ourlet (ankleR).
			List<Vector2> prof = new List<Vector2>
			{
				new Vector2(top + 0.012f,           r0 * 0.7f),
				new Vector2(top + 0.004f,           r0 * 0.88f),
				new Vector2(top - 0.025f,           r0 * 0.98f),
				new Vector2(top - 0.07f,            r0),
				new Vector2(Mathf.Lerp(top - 0.07f, waist, 0.5f), r0),
				new Vector2(waist,                  r0)
			};
			for (int i = 1; i <= 10; i++)
			{
				float f = i / 10f;
				// Squaring f concentrates the flare near the hem, e.g. halfway down the skirt the
				// radius has gained only a quarter of ankleR − r0.
				prof.Add(new Vector2(Mathf.Lerp(waist, bottom, f), Mathf.Lerp(r0, ankleR, f * f)));
			}
			GameObject robe = new GameObject("CreatureSoutane");
			robe.transform.SetParent(d.Host, false);
			// The robe sits at the body's centre offset at body-space height 0 with the body's
			// rotation, and inverse host scale makes its children's sizes read in metres.
			robe.transform.SetPositionAndRotation(body.TransformPoint(new Vector3(d.Cx, 0f, d.Cz)), body.rotation);
			robe.transform.localScale = new Vector3(1f / Mathf.Max(1e-4f, Mathf.Abs(d.Host.lossyScale.x)),
				1f / Mathf.Max(1e-4f, Mathf.Abs(d.Host.lossyScale.y)),
				1f / Mathf.Max(1e-4f, Mathf.Abs(d.Host.lossyScale.z)));
			List<float> hs = new List<float>();
			foreach (Vector2 ring in prof) hs.Add(ring.x);
			// The 0.1 floor keeps the fold falloff from dividing by a tiny span.
			float span = Mathf.Max(0.1f, prof[0].x - bottom);

			// Enveloppe de la soutane : rayon du profil a la hauteur y, plis vers l'ourlet.
			float outer(float y, float ang)
			{
				float r = prof[0].y;
				// Heights in prof descend, so the last matching k is the segment containing y;
				// above the collar the first radius stays, and below the hem InverseLerp clamps to
				// ankleR.
				for (int k = 0; k + 1 < prof.Count; k++)
					if (y <= prof[k].x)
						r = Mathf.Lerp(prof[k].y, prof[k + 1].y,
							Mathf.InverseLerp(prof[k].x, prof[k + 1].x, y));
				float low = Mathf.Clamp01((prof[0].x - y) / span);
				// Seven folds around the body, growing with the square of the distance down, add
				// up to amp at the hem, e.g. 8.5 cm when standing.
				return r + amp * low * low * 0.5f * (1f + Mathf.Sin(ang * 7f + seed));
			}

			Part(robe.transform, "Soutane", Shell(hs, 56, 0f, TwoPi,
				(i, a) => new Vector3(hs[i], outer(hs[i], a), 1f), 4, 0.012f), robeMat, true);
			// Pelerine : ouverte devant, posee sur les epaules.
			float capeBot = top - Mathf.Clamp((top - bottom) * 0.27f, 0.16f, 0.26f);
			float capeA = 0.34f;
			List<float> ch = new List<float>();
			for (int i = 0; i <= 7; i++) ch.Add(Mathf.Lerp(top + 0.008f, capeBot, i / 7f));

			// Rayon de la pelerine : posee sur la soutane, evasee vers son bord.
			float capeR(float y, float ang) =>
				outer(Mathf.Min(y, top), ang) + 0.012f + 0.05f * Mathf.InverseLerp(top, capeBot, y);

			Part(robe.transform, "Pelerine", Shell(ch, 48, capeA, TwoPi - capeA,
				(i, a) => new Vector3(ch[i], capeR(ch[i], a), 1f), 4, 0.01f), robeMat, true);
			Material trim = SashMat(sash);
			List<float> lh = new List<float> { capeBot + 0.014f, capeBot - 0.002f };
			Part(robe.transform, "PelerineLisere", Shell(lh, 48, capeA, TwoPi - capeA,
				(i, a) => new Vector3(lh[i], capeR(capeBot, a) + 0.003f, 1f), 6, 0f), trim, false);
			// Ourlet des deux bords de l'ouverture.
			for (int side = 0; side < 2; side++)
			{
				float a = side == 0 ? capeA : TwoPi - capeA;
				Part(robe.transform, "PelerineBord", Strip(ch, a, 0.007f,
					(y, q) => capeA * 0.55f * (float)Math.Pow(Math.Max(0, 1 - q), 3.2)
					        + 0.045f * SS(capeBot - 0.02f, capeBot + 0.03f, y), false), trim, false);
			}
			// Col droit.
			Ring(robe.transform, top + 0.014f, r0 * 0.72f, 0.045f, collarMat);
			// Bouton du col.
			GameObject bt = GameObject.CreatePrimitive(PrimitiveType.Cube);
			UnityEngine.Object.Destroy(bt.GetComponent<Collider>());
			bt.transform.SetParent(robe.transform, false);
			bt.transform.localPosition = new Vector3(0f, top + 0.007f, r0 * 0.73f);
			bt.transform.localScale = new Vector3(0.05f, 0.045f, 0.01f);
			bt.GetComponent<Renderer>().sharedMaterial = collarMat;
			// Ceinture.
			List<float> bh = new List<float> { waist + 0.014f, waist + 0.005f, waist - 0.005f, waist - 0.014f };
			Part(robe.transform, "Ceinture", Shell(bh, 48, 0f, TwoPi,
				(i, a) => new Vector3(bh[i], outer(bh[i], a) + 0.004f, 1f), 5f, 0f), trim, false);
			// Any hood value other than 1 or 2 leaves the robe without a hood.
			if (hood == 1) HoodDown(robe.transform, r0, top, capeBot, capeR, seed);
			else if (hood == 2) HoodUp(body, robe.transform, d, top, outer, trim, seed);
			// Boutons tous les ~4.5 cm, du col jusqu'au bas (a la taille si assis),
			// sauf sur la ceinture.
			float bottomB = seated ? waist - 0.06f : bottom + 0.1f;
			// Buttons are spaced about 4.5 cm apart, at least 4 and at most 33, e.g. a 1.315 m run
			// gives 29 gaps and 30 buttons.
			int bn = Mathf.Clamp(Mathf.RoundToInt((top - 0.05f - bottomB) / 0.045f) + 1, 4, 33);
			for (int i = 0; i < bn; i++)
			{
				float bz = Mathf.Lerp(top - 0.05f, bottomB, i / (float)Mathf.Max(1, bn - 1));
				// Buttons within 3.5 cm of the waist are skipped because the belt covers them.
				if (Mathf.Abs(bz - waist) < 0.035f) continue;
				GameObject cub = GameObject.CreatePrimitive(PrimitiveType.Sphere);
				UnityEngine.Object.Destroy(cub.GetComponent<Collider>());
				cub.transform.SetParent(robe.transform, false);
				// Buttons sit at azimuth 0 (+z) on the same envelope as the cassock, 3 mm out, so
				// they follow its folds.
				cub.transform.localPosition = new Vector3(0f, bz, outer(bz, 0f) + 0.003f);
				cub.transform.localScale    = new Vector3(0.017f, 0.017f, 0.011f);
				Renderer br = cub.GetComponent<Renderer>();
				br.sharedMaterial = btnMat;
				br.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
			}
			// Only the most recent robe's envelope is kept; each call overwrites it.
			lastOuter = outer;
		}

		// Capuche baissee : drapee dans le dos sur la pelerine, plissee.
		private static void HoodDown(Transform parent, float r0, float top, float capeBot,
		                             Func<float, float, float> capeR, float seed)
		{
			float yr = top + 0.040f;
			// The draped hood hangs from 4 cm above the shoulders to 21 cm below them, but always
			// ends at least 2 cm over the cape's lower edge.
			float yb = Mathf.Max(capeBot + 0.02f, top - 0.21f);
			List<float> rows = new List<float>();
			for (int i = 0; i <= 10; i++) rows.Add(Mathf.Lerp(yr, yb, i / 10f));
			Part(parent, "CapucheRabattue", Shell(rows, 28, Mathf.PI - 1.15f,
				Mathf.PI + 1.15f, (i, a) =>
			{
				float u = i / 10f, y = rows[i];
				float d = (a - Mathf.PI) / 1.15f;
				float az = 1 - d * d;                          // 1 au centre, fondu aux coutures
				// The bulge is at most 7.5 cm, peaks about 40% of the way down and shrinks to zero
				// at both side seams, with nine small ripples across.
				float dR = 0.075f * Mathf.Sin(Mathf.PI * Mathf.Pow(u, 0.75f)) * az
				         * (0.9f + 0.10f * Mathf.Sin(a * 9 + seed));
				// The top 12% of rows gain up to 2 cm more, rounding the fold at the neck.
				float tunnel = u < 0.12f ? 0.02f * (1 - u / 0.12f) * az : 0;
				return new Vector3(y - 0.03f * az * u,
				                   capeR(Mathf.Min(rows[i], top + 0.008f), a) + 0.006f + dR + tunnel,
				                   Mathf.Lerp(0.85f, 0.6f, u));
			}, 3, 0.008f), robeMat, true);
		}

		// Boite de la tete (espace du corps) et son transform ;
		// faux si le rig n'a pas de mesh_head.
		private static bool HeadBox(Transform body, out Vector3 mn, out Vector3 mx, out Transform host)
		{
			// The bounds start inverted so the first corner sets them; with no match they stay
			// that way and host stays null.
			mn   = Vector3.one *  1e9f;
			mx   = -Vector3.one * 1e9f;
			host = null;
			float best = -1e9f;
			foreach (Renderer r in body.GetComponentsInChildren<Renderer>(true))
			{
				if (!r || !r.name.StartsWith("mesh_head")) continue;
				Bounds b;
				MeshFilter mf = r.GetComponent<MeshFilter>();
				if (mf && mf.sharedMesh) b = mf.sharedMesh.bounds;
				else if (r is SkinnedMeshRenderer smr && smr.sharedMesh) b = smr.sharedMesh.bounds;
				else continue;
				float yc = 0;
				for (int i = 0; i < 8; i++)
				{
					// The eight corners of the mesh's local bounds are carried into body space, so
					// the box is axis-aligned in the body's frame.
					Vector3 c = b.center + Vector3.Scale(b.extents, new Vector3(
						(i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
					Vector3 q = body.InverseTransformPoint(r.transform.TransformPoint(c));
					mn = Vector3.Min(mn, q);
					mx = Vector3.Max(mx, q);
					yc += q.y / 8f;
				}
				// mn and mx enclose every head mesh found, but host is the one whose corners
				// average highest.
				if (yc > best) { best = yc; host = r.transform; }
			}
			return host;
		}

		// Capuche dressee : calotte autour de la tete, ouverte devant, qui descend
		// jusqu'a la soutane (`outer`) ; skinnee entre le corps et la tete.
		private static void HoodUp(Transform body, Transform robe, BodyDims d, float top,
		                           Func<float, float, float> outer, Material trim, float seed)
		{
			// Poids de la tete par rang : la calotte suit la tete, le bas rejoint le corps.
			float HeadW(int row)
			{
				// Rows 0–10 follow the head fully; from row 11 the weight falls as SS of (row −
				// 10)/9, which reaches 1 at the last row, 19.
				if (row >= 11) return 1f - SS(0f, 0.85f, (row - 11 + 1) / 9f);
				return 1f;
			}

			if (!HeadBox(body, out Vector3 mn, out Vector3 mx, out var headHost))
			{
				Plugin.Log.LogWarning("Creature : [Chapelle] capuche : tete introuvable");
				return;
			}
			// c is the head box centre shifted into the robe's frame, whose origin is the body
			// centre offset.
			Vector3 c = (mn + mx) * 0.5f - new Vector3(d.Cx, 0f, d.Cz);
			Vector3 e = (mx - mn) * 0.5f;
			// The hood joins the cassock 7.5 cm below the shoulders.
			float yb = top - 0.075f;

			// Demi-ouverture du visage (+z) par rang : fermee au sommet du crane.
			float Open(int row) => row <= 10 ? 0.75f * row / 10f : Mathf.Lerp(0.75f, 0.4f, (row - 10) / 9f);

			// Point de la capuche au rang row et a l'azimut ang, decolle de lift.
			Vector3 At(int row, float ang, float lift)
			{
				// Rows 11–19 blend linearly from row 10's point to a ring 1 cm outside the cassock
				// at yb, reaching it exactly at row 19.
				if (row > 10)
				{
					float u = (row - 10) / 9f;
					float r = outer(yb, ang) + 0.01f + lift;
					return Vector3.Lerp(At(10, ang, lift),
						new Vector3(Mathf.Sin(ang) * r, yb, Mathf.Cos(ang) * r), u);
				}
				// th runs to 0.55π, so row 10 sits just below the head box's equator; radii are
				// 1.2× the half extents sideways and 1.15× vertically, with seven ripples of 4%.
				float th = row / 10f * Mathf.PI * 0.55f;
				float s = Mathf.Sin(th) * (1f + 0.04f * Mathf.Sin(ang * 7f + seed));
				return c + new Vector3(Mathf.Sin(ang) * (e.x * 1.2f * s + lift),
				                       e.y * 1.15f * Mathf.Cos(th),
				                       Mathf.Cos(ang) * (e.z * 1.2f * s + lift));
			}

			GameObject go = new GameObject("CreatureCapuche");
			go.transform.SetParent(robe, false);
			// 20 rows by 49 columns; these counts must match the rows and width passed to SkinTo
			// so weights line up with rows.
			Mesh mesh = Grid(20, 48, (i, j) =>
			{
				float open = Open(i);
				return (At(i, Mathf.Lerp(open, TwoPi - open, j / 48f), 0f), new Vector2(j / 48f, i / 19f));
			}, 0.009f, false);
			SkinTo(go, mesh, 20, 49, HeadW, robe, headHost, robeMat, true);
			// Lisere des deux bords de l'ouverture.
			for (int g = 0; g < 2; g++)
			{
				GameObject edge = new GameObject("CreatureCapucheLisere");
				edge.transform.SetParent(robe, false);
				int side = g;
				Mesh strip = Grid(20, 2, (i, j) =>
				{
					// Each edge strip covers 0.1 rad from the opening inward, in two 0.05 steps,
					// lifted 2 mm off the hood.
					float ang = side == 0 ? Open(i) + 0.05f * j : TwoPi - Open(i) - 0.05f * j;
					return (At(i, ang, 0.002f), new Vector2(j / 2f, i / 19f));
				}, 0f, true);
				SkinTo(edge, strip, 20, 3, HeadW, robe, headHost, trim, false);
			}
		}

		// Skin sur deux os : corps (index 0) et tete (index 1), poids de la tete par rang.
		private static void SkinTo(GameObject go, Mesh mesh, int rows, int w, Func<int, float> headW,
		                           Transform bodyBone, Transform headBone, Material mat, bool shadows)
		{
			// layer is one shell's vertex count; v % layer gives a thickened mesh's inner copy the
			// same row, and so the same weight, as the outer one.
			int layer = rows * w;
			BoneWeight[] weights = new BoneWeight[mesh.vertexCount];
			for (int v = 0; v < weights.Length; v++)
			{
				float h = Mathf.Clamp01(headW(Mathf.Min(rows - 1, v % layer / w)));
				// Weights always sum to 1: h on the head bone (index 1) and the rest on the body
				// (index 0).
				weights[v] = new BoneWeight { boneIndex0 = 1, weight0 = h, boneIndex1 = 0, weight1 = 1f - h };
			}
			mesh.boneWeights = weights;
			Matrix4x4 m = go.transform.localToWorldMatrix;
			// Bind poses use the current transforms, so the mesh renders where it was built and
			// then follows body and head from this pose.
			mesh.bindposes = new[] { bodyBone.worldToLocalMatrix * m, headBone.worldToLocalMatrix * m };
			SkinnedMeshRenderer smr = go.AddComponent<SkinnedMeshRenderer>();
			smr.bones       = new[] { bodyBone, headBone };
			smr.rootBone    = bodyBone;
			smr.sharedMesh  = mesh;
			smr.sharedMaterial = mat;
			smr.quality     = SkinQuality.Bone2;
			// Bounds are updated even offscreen, so a moving head cannot leave the hood culled.
			smr.updateWhenOffscreen = true;
			smr.shadowCastingMode = shadows
				? UnityEngine.Rendering.ShadowCastingMode.On
				: UnityEngine.Rendering.ShadowCastingMode.Off;
		}

		private static Mesh Grid(int rows, int cols, Func<int, int, (Vector3, Vector2)> f,
		                         float thick, bool twoSided = false)
		{
			List<Vector3> v = new List<Vector3>();
			List<Vector2> uv = new List<Vector2>();
			List<int> tri = new List<int>();
			// Vertex (i, j) lives at i · (cols + 1) + j; triangles use the same winding as Lathe,
			// and twoSided adds each face reversed.
			int w = cols + 1;
			for (int i = 0; i < rows; i++)
				for (int j = 0; j <= cols; j++)
				{
					var (p, uvj) = f(i, j);
					v.Add(p);
					uv.Add(uvj);
				}
			for (int i = 0; i + 1 < rows; i++)
				for (int j = 0; j < cols; j++)
				{
					int a = i * w + j, b = a + 1, c = a + w, d = c + 1;
					tri.Add(a); tri.Add(c); tri.Add(b);
					tri.Add(b); tri.Add(c); tri.Add(d);
					if (twoSided)
					{
						tri.Add(a); tri.Add(b); tri.Add(c);
						tri.Add(b); tri.Add(d); tri.Add(c);
					}
				}
			Mesh mesh = new Mesh { name = "CreatureCapuche", hideFlags = HideFlags.DontSave };
			mesh.SetVertices(v);
			mesh.SetUVs(0, uv);
			mesh.SetTriangles(tri, 0);
			mesh.RecalculateNormals();
			if (thick > 0f)
			{
				// Epaisseur : seconde coque decalee le long des normales, faces inversees.
				List<Vector3> n = new List<Vector3>();
				mesh.GetNormals(n);
				int sv = v.Count;
				// The inner shell is offset inward by thick along the first pass's normals, with
				// flipped normals and reversed winding so it faces the other way.
				for (int i = 0; i < sv; i++) { v.Add(v[i] - n[i] * thick); uv.Add(uv[i]); n.Add(-n[i]); }
				int st = tri.Count;
				for (int t = 0; t < st; t += 3) { tri.Add(tri[t] + sv); tri.Add(tri[t + 2] + sv); tri.Add(tri[t + 1] + sv); }
				mesh.SetVertices(v);
				mesh.SetUVs(0, uv);
				// Normals are set explicitly rather than recalculated, so the outer shell keeps
				// its original normals.
				mesh.SetNormals(n);
				mesh.SetTriangles(tri, 0);
			}
			mesh.RecalculateTangents();
			mesh.RecalculateBounds();
			return mesh;
		}
	}
}
