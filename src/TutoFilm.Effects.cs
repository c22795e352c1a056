using System;
using UnityEngine;

namespace NorteRix;

/// <summary>A shared cast of little drawn people and things that every film is made of.</summary>
internal sealed partial class TutoFilm
{
	/// <summary>An enemy, drawn simply: a see-through slab with a smaller block on top, a short mast and a soft glow.</summary>
	internal static void GenGhost(TutoCtx c, int x, uint col, float a)
	{
		var p = c.P;
		p.Fill(x - 10, 100, 20, 11, col, .35f * a); p.Box(x - 10, 100, 20, 11, col, a);
		p.Fill(x - 7, 95, 9, 5, col, .3f * a); p.Box(x - 7, 95, 9, 5, col, a);
		p.Fill(x + 5, 92, 2, 8, col, .6f * a);
		p.Glow(x, 102f, 22f, col, .25f * a);
	}

	/// <summary>A hole in the floor: a dark well, a floor lip with a dark seam, a crack mark above and optional rubble.</summary>
	internal static void Hole(TutoCtx c, int x, float rubble, uint floor)
	{
		var p = c.P;
		p.Disc(x, FY, 5.5f, 0x050308, 1f);
		p.Fill(x - 7, FY, 14, 3, floor, 1f);
		p.Fill(x - 7, FY, 14, 1, 0x3A3F4E, 1f);
		p.Line(x - 3, 100, x + 3, 100, 0xD8D8C8, .6f);
		p.Line(x, 98, x, 105, 0xD8D8C8, .6f);
		p.Line(x - 2, 104, x, 106, 0xD8D8C8, .6f);
		p.Line(x + 2, 104, x, 106, 0xD8D8C8, .6f);
		if (rubble > 0)
			for (int i = 0; i < 7; i++)
			{
				float rx = x - 5 + Hash(i * 5) * 10f, ry = FY - 1 - Hash(i * 5 + 1) * 5f;
				p.Disc(rx, ry, 1.6f + Hash(i) * 1.2f, i % 2 == 0 ? 0x6A6F7Au : 0x4A4E58u, rubble);
			}
	}

	/// <summary>The little ball: soft circle, rim, a seam line, a highlight. Rolls over its seam.</summary>
	internal static void Ball(TutoCtx c, float x, float y, float r, float roll, float a = 1f)
	{
		var p = c.P;
		p.Disc(x, y, r, 0xA8D8FF, .1f * a);
		p.Ring(x, y, r, 1.1f, 0xCFEAFF, .75f * a);
		// One stroke through the middle that turns with the roll.
		float cs = (float)Math.Cos(roll), sn = (float)Math.Sin(roll), m = .25f * a;
		p.Line(x - cs * r * .8f, y - sn * r * .8f, x + cs * r * .8f, y + sn * r * .8f, 0xCFEAFF, m);
		p.Blend((int)(x - r * .45f), (int)(y - r * .55f), White, .9f * a);
	}

	/// <summary>Glass shards fan down after the thing that held them is broken.</summary>
	internal static void Shards(TutoCtx c, float x, float y, float age, uint col = 0xCFEAFF)
	{
		if (age < 0 || age > 1.2f) return;
		for (int i = 0; i < 14; i++)
		{
			float dx = (Hash(i * 3) - .5f) * 90f, dy = -20f - Hash(i * 3 + 1) * 50f;
			// Shards start moving upward at dy and fall back under 90*age². With dy -45 at age .5
			// that is y - 22.5 + 22.5, so the shard is back at y. Min keeps them lying at 113
			// rather than falling out of the frame.
			float sx = x + dx * age, sy = Math.Min(113f, y + dy * age + 90f * age * age);
			c.P.Blend((int)sx, (int)sy, col, 1f - age / 1.2f);
			c.P.Blend((int)sx + 1, (int)sy, col, .5f * (1f - age / 1.2f)); // two pixels, so they are visible
		}
	}

	/// <summary>Three rings, a little apart in time, that grow and fade, so the spot is marked.</summary>
	internal static void Rings(TutoCtx c, float x, float y, float age, uint col, float size = 1f)
	{
		for (int i = 0; i < 3; i++)
		{
			// The rings are staggered by .16 and each lives .8, so the whole burst takes ages 0 to
			// 1.12. Radius grows from 3 to 3 + 22.4 * size.
			float t = age - i * .16f;
			if (t < 0 || t > .8f) continue;
			c.P.Ring(x, y, 3 + t * 28f * size, 1.3f, col, (1f - t / .8f) * .9f);
		}
	}

