/*
 * Rebuilds each reanimating corpse as loose mesh pieces copied from player avatars, and animates
 * them from scattered on the floor back into the avatar's pose as revive progress rises. Update
 * drives everything each frame. It resets state when the feature is off or the level changes, and
 * builds the ghost material and particle system once in Init. It then copies at most one player
 * template per half second, syncs bodies with the manager's body list, fades out bodies that
 * disappeared, and animates the rest. Templates and bodies are both keyed by actor number, and
 * pieces point at template parts, so baked meshes are freed only when no piece uses them or on
 * Clear. All state lives in static fields shared across calls.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace NorteRix {
    internal static class BodyRebuild {
        // Chaque corps local est rejoué sous forme de sections détachées, qui se replacent
        // au rythme de la réanimation.
        static readonly Dictionary<int,Template> templates=new();
        /// <summary>
        /// Live corpses by actor number; an entry with GoneAt set is fading out and is removed 0.45
        /// s later.
        /// </summary>
        static readonly Dictionary<int,Body> bodies=new();
        static readonly Color Green=new(0.3f,1f,0.45f);
        static readonly Color Orange=new(1f,0.55f,0.12f);
        /// <summary>
        /// Created once by Init; ghostMat draws silhouettes, and motes is the shared world-space
        /// particle system that every Emit call feeds.
        /// </summary>
        static Material ghostMat;static ParticleSystem motes;
        /// <summary>
        /// Set when Init throws, so setup is never retried after a failure.
        /// </summary>
        static bool failed;
        /// <summary>
        /// Reused scratch list of actors to remove, so bodies is not modified while it is being
        /// enumerated.
        /// </summary>
        static readonly List<int> tmp=new();
        /// <summary>
        /// Counts down each frame; CaptureTemplates only works once it reaches zero, then resets it
        /// to 0.5 s.
        /// </summary>
        static float captureTimer;
        /// <summary>
        /// Copied from the manager on each Update and read by DrawGhost to choose pulsing orange
        /// over green.
        /// </summary>
        static bool ghostCreature;
        static MaterialPropertyBlock ghostBlock;

        /// <summary>
        /// One renderer of a captured avatar. Rel places the mesh relative to the avatar root,
        /// using position and rotation only. Height is the height of the mesh bounds centre in that
        /// space and orders the pieces. Size is the mean absolute scaled extent, at least 0.01, and
        /// sets the resting lift. Baked marks meshes this class created and must destroy.
        /// </summary>
        sealed class Part{public Mesh Mesh;public Material[] Mats;public MaterialPropertyBlock Mpb;public Matrix4x4 Rel;public float Height;public float Size;public bool Baked;}
        sealed class Template{public string Level;public readonly List<Part> Parts=new();}
        /// <summary>
        /// Scene object for one Part in one body; T is this piece's eased 0..1 reassembly and PrevT
        /// last frame's value, compared to detect arrival and departure; World caches the final
        /// matrix for ghost drawing.
        /// </summary>
        sealed class Piece{
            public GameObject Go;public MeshRenderer R;public Part P;
            public Vector3 ScatterOff;public Quaternion ScatterRot;public float Lift;public float Start;
            public float T,PrevT;public Vector3 Spin;public float TwitchAt=-9f;public Vector3 TwitchAxis;
            public Matrix4x4 World;
        }
        /// <summary>
        /// K is the target progress from the manager, and ShownK is the displayed value, which
        /// chases K at a limited rate; RisingT is when K last increased; GoneAt stays negative
        /// until the body drops out of the manager's list.
        /// </summary>
        sealed class Body{
            public int Actor;public Template Tpl;public readonly List<Piece> Pieces=new();
            public Vector3 Center;public float Floor;public float Yaw;
            public float K,ShownK,NextTwitch;public Light Light;
            public float SightTimer;public bool Seen;
            public bool Self;
            public float RisingT=-9f;
            public readonly List<Renderer> HiddenHead=new();
            public float GoneAt=-1f;public float GhostK=1f;
        }
        static string level;
        /// <summary>
        /// Fraction of ShownK over which one piece goes from scattered to placed.
        /// </summary>
        const float PieceDur=0.22f;

        /// <summary>
        /// Destroys every body first, which also re-enables hidden death-head renderers, then frees
        /// only baked meshes, since MeshRenderer parts share the avatar's own mesh.
        /// </summary>
        internal static void Clear(){
            foreach(var b in bodies.Values)DestroyBody(b);bodies.Clear();
            foreach(var t in templates.Values)foreach(var p in t.Parts)if(p.Baked&&p.Mesh)UnityEngine.Object.Destroy(p.Mesh);
            templates.Clear();
        }

        internal static void Update(CreatureManager m){
            // Turning the feature off or the manager going inactive drops all state at once rather
            // than fading bodies.
            if(!m.Active||Cfg.ReanimActive==null||!Cfg.ReanimActive.B){if(bodies.Count>0||templates.Count>0)Clear();return;}
            string lv=CreatureManager.CurrentLevelId();
            // Changement de niveau : les corps et les modèles sont repris de zéro.
            if(lv!=level){Clear();level=lv;}
            if(!Hud.GameStarted())return;
            // If the material or particle system cannot be built, no body is ever shown.
            if(!Init())return;
            CaptureTemplates(m);
            float now=Time.time,dt=Time.deltaTime;
            // nouveaux corps locaux
            var seen=new HashSet<int>();
            // Actors listed this frame are recorded in seen so the pass below can tell which
            // bodies disappeared.
            foreach(var e in m.Bodies){
                seen.Add(e.Actor);
                // A body that is fading out but listed again is rebuilt from scratch instead of
                // being revived in place.
                if(!bodies.TryGetValue(e.Actor,out var b)||b.GoneAt>=0f){
                    if(b!=null)DestroyBody(b);
                    var t=TemplateFor(e.Actor);
                    // With no template available at all, the actor is skipped this frame and
                    // retried on the next.
                    if(t==null)continue;
                    b=Create(e.Actor,t,e.Pos);bodies[e.Actor]=b;
                }
                // Progress is divided by the configured duration, with a floor of 0.1 against
                // division by zero; for example progress 3 with a duration of 6 gives K 0.5.
                float k=Mathf.Clamp01(e.Progress/Mathf.Max(0.1f,(float)Cfg.ReanimDuree));
                // Any increase larger than 1e-4 restarts the 0.8 s rising window that drives the
                // brighter light and ambient dust in Animate.
                if(k>b.K+1e-4f)b.RisingT=now;
                b.K=k;
                b.Self=e.Self;
                // The centre only follows moves of more than 0.3 m (0.09 squared), which also
                // limits floor raycasts.
                if((e.Pos-b.Center).sqrMagnitude>0.09f){b.Center=e.Pos;b.Floor=FloorAt(e.Pos);}
            }
            // corps disparus : effacement non instantané.
            tmp.Clear();
            foreach(var kv in bodies){
                var b=kv.Value;
                // Marked once: GoneAt is set and the particle burst fires only on the first frame
                // the actor is missing.
                if(!seen.Contains(kv.Key)&&b.GoneAt<0f){b.GoneAt=now;Finale(b);}
                // 0.45 s matches the fade length in Animate, so a body is removed once its pieces
                // have shrunk to zero.
                if(b.GoneAt>=0f&&now-b.GoneAt>0.45f)tmp.Add(kv.Key);
            }
            foreach(var a in tmp){DestroyBody(bodies[a]);bodies.Remove(a);}
            Camera cam=Camera.main;
            ghostCreature=m.IsLocalCreature;
            // Ghost silhouettes need a main camera; when the local player is the creature, only
            // bodies flagged Self get them.
            foreach(var b in bodies.Values)Animate(b,now,dt,cam,cam&&(!m.IsLocalCreature||b.Self));
        }

        // ---- Le modèle physique d'un joueur --------------------

        // Chaque joueur est copié depuis son propre avatar, un modèle par passage.
        static void CaptureTemplates(CreatureManager m){
            // The timer only counts down here; a successful capture returns early, so at most one
            // avatar is copied per 0.5 s.
            captureTimer-=Time.deltaTime;
            if(captureTimer>0f||!GameDirector.instance)return;
            captureTimer=0.5f;
            foreach(var p in GameDirector.instance.PlayerList){
                if(!p||p.isDisabled||!p.playerAvatarVisuals)continue;
                int a=Net.ActorOf(p);
                if(a<=0)continue;
                // L'avatar occupé par la créature n'est jamais copié.
                bool own=m.CreatureActor>0&&a==m.CreatureActor;
                if(own)continue;
                // A non-empty template from the current level is kept; empty ones or ones from an
                // earlier level are captured again.
                if(templates.TryGetValue(a,out var old)&&old.Level==level&&old.Parts.Count>0)continue;
                // Un joueur réduit n'est pas copié.
                if(Small.IsSmall(a))continue;
                var t=Capture(p);
                if(t==null||t.Parts.Count==0)continue;
                if(old!=null){
                    // Les meshes encore utilisés par des sections ne sont pas détruits.
                    foreach(var op in old.Parts)if(op.Baked&&op.Mesh&&!InUse(op))UnityEngine.Object.Destroy(op.Mesh);
                }
                templates[a]=t;
                Plugin.Log.LogInfo($"Creature : [Corps] modele de {p.playerName} copie ({t.Parts.Count} pieces).");
                // Returning after one capture spreads the cost of baking skinned meshes over
                // several passes.
                return;
            }
        }

        /// <summary>
        /// Linear scan of every piece of every body, used only when a template is replaced.
        /// </summary>
        static bool InUse(Part part){
            foreach(var b in bodies.Values)foreach(var pc in b.Pieces)if(pc.P==part)return true;
            return false;
        }

        /// <summary>
        /// Snapshots the avatar's renderers in their current pose as root-relative parts, ignoring
        /// the root's scale.
        /// </summary>
        static Template Capture(PlayerAvatar p){
            var root=p.playerAvatarVisuals.transform;
            bool local=p==PlayerAvatar.instance;
            var t=new Template{Level=level};
            // Inverse of the root pose without scale, so Rel expresses each renderer in the
            // avatar's root frame.
            var world2local=Matrix4x4.TRS(root.position,root.rotation,Vector3.one).inverse;
            foreach(var r in root.GetComponentsInChildren<Renderer>(true)){
                if(!r)continue;
                // Hors joueur local, seuls les renderers actifs sont retenus.
                if(!local&&!((Component)r).gameObject.activeInHierarchy)continue;
                bool baked=false;Mesh mesh;Matrix4x4 rel;
                if(r is SkinnedMeshRenderer s){
                    if(!s.sharedMesh)continue;
                    mesh=new Mesh{name="CreatureCorpsPiece",hideFlags=HideFlags.HideAndDontSave};
                    // BakeMesh with scale freezes the current skinned pose into a new mesh owned
                    // here; on failure that mesh is destroyed and the renderer skipped.
                    try{s.BakeMesh(mesh,true);}
                    catch{UnityEngine.Object.Destroy(mesh);continue;}
                    // Scale is left out because the baked vertices already include it.
                    rel=Matrix4x4.TRS(s.transform.position,s.transform.rotation,Vector3.one);
                    baked=true;
                }else if(r is MeshRenderer){
                    var mf=r.GetComponent<MeshFilter>();
                    if(!mf||!mf.sharedMesh)continue;
                    mesh=mf.sharedMesh;
                    // Static meshes are shared, not copied, so the full local-to-world matrix
                    // including scale is kept.
                    rel=r.transform.localToWorldMatrix;
                }else continue;
                // Empty meshes are dropped, and destroyed only if they were baked here.
                if(mesh.vertexCount==0){if(baked)UnityEngine.Object.Destroy(mesh);continue;}
                var rel2=world2local*rel;
                // Example: extents (0.1, 0.2, 0.05) at unit scale give Size (0.1+0.2+0.05)/3 ≈
                // 0.117.
                var sz=Vector3.Scale(mesh.bounds.extents,rel2.lossyScale);
                var part=new Part{
                    Mesh=mesh,Mats=r.sharedMaterials,Rel=rel2,Baked=baked,
                    Height=rel2.MultiplyPoint3x4(mesh.bounds.center).y,
                    Size=Mathf.Max(0.01f,(Mathf.Abs(sz.x)+Mathf.Abs(sz.y)+Mathf.Abs(sz.z))/3f),
                };
                // PropertyBlock copiée telle quelle.
                if(r.HasPropertyBlock()){part.Mpb=new MaterialPropertyBlock();r.GetPropertyBlock(part.Mpb);}
                t.Parts.Add(part);
            }
            return t;
        }

        // modèle du joueur décédé, sinon le nôtre, sinon n'importe quel modèle connu, sinon une copie du nôtre.
        static Template TemplateFor(int actor){
            if(templates.TryGetValue(actor,out var t)&&t.Parts.Count>0)return t;
            if(templates.TryGetValue(Net.LocalActor,out t)&&t.Parts.Count>0)return t;
            foreach(var v in templates.Values)if(v.Parts.Count>0)return v;
            // Capture can return a template with no parts, in which case the method falls through
            // to null.
            if(PlayerAvatar.instance&&PlayerAvatar.instance.playerAvatarVisuals){
                t=Capture(PlayerAvatar.instance);
                // A successful fallback capture is stored under the local actor so later bodies
                // reuse it.
                if(t.Parts.Count>0){templates[Net.LocalActor]=t;return t;}
            }
            return null;
        }

        // ---- Dislocation ----

        // Chaque section naît détachée, légèrement éparpillée au sol.
        static Body Create(int actor,Template tpl,Vector3 pos){
            var b=new Body{Actor=actor,Tpl=tpl,Center=pos,Floor=FloorAt(pos)};
            // Graine locale : même acteur et même niveau → même éparpillement.
            var rnd=new System.Random(actor*7919+(level??"").GetHashCode());
            // Yaw and the first twitch time come from the seeded generator; Spin below uses
            // UnityEngine.Random, so it differs between bodies even with the same seed.
            b.Yaw=(float)rnd.NextDouble()*360f;
            b.NextTwitch=Time.time+1f+(float)rnd.NextDouble()*2f;
            // Les sections du bas partent en premier.
            var parts=new List<Part>(tpl.Parts);
            // Ascending by height, so index 0 is the lowest part and starts first.
            parts.Sort((x,y)=>x.Height.CompareTo(y.Height));
            // Total stagger of start times across pieces.
            float span=0.38f+0.32f;
            for(int i=0;i<parts.Count;i++){
                var p=parts[i];
                var go=new GameObject("CreatureCorpsPiece");
                var mf=go.AddComponent<MeshFilter>();mf.sharedMesh=p.Mesh;
                var mr=go.AddComponent<MeshRenderer>();
                mr.sharedMaterials=p.Mats;if(p.Mpb!=null)mr.SetPropertyBlock(p.Mpb);
                mr.shadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.On;
                float a=(float)rnd.NextDouble()*Mathf.PI*2;
                // The square root of a uniform value spreads pieces evenly over the ring's area;
                // the radius stays between 0.12 and 0.82 m.
                float rr=0.12f+(float)Math.Sqrt(rnd.NextDouble())*0.70f;
                // With three parts the starts are 0.04, 0.39 and 0.74, so with PieceDur 0.22 the
                // last piece is placed at ShownK 0.96; a single part starts at 0.04. Lift raises
                // each scattered piece by about half its size above the floor.
                var pc=new Piece{
                    Go=go,R=mr,P=p,
                    ScatterOff=new Vector3(Mathf.Cos(a)*rr,0f,Mathf.Sin(a)*rr),
                    ScatterRot=Quaternion.Euler((float)rnd.NextDouble()*360,(float)rnd.NextDouble()*360,(float)rnd.NextDouble()*360),
                    Lift=p.Size*0.55f+0.005f,
                    Start=0.04f+span*(parts.Count>1?i/(float)(parts.Count-1):0f),
                    Spin=UnityEngine.Random.onUnitSphere,
                };
                b.Pieces.Add(pc);
            }
            // La tête de mort du joueur est masquée tant que le corps est rejoué.
            var runner=Net.AvatarOf(actor);
            // Renderers already disabled are not added to HiddenHead, so DestroyBody re-enables
            // only those hidden here.
            if(runner&&runner.playerDeathHead){
                foreach(var r in runner.playerDeathHead.GetComponentsInChildren<Renderer>(true)){
                    if(r&&r.enabled){r.enabled=false;b.HiddenHead.Add(r);}
                }
            }
            // Aura verte du corps.
            {var ao=new GameObject("CreatureCorpsAura");
             b.Light=ao.AddComponent<Light>();b.Light.type=LightType.Point;b.Light.color=Green;b.Light.range=2.6f;
             // Starts dark; Animate raises the intensity.
             b.Light.intensity=0f;b.Light.shadows=LightShadows.None;}
            return b;
        }

        /// <summary>
        /// Piece meshes are not destroyed here because they belong to the template.
        /// </summary>
        static void DestroyBody(Body b){
            foreach(var p in b.Pieces)if(p.Go)UnityEngine.Object.Destroy(p.Go);
            b.Pieces.Clear();
            if(b.Light)UnityEngine.Object.Destroy(b.Light.gameObject);
            foreach(var r in b.HiddenHead)if(r)r.enabled=true;
            b.HiddenHead.Clear();
        }

        static void Animate(Body b,float now,float dt,Camera cam,bool ghosts){
            bool gone=b.GoneAt>=0f;
            // dis runs from 0 to 1 over the 0.45 s fade after disappearance.
            float dis=gone?Mathf.Clamp01((now-b.GoneAt)/0.45f):0f;
            // A vanishing body is pulled towards fully assembled while it shrinks.
            float target=gone?1f:b.K;
            // Remontée un peu lente mais toujours fluide.
            b.ShownK=Mathf.MoveTowards(b.ShownK,target,dt*(target>b.ShownK?0.6f:0.35f));
            // Rising lasts 0.8 s after the last increase of K.
            bool rising=now-b.RisingT<0.8f;
            var root=new Vector3(b.Center.x,b.Floor,b.Center.z);

            // spasme aléatoire tant que le corps repose encore au sol.
            var world=Matrix4x4.TRS(root,Quaternion.Euler(0,b.Yaw,0),Vector3.one);
            if(!gone){
                // Twitches only while almost nothing is assembled, one random piece at a time,
                // every 2.5 to 6 s.
                if(b.ShownK<0.02f&&now>=b.NextTwitch&&b.Pieces.Count>0){
                    var pc=b.Pieces[UnityEngine.Random.Range(0,b.Pieces.Count)];
                    pc.TwitchAt=now;pc.TwitchAxis=UnityEngine.Random.onUnitSphere;
                    b.NextTwitch=now+UnityEngine.Random.Range(2.5f,6f);
                }
            }
            // Chaque section suit sa propre trajectoire : arc montant, rotation, retour en place.
            foreach(var pc in b.Pieces){
                if(!pc.Go)continue;
                pc.PrevT=pc.T;
                // Each piece moves only while ShownK is within [Start, Start+PieceDur], and
                // smoothstep eases it in and out. Example: ShownK 0.5 with Start 0.39 gives u 0.5
                // and T 0.5.
                float u=Mathf.Clamp01((b.ShownK-pc.Start)/PieceDur);
                pc.T=u*u*(3-2*u);
                float t=pc.T;
                var go=root+pc.ScatterOff+Vector3.up*pc.Lift;
                var ro=pc.ScatterRot;
                // Spasme : courte secousse sur l'axe tiré.
                if(pc.TwitchAt>0f&&now-pc.TwitchAt<0.35f){
                    float w=(now-pc.TwitchAt)/0.35f;
                    // The envelope is zero at both ends and peaks near w 0.35 at about 0.58, so
                    // roughly 10 degrees of tilt and 1.5 cm of lift.
                    float amp=Mathf.Sin(w*Mathf.PI)*(1f-w);
                    ro=Quaternion.AngleAxis(18f*amp,pc.TwitchAxis)*ro;
                    go+=Vector3.up*0.025f*amp;
                }
                // Rest pose: the template's root-relative matrix placed at the body's floor
                // position and yaw.
                var repos=world*pc.P.Rel;
                Vector3 pDest=repos.GetColumn(3);var rDest=repos.rotation;Vector3 dstScale=repos.lossyScale;
                // Linear path plus a sine arc that peaks 0.32 m above it at t 0.5.
                var at=Vector3.Lerp(go,pDest,t)+Vector3.up*(Mathf.Sin(t*Mathf.PI)*0.32f);
                // The extra spin about a random axis reaches 160 degrees mid-flight and returns to
                // zero at both ends, so start and end rotations are exact.
                var rot=Quaternion.Slerp(ro,rDest,t)*Quaternion.AngleAxis(Mathf.Sin(t*Mathf.PI)*160f,pc.Spin);
                // Small jitter only while a piece is in flight.
                if(t>0.02f&&t<0.98f)at+=UnityEngine.Random.insideUnitSphere*0.004f;
                var scale=dstScale;
                // Shrink curve during the fade: at dis 0.5 pieces are at 75% scale.
                if(gone)scale*=1f-dis*dis;
                pc.Go.transform.SetPositionAndRotation(at,rot);
                pc.Go.transform.localScale=scale;
                pc.World=Matrix4x4.TRS(at,rot,scale);
                // Poussière : arrivée et, s'il y a recul, soulèvement.
                if(pc.PrevT<0.999f&&pc.T>=0.999f&&!gone)Burst(pDest,6,0.4f);
                if(pc.PrevT>=0.999f&&pc.T<0.999f)Burst(pDest,3,0.25f);
            }
            // Example: while rising at ShownK 0.5 the target is 1.4; at rest it is 0.125; when
            // gone it drops from 2.5 to 0.
            float light=gone?(1f-dis)*2.5f:rising?0.6f+1.6f*b.ShownK:0.25f*b.ShownK;
            if(b.Light){
                // L'aura monte avec la reconstitution, puis s'éteint sur place.
                b.Light.transform.position=root+Vector3.up*(0.4f+0.8f*b.ShownK);
                // Intensity moves towards the target at 4 units per second rather than jumping.
                b.Light.intensity=Mathf.MoveTowards(b.Light.intensity,light,dt*4f);
            }

            // Poussière ambiante pendant la reconstitution.
            if(rising&&!gone&&motes){
                // Adding a random value before flooring rounds the fractional count randomly, so
                // the average rate stays 10 to 36 particles per second even when one frame's share
                // is below one.
                int n=Mathf.FloorToInt((10f+26f*b.ShownK)*dt+UnityEngine.Random.value);
                for(int i=0;i<n;i++){
                    float a=UnityEngine.Random.value*Mathf.PI*2,r=UnityEngine.Random.Range(0.15f,0.55f);
                    var pos=root+new Vector3(Mathf.Cos(a)*r,UnityEngine.Random.Range(0f,0.15f),Mathf.Sin(a)*r);
                    // Velocity points slightly inward and mostly upward.
                    Emit(pos,new Vector3(-Mathf.Cos(a)*0.08f,UnityEngine.Random.Range(0.35f,0.8f),-Mathf.Sin(a)*0.08f),
                        UnityEngine.Random.Range(0.025f,0.05f),UnityEngine.Random.Range(0.9f,1.6f));
                }
            }

            // Silhouette, seulement quand le corps n'est pas vu directement.
            if(ghosts&&ghostMat){
                b.SightTimer-=dt;
                // Line-of-sight checks run at most every 0.15 s per body; GhostK then fades the
                // silhouette in or out at 2.5 per second.
                if(b.SightTimer<=0f){b.SightTimer=0.15f;b.Seen=SeenDirectly(b,cam);}
                b.GhostK=Mathf.MoveTowards(b.GhostK,b.Seen?0f:1f,dt*2.5f);
                if(b.GhostK>0.003f)DrawGhost(b,cam,dis);
            }
        }

        // Gerbe de particules à la disparition.
        static void Finale(Body b){
            var root=new Vector3(b.Center.x,b.Floor,b.Center.z);
            // Forty particles spread over a column up to 1.7 m high and thrown outward.
            for(int i=0;i<40;i++){
                float a=UnityEngine.Random.value*Mathf.PI*2;
                float r=UnityEngine.Random.Range(0.05f,0.45f);
                Emit(root+new Vector3(Mathf.Cos(a)*r,UnityEngine.Random.Range(0.1f,1.7f),Mathf.Sin(a)*r),
                    new Vector3(Mathf.Cos(a)*0.5f,UnityEngine.Random.Range(0.4f,1.4f),Mathf.Sin(a)*0.5f),
                    UnityEngine.Random.Range(0.03f,0.07f),UnityEngine.Random.Range(0.6f,1.2f));
            }
        }

        // Silhouette additive dessinée par-dessus tout ; ramenée vers la caméra si le corps est
        // au-delà du plan lointain.
        static void DrawGhost(Body b,Camera cam,float goneK){
            var camPos=cam.transform.position;
            // The centre rises 0.5 m with progress.
            var center=new Vector3(b.Center.x,b.Floor+0.4f+0.5f*b.ShownK,b.Center.z);
            float dist=Vector3.Distance(camPos,center);
            // Alpha grows with distance: 0.18 within 3 m, up to 0.42 from 23 m.
            float near=Mathf.Clamp01((dist-3f)/20f);
            float alpha=Mathf.Lerp(0.18f,0.42f,near)*(1f-goneK)*b.GhostK;
            if(alpha<=0.003f)return;
            // Keeps drawn geometry inside the far plane with a 1.2 m margin; for example, a far
            // clip of 100 gives 78.8.
            float far=Mathf.Max(2f,cam.farClipPlane*0.8f)-1.2f;
            var squash=Matrix4x4.identity;
            if(dist>far&&dist>0.01f){
                float k=Mathf.Max(0.02f,far/dist);
                // Scaling about the camera position keeps the silhouette in the same direction and
                // apparent size while bringing it within range; at distance 157.6 with far 78.8, k
                // is 0.5.
                squash=Matrix4x4.Translate(camPos)*Matrix4x4.Scale(Vector3.one*k)*Matrix4x4.Translate(-camPos);
            }
            // bloc de propriétés réutilisé à chaque frame.
            var blk=ghostBlock??(ghostBlock=new MaterialPropertyBlock());
            foreach(var pc in b.Pieces){
                if(!pc.Go)continue;
                // Pieces in flight glow up to 0.25 brighter, peaking at T 0.5.
                float a=alpha+0.25f*Mathf.Sin(pc.T*Mathf.PI)*(1f-goneK)*b.GhostK;
                // Vue par la créature : orange pulsant.
                var col=ghostCreature?Orange:Green;
                if(ghostCreature)a*=0.8f+0.2f*Mathf.Sin(Time.time*2.2f);
                blk.SetColor("_Color",new Color(col.r,col.g,col.b,a));
                var mm=squash*pc.World;
                // Each submesh is drawn separately with the same material; a null camera draws in
                // every camera, with no shadows cast or received.
                int subs=Mathf.Max(1,pc.P.Mesh.subMeshCount);
                for(int s=0;s<subs;s++)UnityEngine.Graphics.DrawMesh(pc.P.Mesh,mm,ghostMat,0,null,s,blk,false,false);
            }
        }

        /// <summary>
        /// Draws an actor's captured template at any world matrix with the caller's material and
        /// camera; returns false and draws nothing when no non-empty template exists.
        /// </summary>
        internal static bool DrawFigure(int actor,Matrix4x4 world,Material mat,MaterialPropertyBlock block,Camera cam){
            if(!templates.TryGetValue(actor,out var t)||t==null||t.Parts.Count==0)return false;
            foreach(var p in t.Parts){
                if(!p.Mesh)continue;
                var mm=world*p.Rel;
                int subs=Mathf.Max(1,p.Mesh.subMeshCount);
                for(int s=0;s<subs;s++)UnityEngine.Graphics.DrawMesh(p.Mesh,mm,mat,0,cam,s,block,false,false);
            }
            return true;
        }

        /// <summary>
        /// Counts as seen when the body is within 80% of the far plane and is either in the
        /// camera's room or reachable by one of three line casts on the Default layer: to the
        /// centre, or 0.45 m to either side.
        /// </summary>
        static bool SeenDirectly(Body b,Camera cam){
            var camPos=cam.transform.position;
            var center=new Vector3(b.Center.x,b.Floor+0.35f,b.Center.z);
            if(Vector3.Distance(camPos,center)>cam.farClipPlane*0.8f)return false;
            var sa=Rooms.RoomOf(camPos,0f);
            if(sa!=null&&sa==Rooms.RoomOf(center+Vector3.up*0.3f,0f))return true;
            int mask=UnityEngine.LayerMask.GetMask("Default");
            if(!UnityEngine.Physics.Linecast(camPos,center,mask,QueryTriggerInteraction.Ignore))return true;
            var side=Vector3.Cross(Vector3.up,(center-camPos).normalized)*0.45f;
            return !UnityEngine.Physics.Linecast(camPos,center+side,mask,QueryTriggerInteraction.Ignore)||!UnityEngine.Physics.Linecast(camPos,center-side,mask,QueryTriggerInteraction.Ignore);
        }

        static float FloorAt(Vector3 p){
            // Casts from 0.6 m above the point, 3 m down, so floors up to 2.4 m below are found;
            // otherwise the floor is taken as 0.2 m below.
            if(UnityEngine.Physics.Raycast(p+Vector3.up*0.6f,Vector3.down,out var h,3f,UnityEngine.LayerMask.GetMask("Default"),QueryTriggerInteraction.Ignore))return h.point.y;
            return p.y-0.2f;
        }

        static void Burst(Vector3 at,int n,float speed){
            // Random directions with an upward bias of 0.2.
            for(int i=0;i<n;i++)Emit(at,UnityEngine.Random.onUnitSphere*speed+Vector3.up*0.2f,
                UnityEngine.Random.Range(0.02f,0.045f),UnityEngine.Random.Range(0.35f,0.7f));
        }

        static void Emit(Vector3 pos,Vector3 vel,float size,float life){
            if(!motes)return;
            // Tint between the aura green and a pale green.
            var g=Color.Lerp(Green,new Color(0.85f,1,0.9f),UnityEngine.Random.value*0.5f);
            g.a=UnityEngine.Random.Range(0.6f,0.95f);
            motes.Emit(new ParticleSystem.EmitParams{position=pos,velocity=vel,startSize=size,startLifetime=life,
                startColor=g,rotation=UnityEngine.Random.Range(0f,360f),applyShapeToPosition=false},1);
        }

        static bool Init(){
            // Both resources are built together; if either is missing, they are rebuilt unless an
            // earlier attempt failed.
            if(ghostMat&&motes)return true;
            if(failed)return false;
            try{
                var unlit=Shader.Find("Hidden/Internal-Colored");
                if(!unlit)throw new Exception("shader de silhouette introuvable");
                ghostMat=new Material(unlit){hideFlags=HideFlags.HideAndDontSave};
                // These blend, cull and depth settings draw the silhouette additively over all
                // geometry without writing depth.
                ghostMat.SetInt("_SrcBlend",5);ghostMat.SetInt("_DstBlend",1);
                ghostMat.SetInt("_Cull",2);ghostMat.SetInt("_ZWrite",0);
                ghostMat.SetInt("_ZTest",(int)UnityEngine.Rendering.CompareFunction.Always);
                ghostMat.renderQueue=4000;

                var shader=Shader.Find("Sprites/Default")??Shader.Find("UI/Default");
                if(!shader)throw new Exception("shader de particules introuvable");
                // Texture d'étincelle : blanc, alpha tiré de la forme étoile.
                float[] star=HudArt.Star();
                const int side=64;
                var tex=new Texture2D(side,side,TextureFormat.RGBA32,true){hideFlags=HideFlags.HideAndDontSave,wrapMode=TextureWrapMode.Clamp};
                var px=new Color32[side*side];
                // Only the fourth float of each group of four from HudArt.Star is read, as alpha,
                // with the array indexed as 64×64 RGBA.
                for(int i=0;i<px.Length;i++)px[i]=new Color32(255,255,255,(byte)(Mathf.Clamp01(star[i*4+3])*255f));
                tex.SetPixels32(px);tex.Apply(true,true);
                var mat=new Material(shader)
                    {hideFlags=HideFlags.HideAndDontSave,mainTexture=tex,renderQueue=3100};
                var go=new GameObject("CreatureCorpsParticules");
                // Kept across scene loads and left inactive while being configured, so nothing
                // plays with default settings.
                UnityEngine.Object.DontDestroyOnLoad(go);go.SetActive(false);
                motes=go.AddComponent<ParticleSystem>();
                motes.Stop(true,ParticleSystemStopBehavior.StopEmittingAndClear);
                var main=motes.main;
                main.playOnAwake=false;main.loop=true;main.simulationSpace=ParticleSystemSimulationSpace.World;
                main.maxParticles=800;
                main.cullingMode=ParticleSystemCullingMode.AlwaysSimulate;
                // Emission and shape are off, so particles come only from explicit Emit calls,
                // which set their own position.
                var emission=motes.emission;emission.enabled=false;
                var shape=motes.shape;shape.enabled=false;
                var col=motes.colorOverLifetime;col.enabled=true;
                var grad=new Gradient();
                grad.SetKeys(new[]{new GradientColorKey(Color.white,0),new GradientColorKey(Color.white,1)},
                    new[]{new GradientAlphaKey(0,0),new GradientAlphaKey(1,0.15f),new GradientAlphaKey(0.7f,0.6f),new GradientAlphaKey(0,1)});
                // Alpha fades in over the first 15% of life and out to zero at the end.
                col.color=grad;
                var size=motes.sizeOverLifetime;size.enabled=true;
                size.size=new ParticleSystem.MinMaxCurve(1f,new AnimationCurve(
                    new Keyframe(0,0.4f),new Keyframe(0.2f,1),new Keyframe(1,0.2f)));
                var vel=motes.limitVelocityOverLifetime;vel.enabled=true;
                // The damped speed limit slows particles, so bursts drift rather than fly.
                vel.dampen=0.06f;vel.limit=new ParticleSystem.MinMaxCurve(0.3f);
                var r=go.GetComponent<ParticleSystemRenderer>();
                r.sharedMaterial=mat;r.renderMode=ParticleSystemRenderMode.Billboard;
                r.shadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.Off;r.receiveShadows=false;
                go.SetActive(true);motes.Play();
                return true;
            }catch(Exception ex){
                // failed stays true, so the warning is logged once and Update returns early on
                // every later frame.
                failed=true;Plugin.Log.LogWarning("Creature : corps a reconstruire indisponible ("+ex.Message+")");
                return false;
            }
        }
    }
}
