/*
 * Draws a promotional Twitch banner and a one-time welcome window with Unity's immediate-mode GUI.
 * Its icons (cursor, heart, logo, disc) are rasterized in code, and a portrait is loaded from an
 * embedded raw RGBA resource. Draw is the entry point and runs on every GUI event: it reads the
 * screen context and level state from game singletons, and opens the welcome modal once per game
 * after three seconds in a level. Otherwise it slides the banner in and out on unscaled time.
 * Styles and textures are built lazily into static fields, and two Harmony prefixes swallow menu
 * button clicks while the modal is open.
 */
using System;
using System.IO;
using HarmonyLib;
using UnityEngine;
namespace NorteRix {
internal static class TwitchPromo {
  internal const string Url="https://www.twitch.tv/demo_streamer";
  /// <summary>
  /// Shared palette; Fade scales each colour's alpha for the slide and fade animations.
  /// </summary>
  static readonly Color Purple=new Color(.569f,.275f,1f), PurpleLight=new Color(.75f,.58f,1f),
    Bg=new Color(.070f,.06f,.10f,.93f), Ink=new Color(.96f,.95f,1f), Muted=new Color(.70f,.68f,.78f);
  const string Shown="twitch.tv/demo_streamer";
  /// <summary>
  /// Seconds. Delay is the quiet time required after a context change. SlideIn and SlideOut are the
  /// animation lengths. WaitingCooldown keeps two waiting-room showings at least 1200 s (20 min)
  /// apart.
  /// </summary>
  const float Delay=4f,SlideIn=.55f,Hold=9f,SlideOut=.6f,WaitingCooldown=1200f;
  /// <summary>
  /// Time at which the current level became active, or -1 outside a level; it drives the
  /// three-second wait before the welcome window.
  /// </summary>
  static float gameSince=-1f;         // depuis le debut de la partie en cours (fenetre)
  /// <summary>
  /// Cursor arrow vertices in a 24-unit square with y growing downward; MakeCursor samples them
  /// with flipped rows.
  /// </summary>
  static readonly Vector2[] Arrow={new Vector2(1.5f,1),new Vector2(1.5f,18),new Vector2(5.6f,14.2f),
    new Vector2(8.6f,21),new Vector2(11.4f,19.8f),new Vector2(8.5f,13.2f),new Vector2(14,13.2f)};
  /// <summary>
  /// Timestamps from Time.unscaledTime, where -1 means unset. lastWaitingShow starts far in the
  /// past so the first waiting-room showing is not held back by the cooldown.
  /// </summary>
  static float welcomeAt=-1f,welcomeCloseAt=-1f,lastWaitingShow=-9999f,contextSince=-1f,shownAt=-1f,wStylesFor=-1f;
  // Logo : contour exterieur + interieur (unites 24x24)
  static readonly Vector2[] GlitchOuter={new Vector2(6,0),new Vector2(1.714f,4.286f),new Vector2(1.714f,19.714f),new Vector2(6.857f,19.714f),
    new Vector2(6.857f,24),new Vector2(11.143f,19.714f),new Vector2(14.571f,19.714f),new Vector2(22.286f,12),new Vector2(22.286f,0)};
  /// <summary>
  /// Inner outline of the logo; MakeLogo paints it white inside GlitchOuter, except for two bar
  /// regions.
  /// </summary>
  static readonly Vector2[] GlitchInner={new Vector2(6.857f,1.714f),new Vector2(20.571f,1.714f),new Vector2(20.571f,11.143f),
    new Vector2(17.143f,14.571f),new Vector2(13.714f,14.571f),new Vector2(10.714f,17.571f),new Vector2(10.714f,14.571f),new Vector2(6.857f,14.571f)};
  /// <summary>
  /// True while the welcome window is up; the Harmony prefixes read it to block menu clicks.
  /// </summary>
  internal static bool ModalOpen;
  /// <summary>
  /// welcomeDone means the window was already shown this game. dontShowAgain mirrors the checkbox
  /// and is reset each time the window opens.
  /// </summary>
  static bool welcomeDone,dontShowAgain;
  /// <summary>
  /// Last CurrentContext value, compared on each call to detect transitions.
  /// </summary>
  static int context;
  static bool closing;
  static float closeAt;
  /// <summary>
  /// Welcome-window styles, rebuilt only when the screen scale changes.
  /// </summary>
  static GUIStyle wTitle,wBody,wBodyLine,wBtn,wBtn2,wSmall,wWarn;
  // Flag pour les tests automatiques : ignorer la fenetre de bienvenue
  internal static void SkipWelcomeForTest() { welcomeDone=true; }
  /// <summary>
  /// A level counts only with an active run, outside the main and lobby menus, with the HUD
  /// started, a player present, a generated level and no blocking screen.
  /// </summary>
  static bool InLevel() {
    if(!RunManager.instance||SemiFunc.IsMainMenu()||SemiFunc.RunIsLobbyMenu()) return false;
    if(!Hud.GameStarted()||!PlayerController.instance) return false;
    var l=LevelGenerator.Instance; if(!l||!l.Generated) return false;
    // Pas pendant un ecran bloquant
    return !Blocked();
  }
  // Libere la souris pendant la fenetre de bienvenue
  internal static void FreeMouse() {
    // Draw calls this on every event while the modal is open, so these short timed overrides keep
    // being renewed.
    if(CursorManager.instance) CursorManager.instance.Unlock(.2f);
    if(InputManager.instance) InputManager.instance.DisableAiming(.1f);
    if(MenuCursor.instance) MenuCursor.instance.OverrideHide(.2f);
    // The OS cursor stays hidden because DrawCursor paints its own.
    Cursor.lockState=CursorLockMode.None; Cursor.visible=false;
  }
  internal static void RestoreCursor() {
    if(MenuCursor.instance) MenuCursor.instance.OverrideHideReset();
  }
  /// <summary>
  /// Draws a 30 px (scaled) cursor, nudged up and left so the arrow tip lands on the mouse
  /// position. The texture is built at 64 px on first use.
  /// </summary>
  internal static void DrawCursor(Vector2 mouse,float s) {
    if(!cursorTex) cursorTex=MakeCursor(64);
    float sz=30*s; GUI.color=Color.white;
    GUI.DrawTexture(new Rect(mouse.x-sz*.06f,mouse.y-sz*.04f,sz,sz),cursorTex);
  }
  // Curseur : fleche blanche, liseré sombre et ombre portee, sur-echantillonnage 4x4
  static Texture2D cursorTex;
  /// <summary>
  /// Each pixel takes 16 subsamples. A sample is body if it lies inside the arrow and more than
  /// stroke (1.3 units) from the outline. It is edge if it lies inside but nearer the outline, or
  /// within 0.25 units outside. It is shadow if the arrow shifted right and down by (1.2, 1.6)
  /// covers it. Grey level is the body share of the total weight, so body is white and edge black.
  /// Example: 8 body and 8 edge samples give wb=.5, we=.5, W=1, a mid-grey with alpha 1.
  /// </summary>
  static Texture2D MakeCursor(int n) {
    var t=new Texture2D(n,n,TextureFormat.RGBA32,true){wrapMode=TextureWrapMode.Clamp,filterMode=FilterMode.Trilinear,hideFlags=HideFlags.HideAndDontSave};
    // cell maps pixels to arrow units: with n=64, each pixel spans 0.375 units.
    var px=new Color32[n*n]; float cell=24f/n, stroke=1.3f;
    for(int y=0;y<n;y++) for(int x=0;x<n;x++) {
      float body=0,edge=0,dark=0;
      for(int j=0;j<4;j++) for(int i=0;i<4;i++) {
        var p=new Vector2((x+(i+.5f)/4)*cell,(n-y-(j+.5f)/4)*cell);
        if(Inside(p,Arrow)&&DistToPoly(p,Arrow)>stroke) body++;
        else if(Inside(p,Arrow)||DistToPoly(p,Arrow)<.25f) edge++;
        else if(Inside(p-new Vector2(1.2f,1.6f),Arrow)) dark++;
      }
      // Shadow samples count at 35 % so the drop shadow stays translucent.
      float nb=16,wb=body/nb,we=edge/nb,wd=dark/nb*.35f,W=wb+we+wd;
      float q=W<=0 ? 0 : wb/W;
      px[y*n+x]= W<=0 ? new Color32(0,0,0,0) : ((Color32)new Color(q,q,q,Mathf.Clamp01(W)));
    }
    // Apply(true,true) generates mipmaps and drops the CPU-side copy, so the texture is no longer
    // readable.
    t.SetPixels32(px); t.Apply(true,true); return t;
  }
  /// <summary>
  /// Returns the smallest distance from p to any edge by projecting p onto each segment with a
  /// clamped parameter. Example: edge (0,0)-(10,0) and p=(4,3) give u=.4, closest point (4,0),
  /// distance 3.
  /// </summary>
  static float DistToPoly(Vector2 p,Vector2[] poly) {
    float best=float.MaxValue;
    // j starts at the last vertex so the closing edge back to vertex 0 is included.
    for(int i=0,j=poly.Length-1;i<poly.Length;j=i++) {
      var a=poly[j]; var ab=poly[i]-a;
      float u=Mathf.Clamp01(Vector2.Dot(p-a,ab)/ab.sqrMagnitude);
      best=Mathf.Min(best,((a+ab*u)-p).magnitude);
    }
    return best;
  }