	/// <summary>Rings restarted every <paramref name="every"/> seconds from <paramref name="t0"/> until
	/// <paramref name="t1"/>, so the mark stays while the input is still being shown.</summary>
	internal static void RingsWhile(TutoCtx c, float x, float y, float t0, float t1, float every, uint col)
	{
		if (c.T < t0) return;
		float at = Math.Min(c.T, t1);
		// Each pass starts a new set of rings at t0, t0+every and so on, up to t1, and its age is
		// c.T - t. After t1 no set is started, and the older ones age past 1.12 and draw nothing.
		// every must be above zero or this loop never ends.
		for (float t = t0; t <= at; t += every) Rings(c, x, y, c.T - t, col);
	}

	/// <summary>A few soft pale puffs that swell, drift up slowly and fade towards the end of their life.
	/// <paramref name="size"/> scales them.</summary>
	internal static void Smoke(TutoCtx c, float x, float y, float age, float life = 3.5f, float size = 1f)
	{
		if (age < 0 || age > life) return;
		// up swells the puffs over the first .3. away stays 1 until age 1.4, then falls linearly
		// to 0 at life. With life 3.5 and age 2.45, away is .5.
		float up = Math.Min(1f, age / .3f), away = age < 1.4f ? 1f : 1f - (age - 1.4f) / (life - 1.4f);
		for (int i = 0; i < 6; i++)
		{
			// (int)x is part of the seed, so smoke at different spots has different puff layouts.
			// The -age*2 drifts the puffs up by 2 pixels a second.
			float dx = (Hash(i * 7 + (int)x) - .5f) * 10f * size, dy = (Hash(i * 7 + 3) - .5f) * 6f * size - age * 2f;
			c.P.Disc(x + dx, y + dy, (3f + Hash(i) * 3f) * up * size, 0xB8D6F5, .28f * away);
		}
	}

	/// <summary>Ten small plus-shaped glints that burst outward and twinkle as they fade.</summary>
	internal static void Sparkles(TutoCtx c, float x, float y, float age, float life = .9f)
	{
		if (age < 0 || age > life) return;
		float grow = age / life;
		for (int i = 0; i < 10; i++)
		{
			// 0.628 is about a tenth of a turn, so the ten glints go round the whole circle. y is
			// squashed to .8.
			float ang = i * 0.628f + Hash(i) * .5f, dist = 4 + 12f * grow * (.6f + Hash(i + 9) * .6f);
			int x0 = (int)(x + Math.Cos(ang) * dist), y0 = (int)(y + Math.Sin(ang) * dist * .8f);
			// Each glint reads Blink a little later, so they do not all share one phase.
			float f = (1f - grow) * (Blink(c.T + i * .07f, 12f) ? 1f : .5f);
			c.P.Add(x0, y0, 0xFFF0A0, f); c.P.Add(x0 - 1, y0, 0xFFF0A0, f * .5f); c.P.Add(x0 + 1, y0, 0xFFF0A0, f * .5f);
			c.P.Add(x0, y0 - 1, 0xFFF0A0, f * .5f); c.P.Add(x0, y0 + 1, 0xFFF0A0, f * .5f);
		}
	}

	/// <summary>A small cartoon poof of grey puffs where something went.</summary>
	internal static void Poof(TutoCtx c, float x, float y, float age)
	{
		if (age < 0 || age > .8f) return;
		for (int i = 0; i < 7; i++)
		{
			// Seven steps of .9 rad make about a full turn; the puffs shrink as they spread.
			float a = i * 0.9f, r = 3 + age * 18f;
			c.P.Disc(x + (float)Math.Cos(a) * r, y + (float)Math.Sin(a) * r * .6f, 3 * (1f - age), 0x8A8F9A, .7f * (1f - age / .8f));
		}
	}

	/// <summary>A clean diagonal slash: three offset strokes that sweep in and then fade. Dir is +1 or -1.</summary>
	internal static void Slash(TutoCtx c, float x, float y, float age, float dir = -1f)
	{
		if (age < 0 || age > .3f) return;
		// The slash reaches full length at .08 and is gone at .3.
		float f = 1 - age / .3f, grow = Math.Min(1f, age / .08f);
		for (int k = 0; k < 3; k++)
		{
			// Each of the three strokes moves 3 pixels along dir and 3 down. Each runs from upper
			// back to lower front.
			float ox = k * 3f * dir, oy = k * 3f, sx = x - 7f * dir + ox, sy = y - 9f + oy, ex = x + 7f * dir + ox, ey = y + 3f + oy;
			c.P.Line(sx, sy, L(sx, ex, grow), L(sy, ey, grow), White, f);
			c.P.Line(sx + 1, sy, L(sx, ex, grow) + 1, L(sy, ey, grow), 0xFFB0B8, f * .5f);
		}
	}

