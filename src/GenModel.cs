/*
 * Plain mutable container of scene references, effects, audio and float and flag state, with no
 * behavior.
 */
using System.Collections.Generic;
using UnityEngine;

namespace NorteRix {
 internal sealed class GenModel {
  public GameObject Body;
  public Transform Cover, Needle;
  public Material Paint, Metal;
  /// <summary>
  /// The list reference is fixed at construction, but its contents can still change.
  /// </summary>
  public readonly List<GameObject> Marks = new();  public ParticleSystem Exhaust, Smoke;
  public AudioSource Hum;
  public float NeedleV, CoverK, HumVol, MarkLag, Loose;
  public float RestartT = -100;
  public bool WasBroken, Init;
 }
}