  // Mini-coeur : double lobe + pointe vers le bas, degrade vert->vert pale
  static Texture2D heart;
  /// <summary>
  /// Uses the implicit heart curve (X²+Y²-1)³-X²Y³ ≤ 0 over a [-1.3,1.3] window nudged by .15.
  /// Alpha is the covered share of 16 subsamples. Samples near (-.45,.55) brighten the colour
  /// toward pale, with the blend capped at 80 %.
  /// </summary>
  static Texture2D MakeHeart(int n) {
    var t=new Texture2D(n,n,TextureFormat.RGBA32,true){wrapMode=TextureWrapMode.Clamp,filterMode=FilterMode.Trilinear,hideFlags=HideFlags.HideAndDontSave};
    var px=new Color32[n*n];
    Color green=new Color(.30f,.80f,.36f), pale=new Color(.55f,.93f,.55f);
    for(int y=0;y<n;y++) for(int x=0;x<n;x++) {
      int inside=0; float hsum=0;
      for(int j=0;j<4;j++) for(int i=0;i<4;i++) {
        float px2=(x+(i+.5f)/4)/n; float py=(y+(j+.5f)/4)/n;
        float X=(px2-.5f)*2.6f, Y=(py-.5f)*2.6f+.15f;
        // Example: at the centre X=0, Y=0, a=-1, so -1 ≤ 0 and the sample counts as inside.
        float a=X*X+Y*Y-1; bool inHeart=a*a*a-X*X*Y*Y*Y<=0;
        if(!inHeart) continue; inside++;
        float d=Mathf.Sqrt((X+.45f)*(X+.45f)+(Y-.55f)*(Y-.55f));   // lueur en haut-gauche
        hsum+=Mathf.Clamp01(1-d/.45f);
      }
      if(inside==0){px[y*n+x]=new Color32(0,0,0,0);continue;}
      var c=Color.Lerp(green,pale,hsum/inside*.8f); c.a=inside/16f;
      px[y*n+x]=(Color32)c;
    }
    t.SetPixels32(px); t.Apply(true,true); return t;
  }
  /// <summary>
  /// The banner is on when the config entry is missing or set to true.
  /// </summary>
  static bool Enabled=>Cfg.PubTwitch==null||Cfg.PubTwitch.Value;
  /// <summary>
  /// 0 covers no run and ordinary play, 1 the main menu, and 2 the waiting room once the HUD has
  /// started.
  /// </summary>
  static int CurrentContext() {
    if(!RunManager.instance) return 0;
    if(SemiFunc.IsMainMenu()) return 1;
    if(Lobby.IsWaitingRoom&&Hud.GameStarted()) return 2;
    return 0;
  }
  // Affichage bloque : tuto, menu debug, intro, ou ecran de chargement opaque
  static bool Blocked() {
    // An active loading screen blocks unless its fade image exists and is almost fully transparent
    // (alpha ≤ 0.01).
    if(TutoPlayer.Playing||DebugMenu.Open||IntroFx.Active) return true;
    var li=LoadingUI.instance;
    if(!li||!li.gameObject.activeInHierarchy) return false;
    return !li.fadeImage||li.fadeImage.color.a>0.01f;
  }
  internal static void Draw() {
    if(!Enabled||Event.current==null) return;
    float now=Time.unscaledTime;
    int ctx=CurrentContext();
    // Any context change restarts the quiet timer, and switching to context 0 cancels a banner
    // already on screen.
    if(ctx!=context) { context=ctx; contextSince=now; if(shownAt>=0&&ctx==0) shownAt=-1; }   // transitions courtes → coupe
    bool inLevel=InLevel();
    // Leaving the level with the modal open closes it and clears welcomeDone, so the window shows
    // again next game.
    if(ModalOpen&&!inLevel) { ModalOpen=false; welcomeDone=false; RestoreCursor(); }           // revenu au menu pendant : pret pour la prochaine partie
    if(inLevel&&(ModalOpen||!welcomeDone)) {
      if(gameSince<0) gameSince=now;
      // The modal opens after 3 s of continuous level time. While it is open, Draw returns here,
      // so the banner never draws over it.
      if(ModalOpen||now-gameSince>=3f) { Welcome(now); if(ModalOpen) { FreeMouse(); return; } }
    }
    if(!inLevel) gameSince=-1;
    if(ctx==1) { shownAt=-1; return; }                                                   // menus : on attend la partie
    if(shownAt<0) {                                                                     // en attente : tout doit etre calme
      // Only context 2 gets past this check, and only after 4 s of unchanged context with nothing
      // blocking.
      if(ctx==0||ctx==1||Blocked()||now-contextSince<Delay) return;
      if(ctx==2&&now-lastWaitingShow<WaitingCooldown) return;                          // cooldown salon
      // Recording lastWaitingShow arms the 20-minute cooldown for the next showing.
      lastWaitingShow=now; shownAt=now; closing=false;
    }
    // A blocking screen mid-display cancels the banner, and the cooldown set at start still
    // applies before it can return.
    if(Blocked()) { shownAt=-1; return; }                                               // on se fait couper : on rebat la cadence
    float t=now-shownAt;
    // 9.55 = SlideIn (.55) plus 9 s on screen; after that the slide-out begins.
    if(!closing&&t>9.55f) { closing=true; closeAt=now; }
    float slide;
    // Slide-out eases as 1-u² and ends after .6 s. Slide-in is an ease-out cubic: at u=.5, slide
    // is 1-.125 = .875.
    if(closing) { float u=(now-closeAt)/SlideOut; if(u>=1) { shownAt=-1; return; } slide=1-u*u; }
    else { float u=Mathf.Clamp01(t/SlideIn); slide=1-(1-u)*(1-u)*(1-u); }
    // Layout scales from a 1080-pixel-tall reference. On a 1440 screen s≈1.333, so the banner is
    // about 627×144.
    float s=Screen.height/1080f; Styles(s); Textures();
    float W=470*s,H=108*s,margin=28*s;
    // slide=0 puts the banner fully off the left edge (-W-20·s); slide=1 puts it at the margin.
    float x=Mathf.Lerp(-W-20*s,margin,slide);
    var r=new Rect(x,Screen.height-H-margin,W,H);
    // Alpha reaches 1 once slide passes about .71, before the slide finishes.
    float alpha=Mathf.Clamp01(slide*1.4f);
    bool menuMode=ctx==1;                                                              // encart cliquable au menu principal
    var mouse=Event.current.mousePosition;
    bool hover=menuMode&&r.Contains(mouse);
    var closeR=new Rect(r.xMax-26*s,r.y+6*s,20*s,20*s);
    if(menuMode&&Event.current.type==EventType.MouseDown&&Event.current.button==0&&!closing) {
      if(closeR.Contains(mouse)) { closing=true; closeAt=now; Event.current.Use(); return; }
      if(r.Contains(mouse)) { Application.OpenURL(Url); closing=true; closeAt=now; Event.current.Use(); return; }
    }
    // Layout is computed on every event, but painting happens only on Repaint.
    if(Event.current.type!=EventType.Repaint) return;                                   // dessin uniquement au Repaint
    var save=GUI.color; float rad=14*s;
    Box(new Rect(r.x+3*s,r.y+5*s,r.width,r.height),new Color(0,0,0,.35f*alpha),0,rad);   // ombre
    Box(r,Fade(Bg,alpha),0,rad);                                                         // fond (bord arrondi)
    Box(r,Fade(hover?PurpleLight:Purple,(hover?.95f:.55f)*alpha),1.5f*s,rad);             // contour (bord arrondi)
    float textStart;
    // photo alignee en bas a gauche (deborde un peu)
    if(avatar) {
      // The portrait is 150 tall against a 108-tall banner, so it overflows the top edge. Its
      // width keeps the image aspect ratio.
      float ph=150*s, pw=ph*avatar.width/avatar.height;
      var pr=new Rect(r.x+12*s,r.yMax-ph-4*s,pw,ph);
      GUI.color=Fade(Color.white,alpha);
      GUI.DrawTexture(pr,avatar);
      textStart=pr.xMax+16*s;
    } else {
      // Without a portrait, a purple disc with the logo on it takes its place.
      float disc=76*s, cy=r.y+(H-disc)/2f;                                              // repli sans photo : pastille
      var dr=new Rect(r.x+16*s,cy,disc,disc);
      GUI.color=Fade(Purple,alpha); GUI.DrawTexture(dr,disc_); GUI.color=Fade(Color.white,alpha);
      GUI.DrawTexture(new Rect(dr.x+disc*.2f,dr.y+disc*.18f,disc*.6f,disc*.64f),logo,ScaleMode.ScaleToFit);
      textStart=dr.xMax+18*s;
    }
    // The text column leaves a 28 px right margin.
    float textW=r.xMax-textStart-28*s;
    GUI.color=Fade(Color.white,alpha);
    GUI.DrawTexture(new Rect(textStart,r.y+15*s,24*s,25*s),logo,ScaleMode.ScaleToFit);
    Label(new Rect(textStart+32*s,r.y+12*s,textW-32*s,30*s),"En live sur Twitch",sName,Fade(Ink,alpha));
    Label(new Rect(textStart,r.y+46*s,textW,24*s),"Le mod te plaît ? Viens me voir !",sBig,Fade(Muted,alpha));
    Label(new Rect(textStart,r.y+74*s,textW,22*s),menuMode?"twitch.tv/demo_streamer  · clic pour ouvrir":Shown,sLink,Fade(hover?Color.white:PurpleLight,alpha));
    if(menuMode) Label(closeR,"×",sX,Fade(closeR.Contains(mouse)?Ink:Muted,alpha));       // fermeture = action
    if(!closing) {                                                                        // liseré de fin = temps restant
      // The progress line shrinks from full to empty over the 9 s after slide-in. Example: at
      // t=5.05, rem=.5.
      float rem=1-Mathf.Clamp01((t-SlideIn)/9f);
      Box(new Rect(r.x+rad,r.yMax-4*s,(r.width-2*rad)*rem,2*s),Fade(Purple,0.7f*alpha),0,0);
    }
    GUI.color=save;
  }
  // Fenetre de bienvenue en partie : bouton Twitch, Fermer, croix ou Echap ferment
  static bool WelcomeEnabled=>Cfg.FenetreTwitch==null||Cfg.FenetreTwitch.Value;
  /// <summary>
  /// The first call opens the window if allowed and sets welcomeDone at once, so it cannot reopen
  /// in the same game. The window fades in over .3 s and fades out over .22 s after CloseWelcome.
  /// At zero fade the modal ends and the cursor override is reset.
  /// </summary>
  static void Welcome(float now) {
    if(!ModalOpen) {
      if(welcomeDone||!WelcomeEnabled) return;
      welcomeDone=true; ModalOpen=true; welcomeAt=now; welcomeCloseAt=-1; dontShowAgain=false;
      Textures();                                             // portraits pour la fenetre (idempotent)
      Plugin.Log.LogInfo($"[Twitch] fenetre de bienvenue ouverte en partie ({SemiFunc.RunIsLobby()}/{(RunManager.instance&&RunManager.instance.levelCurrent? RunManager.instance.levelCurrent.name : "?")}), image {(avatar?"ok":"absente")}");
    }
    var e=Event.current;
    float fade;
    if(welcomeCloseAt>=0) { fade=1-Mathf.Clamp01((now-welcomeCloseAt)/0.22f); if(fade<=0) { ModalOpen=false; RestoreCursor(); return; } }
    else { float u=Mathf.Clamp01((now-welcomeAt)/0.3f); fade=1-(1-u)*(1-u)*(1-u); }
    float s=Screen.height/1080f; Styles(s); Textures(); WelcomeStyles(s);
    // The window grows from 94 % to full size as it fades in.
    float scale=Mathf.Lerp(0.94f,1f,fade);                                // zoom doux a l'ouverture
    float W=900*s*scale,H=540*s*scale;                                    // fenetre centree
    var r=new Rect((Screen.width-W)/2,(Screen.height-H)/2,W,H);
    float ss=s*scale;
    // The portrait is 360 tall at scale with width by aspect ratio. Without an avatar the width is
    // 0, and the text column starts 48 units in.
    float P=360*ss; float pw=avatar? P*avatar.width/avatar.height : 0;
    // The portrait is centred vertically in the top 440 units, above the warning strip at 428.
    var pr=new Rect(r.x+28*ss,r.y+(440*ss-P)/2f,pw,P);                    // photo au-dessus de l'avertissement
    float col=(avatar? pr.xMax+30*ss : r.x+48*ss);
    float cw=r.xMax-col-40*ss;
    // The Twitch button takes 68 % of the column; the close button gets the rest minus a 12-unit
    // gap.
    var btn=new Rect(col,r.y+304*ss,cw*.68f,54*ss);
    var close=new Rect(col+cw*.68f+12*ss,r.y+304*ss,cw-btn.width-12*ss,54*ss);
    var check=new Rect(col,r.y+372*ss,cw,24*ss);
    var xBtn=new Rect(r.xMax-42*ss,r.y+12*ss,30*ss,30*ss);
    var m=e.mousePosition;
    // Input is handled only before the fade-out starts. Any left click is consumed, even outside
    // the controls, so it does not reach the game.
    if(welcomeCloseAt<0) {                                                // gestion souris/clavier
      if(e.type==EventType.MouseDown&&e.button==0) {
        if(btn.Contains(m)) { Application.OpenURL(Url); CloseWelcome(now); }
        else if(close.Contains(m)||xBtn.Contains(m)) CloseWelcome(now);
        else if(check.Contains(m)) dontShowAgain=!dontShowAgain;
        e.Use(); return;
      }
      // Escape closes like the buttons do.
      if(e.type==EventType.KeyDown&&e.keyCode==KeyCode.Escape) { CloseWelcome(now); e.Use(); return; }
    }
    if(e.type!=EventType.Repaint) return;
    float a=fade;                                                         // opacite = fondu d'entree/sortie
    float r12=18*ss;                                                      // rayon doux de la fenetre
    // A full-screen dimmer sits behind the window.
    Box(new Rect(0,0,Screen.width,Screen.height),new Color(0,0,0,.6f*a),0,0);
    Box(new Rect(r.x+4*ss,r.y+8*ss,r.width,r.height),new Color(0,0,0,.45f*a),0,r12);
    Box(r,Fade(new Color(.075f,.065f,.11f,.98f),a),0,r12); Box(r,Fade(Purple,.85f*a),2*ss,r12);
    Box(new Rect(r.x+r12,r.y,r.width-2*r12,4*ss),Fade(Purple,a),0,0);
    if(avatar) { GUI.color=Fade(Color.white,a); GUI.DrawTexture(pr,avatar); }
    Label(new Rect(col,r.y+40*ss,cw,44*ss),"Salut, moi c'est DemoStreamer !",wTitle,Fade(Ink,a));
    // ligne d'intro : "J'ai développé ce petit mod avec" suivi d'un coeur
    var introR=new Rect(col,r.y+94*ss,cw,28*ss);
    Label(introR,"J'ai développé ce petit mod avec",wBodyLine,Fade(Ink,a));
    if(!heart) heart=MakeHeart(64);
    // The heart is placed just after the measured width of the intro text.
    float introW=wBodyLine.CalcSize(new GUIContent("J'ai développé ce petit mod avec")).x;
    float hs=22*ss;
    GUI.color=Fade(Color.white,a);
    GUI.DrawTexture(new Rect(col+introW+7*ss,introR.y+(introR.height-hs)/2+1*ss,hs,hs),heart);
    Label(new Rect(col,r.y+126*ss,cw,130*ss),
      "J'apporterai régulièrement des mises à jour, et j'espère qu'il vous fera passer de bonnes parties entre amis !\n\n"+
      "Si ça te plaît, ça me ferait vraiment plaisir que tu passes me voir en live sur Twitch.",
      wBody,Fade(Muted,a));
    // Hover highlights are suppressed once closing has begun.
    bool hov=btn.Contains(m)&&welcomeCloseAt<0;
    bool hovClose=close.Contains(m)&&welcomeCloseAt<0;
    // bouton Twitch : changement de couleur au survol
    Box(btn,Fade(hov?PurpleLight:Purple,a),0,10*ss);
    var logoBtn=new Rect(btn.x+18*ss,btn.y+(btn.height-26*ss)/2,24*ss,26*ss);
    GUI.color=Fade(Color.white,a);
    GUI.DrawTexture(logoBtn,logoWhite,ScaleMode.ScaleToFit);              // logo Twitch blanc seul
    Label(new Rect(logoBtn.xMax+12*ss,btn.y,btn.xMax-logoBtn.xMax-18*ss,btn.height),"Voir ma chaîne Twitch",wBtn,Fade(Color.white,a));
    // bouton fermer
    Box(close,Fade(new Color(1,1,1,hovClose?.16f:.08f),a),0,10*ss);
    Box(close,Fade(new Color(1,1,1,.25f),a),1*ss,10*ss);
    Label(close,"Fermer",wBtn2,Fade(Ink,a));
    Label(new Rect(col,r.y+268*ss,cw,24*ss),Shown,wSmall,Fade(PurpleLight,a));
    var racy=new Rect(check.x,check.y+4*ss,16*ss,16*ss);
    Box(racy,Fade(new Color(1,1,1,.5f),a),1.5f*ss,3*ss);                  // case
    if(dontShowAgain) Box(new Rect(racy.x+4*ss,racy.y+4*ss,8*ss,8*ss),Fade(Purple,a),0,2*ss);  // coche
    Label(new Rect(racy.xMax+10*ss,check.y,cw-26*ss,check.height),"Ne plus afficher au démarrage",wSmall,Fade(check.Contains(m)?Ink:Muted,a));
    // mention en gras soulignee en bas
    Box(new Rect(r.x+28*ss,r.y+428*ss,r.width-56*ss,1.5f*ss),Fade(new Color(1,.25f,.25f,.45f),a),0,0);
    Label(new Rect(r.x+28*ss,r.y+436*ss,r.width-56*ss,92*ss),"Le mod est parfois instable : je travaille dessus régulièrement pour l'équilibrer et corriger les bugs. N'hésitez pas à suivre les prochaines mises à jour !",wWarn,Fade(new Color(1f,.18f,.18f),a));
    bool hovX=xBtn.Contains(m)&&welcomeCloseAt<0;
    // A fresh 28-unit style copied from sX is built on each repaint for the close cross.
    Label(xBtn,"×",new GUIStyle(sX){fontSize=Mathf.RoundToInt(28*ss)},Fade(hovX?Ink:Muted,a));
    // The replacement cursor disappears as soon as the fade-out starts.
    if(welcomeCloseAt<0) DrawCursor(m,s);                                 // curseur de remplacement
    GUI.color=Color.white;
  }
  /// <summary>
  /// Starts the fade-out. If the box is ticked, it writes false to the config entry that
  /// WelcomeEnabled reads; when that entry is null, nothing is saved.
  /// </summary>
  static void CloseWelcome(float now) { welcomeCloseAt=now; if(dontShowAgain&&Cfg.FenetreTwitch!=null) Cfg.FenetreTwitch.Value=false; }
  /// <summary>
  /// Reuses the font created in Styles, so Styles must run first, as Welcome does. Px enforces a 9
  /// px minimum: at s=.5, Px(15) rounds to 8 and becomes 9.
  /// </summary>
  static void WelcomeStyles(float s) {
    int Px(float v)=>Mathf.Max(9,Mathf.RoundToInt(v*s));
    if(wTitle!=null&&Mathf.Approximately(wStylesFor,s)) return;
    wStylesFor=s;
    var b=new GUIStyle(GUI.skin.label){font=font,alignment=TextAnchor.MiddleLeft,wordWrap=false,clipping=TextClipping.Overflow,richText=false};
    wTitle=new GUIStyle(b){fontSize=Px(30),fontStyle=FontStyle.Bold};
    wBody=new GUIStyle(b){fontSize=Px(19),wordWrap=true,alignment=TextAnchor.UpperLeft};
    wBodyLine=new GUIStyle(b){fontSize=Px(19),fontStyle=FontStyle.Bold};
    wBtn=new GUIStyle(b){fontSize=Px(18),fontStyle=FontStyle.Bold};
    wBtn2=new GUIStyle(b){fontSize=Px(18),alignment=TextAnchor.MiddleCenter};
    wSmall=new GUIStyle(b){fontSize=Px(15)};
    wWarn=new GUIStyle(b){fontSize=Px(23),fontStyle=FontStyle.Bold,wordWrap=true,alignment=TextAnchor.MiddleCenter};
  }
  // Rectangle plein ou contour, coins arrondis
  static void Box(Rect r,Color c,float border,float radius) {
    // Uses the DrawTexture overload with tint, border width and corner radius; a border of 0 fills
    // the rect.
    GUI.color=Color.white; GUI.DrawTexture(r,Texture2D.whiteTexture,ScaleMode.StretchToFill,true,0,c,border,radius);
  }
  static Color Fade(Color c,float a)=> new Color(c.r,c.g,c.b,c.a*a);
  /// <summary>
  /// Sets textColor on the shared style itself, so each call overrides the previous colour.
  /// </summary>
  static void Label(Rect r,string t,GUIStyle st,Color c) { GUI.color=Color.white; st.normal.textColor=c; GUI.Label(r,t,st); }
  static bool texturesTried;
  static Texture2D disc_,logo,logoWhite,avatar;
  /// <summary>
  /// The flag is set before building, so every texture is made at most once. A null avatar stays
  /// null with no retry.
  /// </summary>
  static void Textures() {
    if(texturesTried) return; texturesTried=true;
    logo=MakeLogo(96,false);
    logoWhite=MakeLogo(96,true);
    disc_=MakeDisc(128);
    avatar=LoadAvatar();
  }