	/// <summary>A little figure that comes apart into pieces lying on the floor as <paramref name="k"/> goes from 0 to 1.</summary>
	/// <param name="a">The pieces' opacity.</param>
	internal static void Pieces(TutoCtx c, float x, uint col, float k, int seed = 0, float a = 1f)
	{
		var p = c.P;
		// Each row is x offset, y offset from 114, width and height. Row 0 is drawn in full colour
		// and the rest darker.
		int[,] d = { { 0 /*   head */, -12, 5, 4 }, { 0 /* torso */, -6, 3, 5 }, { -3 /* arm */, -6, 1, 3 }, { 3 /* arm */, -6, 1, 3 },
			{ -1 /* leg */, -2, 1, 3 }, { 1 /* leg */, -2, 1, 3 }, { 0 /* sheet */, -15, 3, 1 } };
		for (int i = 0; i < 7; i++)
		{
			// lift is zero at k 0 and 1 and peaks at k .5, so each piece hops up to 10 pixels on
			// its way down. seed changes where the pieces land.
			float tx = (Hash(seed * 17 + i * 3) - .5f) * 22f, ty = -1f - Hash(seed * 17 + i * 3 + 1) * 2f, lift = (float)Math.Sin(k * Math.PI) * -10f * Hash(i + seed);
			// At k 0 each piece sits at its place on the figure. At k 1 it rests on the floor,
			// with its height subtracted so it lies just above 114.
			float px = L(x + d[i, 0], x + tx, k), py = L(114f + d[i, 1], 114f + ty - d[i, 3] + 1, k) + lift;
			p.Fill((int)(px - d[i, 2] / 2f), (int)py - d[i, 3] / 2, d[i, 2], d[i, 3], i == 0 ? col : TutoPix.Mul(col, .75f), a);
			if (i == 0) p.Fill((int)px - 1, (int)py - 1, 3, 1, 0x9FF0FF, a);
		}
	}

	/// <summary>A fan of warm light out of a point, <paramref name="len"/> pixels long, with a glow at its source.</summary>
	internal static void Beam(TutoCtx c, float x, float y, float dir, float len, float a = 1f)
	{
		if (a <= 0f) return;
		c.P.Tri(x, y, x + dir * len, y - 13, x + dir * len, y + 13, 0xFFF0B0, .55f * a, true);
		c.P.Glow(x, y, 6, 0xFFF0B0, .6f * a);
	}

	// ---- keyboard -----------------------------------------------------------
	/// <summary>A keycap: <paramref name="label"/> on the pixel font, pressed when <paramref name="pressed"/>.
	/// A pressed key sinks a pixel and takes the accent colour.</summary>
	internal static void Key(TutoCtx c, int x, int y, string label, bool pressed)
	{
		var p = c.P;
		// The key is never narrower than 13; longer labels get 4 pixels each side.
		int w = Math.Max(13, TutoPix.TextW(label) + 8), h = 12, d = pressed ? 1 : 0;
		// A pressed key loses its shadow and sits 1 pixel lower, so it looks sunk.
		if (!pressed) p.Fill(x, y + h, w, 2, 0x5A5F70, 1f); // shadow of the base
		p.Fill(x, y + d, w, h, pressed ? c.Acc : 0xD8DCE6, 1f);
		p.Box(x, y + d, w, h, pressed ? TutoPix.Mul(c.Acc, .6f) : 0x8A8F9A, 1f);
		p.Text(label, x + (w - TutoPix.TextW(label)) / 2, y + 3 + d, 0x14121C, 1);
	}