  /// <summary>
  /// The resource holds two Int32 values (width, height) followed by RGBA bytes. The length must
  /// match exactly: 100×150 needs 8+60000 bytes. A missing, short or mismatched resource returns
  /// null, and exceptions are logged.
  /// </summary>
  static Texture2D LoadAvatar() {
    try {
      using var s=typeof(TwitchPromo).Assembly.GetManifestResourceStream("NorteRix.twitch_avatar.rgba");
      if(s==null) return null;                              // ressource absente
      using var ms=new MemoryStream(); s.CopyTo(ms); byte[] b=ms.ToArray();
      if(b.Length<8) return null;
      int w=BitConverter.ToInt32(b,0), h=BitConverter.ToInt32(b,4);
      if(w<=0||h<=0||8+w*h*4!=b.Length) return null;
      var px=new Color32[w*h];
      // Bytes fill pixels in order, and SetPixels32 puts the first row at the bottom of the
      // texture.
      for(int i=0,p=8;i<px.Length;i++,p+=4) px[i]=new Color32(b[p],b[p+1],b[p+2],b[p+3]);
      var t=new Texture2D(w,h,TextureFormat.RGBA32,true){wrapMode=TextureWrapMode.Clamp,filterMode=FilterMode.Trilinear,anisoLevel=2,
        hideFlags=HideFlags.HideAndDontSave};
      t.SetPixels32(px); t.Apply(true,true); return t;
    } catch(Exception ex) { Plugin.Log.LogWarning("[Twitch] photo illisible : "+ex.Message); return null; }
  }
  // Pastille : disque blanc anti-aliase, teinte au dessin
  static Texture2D MakeDisc(int n) {
    var t=new Texture2D(n,n,TextureFormat.RGBA32,true){wrapMode=TextureWrapMode.Clamp,filterMode=FilterMode.Trilinear,hideFlags=HideFlags.HideAndDontSave};
    // Alpha ramps over about one pixel at the rim. With n=128, c=63.5 and rad=63, a pixel at
    // distance 63 gets alpha .5.
    var px=new Color32[n*n]; float c=(n-1)/2f, rad=n/2f-1;
    for(int y=0;y<n;y++) for(int x=0;x<n;x++) {
      float d=Mathf.Sqrt((x-c)*(x-c)+(y-c)*(y-c));
      float a=Mathf.Clamp01(rad-d+0.5f);
      px[y*n+x]=new Color32(255,255,255,(byte)(255*a));
    }
    t.SetPixels32(px); t.Apply(true,true); return t;
  }
  // Logo : bulle violette, interieur blanc perce de deux barres violettes
  // mono=true : silhouette blanche, interieur evide (barres comprises dans la silhouette)
  static Texture2D MakeLogo(int n,bool mono) {
    var t=new Texture2D(n,n,TextureFormat.RGBA32,true){wrapMode=TextureWrapMode.Clamp,filterMode=FilterMode.Trilinear,hideFlags=HideFlags.HideAndDontSave};
    var px=new Color32[n*n];
    // dx centres the outer span 1.714..22.286 in 24 units: (24-20.572)/2-1.714 = 0.
    float u0=1.714f,u1=22.286f,usize=24f;                 // centrage horizontal
    float dx=((usize-(u1-u0))/2-u0);
    const int SV=4;                                     // sur-echantillonnage 4x4 (anti-aliasing des bords)
    for(int y=0;y<n;y++) for(int x=0;x<n;x++) {
      float sr=0,sg=0,sb=0; int hit=0;
      for(int j=0;j<SV;j++) for(int i=0;i<SV;i++) {
        float ux=(x+(i+.5f)/SV)/n*usize-dx;
        // Rows are flipped, so logo units grow downward from the top of the texture.
        float uy=(1-(y+(j+.5f)/SV)/n)*usize;
        var p=new Vector2(ux,uy);
        if(Inside(p,GlitchOuter)) {
          // Two rectangular bands inside the inner shape are excluded from it, so they keep the
          // outer colour (purple, or solid in mono).
          bool navy=((ux>=11.571f&&ux<=13.286f)||(ux>=16.286f&&ux<=18f))&&uy>=4.714f&&uy<=9.857f;
          bool inner=Inside(p,GlitchInner)&&!navy;
          // In mono, inner samples are skipped, leaving a hole. The colour is averaged over the
          // hits and alpha is the covered share.
          if(!(mono&&inner)) { var col=mono? Color.white : (inner? Color.white : Purple); sr+=col.r; sg+=col.g; sb+=col.b; hit++; }
        }
      }
      if(hit==0) px[y*n+x]=new Color32(0,0,0,0);
      else px[y*n+x]=(Color32)new Color(sr/hit,sg/hit,sb/hit,hit/(float)(SV*SV));
    }
    t.SetPixels32(px); t.Apply(true,true); return t;
  }
  // Point dans polygone (ray-casting)
  static bool Inside(Vector2 p,Vector2[] poly) {
    // Even-odd ray casting: each edge crossed by a rightward horizontal ray from p flips the
    // result. Points exactly on an edge may land either way.
    bool inside=false;
    for(int i=0,j=poly.Length-1;i<poly.Length;j=i++) {
      if((poly[i].y>p.y)!=(poly[j].y>p.y)&&p.x<(poly[j].x-poly[i].x)*(p.y-poly[i].y)/(poly[j].y-poly[i].y)+poly[i].x) inside=!inside;
    }
    return inside;
  }
  static Font font;
  static GUIStyle sName,sBig,sLink,sX;
  static float stylesFor=-1;
  /// <summary>
  /// Builds the banner styles, cached per scale. The font is created once at size 20 from the first
  /// available font in the OS list; if creation throws, font stays null and the styles use the
  /// skin's default font.
  /// </summary>
  static void Styles(float s) {
    int Px(float v)=>Mathf.Max(9,Mathf.RoundToInt(v*s));
    if(sName!=null&&Mathf.Approximately(stylesFor,s)) return;
    stylesFor=s;
    if(!font) { try { font=Font.CreateDynamicFontFromOSFont(new[]{"Segoe UI","Bahnschrift","Arial"},20); } catch { font=null; } }
    var b=new GUIStyle(GUI.skin.label){font=font,alignment=TextAnchor.MiddleLeft,wordWrap=false,clipping=TextClipping.Overflow};
    sName=new GUIStyle(b){fontSize=Px(21),fontStyle=FontStyle.Bold};
    sBig=new GUIStyle(b){fontSize=Px(16)};
    sLink=new GUIStyle(b){fontSize=Px(16),fontStyle=FontStyle.Bold};
    sX=new GUIStyle(b){fontSize=Px(20),alignment=TextAnchor.MiddleCenter};
  }
}
/// <summary>
/// These prefixes return false to skip MenuButton click handling while the welcome modal or either
/// of the other two blocking screens is open.
/// </summary>
[HarmonyPatch(typeof(MenuButton),"ButtonClicked")]
static class P_BlockMenuClick { static bool Prefix()=>!TwitchPromo.ModalOpen&&!ModMenu.Blocking&&!LobbyScreen.Blocking;}
[HarmonyPatch(typeof(MenuButton),"OnPointerClick")]
static class P_BlockMenuPointer { static bool Prefix()=>!TwitchPromo.ModalOpen&&!ModMenu.Blocking&&!LobbyScreen.Blocking;}   // pas d'autre action pendant les fenetres ouvertes
}