	/// <summary>A mouse: body, two buttons and the wheel. <paramref name="button"/> 0 lights
	/// the left one, 1 the right one, when <paramref name="pressed"/>.</summary>
	internal static void MouseIcon(TutoCtx c, int x, int y, int button, bool pressed)
	{
		var p = c.P;
		const uint Body = 0xD8DCE6, BodyDark = 0x6A6F80;
		p.Fill(x + 1, y, 10, 14, Body, 1f);
		p.Fill(x, y + 2, 12, 12, Body, 1f);
		if (pressed) p.Fill(button == 0 ? x + 1 : x + 6, y + 1, 5, 6, c.Acc, 1f);
		p.Fill(x + 6, y, 1, 7, BodyDark, 1f); // the split between the two buttons
		p.Fill(x, y + 7, 12, 1, BodyDark, 1f); // the buttons' lower edge
		p.Fill(x + 5, y + 2, 2, 3, BodyDark, 1f); // the wheel
	}

	// ---- HUD ----------------------------------------------------------------
	/// <summary>A small framed gauge, filled to <paramref name="frac"/>.</summary>
	internal static void Bar(TutoCtx c, int x, int y, int w, int h, float frac, uint col)
	{
		// frac is clamped to 0..1 over the inner w-2 pixels. With w 40 and frac .5 that is 19
		// pixels.
		c.P.Fill(x, y, w, h, 0, .6f); c.P.Fill(x + 1, y + 1, (int)((w - 2) * Math.Max(0f, Math.Min(1f, frac))), h - 2, col, 1f); c.P.Box(x, y, w, h, 0x808890, 1f);
	}

	/// <summary>A beating heart: a size bigger on the beat, with a red glow.</summary>
	internal static void Heart(TutoCtx c, int x, int y, float beat)
	{
		// At scale 3 the glyph moves up-left 2 pixels to stay near the same centre.
		int s = beat > .6f ? 3 : 2, dx = s == 3 ? -2 : 0, dy = s == 3 ? -2 : 0;
		c.P.Glow(x + 5, y + 6, 12, 0xFF3040, .3f * beat);
		c.P.Text("@", x + dx, y + dy, 0xFF3A4A, s);
	}

	/// <summary>Two crosses on the ground with a flickering candle on either side.</summary>
	internal static void Crosses(TutoCtx c, int x)
	{
		var p = c.P;
		p.Spr(TutoSprites.Cross, x - 5, FY, false);
		p.Spr(TutoSprites.Cross, x + 5, FY, false);
		foreach (int ox in new[] { x - 12, x + 12 })
		{
			p.Fill(ox - 1, FY - 5, 3, 5, 0xF0E6D0, 1f);
			p.Fill(ox - 2, FY - 1, 5, 1, 0xE8DCC0, 1f);
			// ox is in the seed, so the two candles flicker apart, changing 12 times a second.
			bool lit = Hash((int)(c.T * 12) + ox) > .3f;
			p.Blend(ox, FY - 7, (uint)(lit ? 0xFFD84A : 0xFF9A2E), 1f);
			p.Blend(ox, FY - 6, 0xFFF0A0, 1f);
			p.Glow(ox, FY - 7f, 9f, 0xFFB040, lit ? .55f : .4f);
		}
	}

	/// <summary>A thin blue energy column from near the top down to the floor, with bright bands moving
	/// along it; <paramref name="k"/> fades it.</summary>
	internal static void Field(TutoCtx c, int x, float k)
	{
		if (k <= 0f) return;
		var p = c.P;
		for (int yy = 22; yy < FY; yy++)
		{
			for (int dx = -2; dx <= 2; dx++)
			{
				// The first test makes a band every 6 rows that scrolls 10 rows a second. The
				// second test makes a fixed slanted pattern.
				bool band = (yy + (int)(c.T * 10f)) % 6 == 0 || (yy / 3 + dx) % 4 == 0;
				// Strength drops 20% per pixel from the centre, so the outer columns get 60%.
				p.Add(x + dx, yy, 0x4AA8FF, (band ? .45f : .14f) * k * (1f - Math.Abs(dx) * .2f));
			}
		}
	}

	/// <summary>A vignette: a soft rim of nested boxes around the film, strongest at the border and fading
	/// toward the middle.</summary>
	internal static void EdgeTint(TutoCtx c, uint col, float a)
	{
		for (int i = 0; i < 14; i++)
			c.P.Box(i, SY + i, 320 - 2 * i, 112 - 2 * i, col, a * (14 - i) / 14f * .5f);
	}

	/// <summary>A line of text centred across the film at height <paramref name="y"/>.</summary>
	internal static void Banner(TutoCtx c, string s, int y, uint col, float a = 1, int scale = 2)
		=> c.P.TextC(s, 160, y, col, scale, a, true);
}
