/*
 * Paints a growing volumetric mushroom cloud for qualifying blasts over Kerbin into two cloud
 * layers, the cap and the stem, through a cloud painter bridge, then fades and erases it. Start
 * reads the PLUTO_CLOUDS config and, in flight only, subscribes to detonations. OnDetonated finds
 * the layers, opens one painter per layer and queues a Mushroom. Update ages every queued mushroom
 * and hands at most one due mushroom per frame to Paint, which paints coverage and cloud type and
 * finally removes it. Restore clears the queue, tint and painters when the last one ends or the
 * scene changes, and two helper classes report paint placement and detect whether the cloud mod
 * can draw the mushroom at all.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ProjectEeloo;
using UnityEngine;

namespace ProjectEelooClouds {
  [KSPAddon (KSPAddon.Startup.AllGameScenes, false)]
  public sealed class EelooVolumetricMushroom : MonoBehaviour {
    /// <summary>
    /// Per-blast state. Age counts seconds since the mushroom was queued, Appear is when painting
    /// may start, NextPaint counts down to the next paint, and SincePaint feeds the fade.
    /// RepaintUntil and ForceType are set by another mushroom's fade so this one redraws over what
    /// that fade erases.
    /// </summary>
    sealed class Mushroom {
      internal EelooBlastInfo Blast;
      internal float Appear;
      internal int Checks;
      internal float Age, NextPaint, SincePaint, RepaintUntil;
      internal bool ForceType;
    }

    /// <summary>
    /// Per-layer state shared by every mushroom. Sphere is the layer's shell radius from the
    /// bridge. TypeByte is the last type value painted, scaled to 0-255; -1 means nothing has been
    /// painted yet, so the next PaintType call never matches it.
    /// </summary>
    sealed class Part {
      internal string Name;
      internal object Layer;
      internal Renderer Renderer;
      internal object Painter;
      internal double Sphere;
      internal float TypeRadius;
      internal int TypeByte = -1;
    }

    // The mod's cloud layers: the cap is "Pluto-mushroom", and the shaft (the
    // stem) is a second cloud "Pluto-mushroom-stem". This module paints them.
    internal const string LayerName = "Pluto-mushroom", StemLayerName = "Pluto-mushroom-stem";

    internal static bool IsMushroomLayer (string name) {
      return name == LayerName || name == StemLayerName;
    }

    const string BodyName = "Kerbin";
    /// <summary>
    /// Painting starts Lead seconds before handover. Growth runs from age 7 to 47 s (GrowStart to
    /// GrowStart + GrowTime).
    /// </summary>
    const float Lead = 4f, GrowStart = 7f;
    const float GrowTime = 40f;
    const float FadeStart = 100f, End = 180f;
    /// <summary>
    /// Between Settled and FadeStart a mushroom is no longer repainted unless it is inside a repair
    /// window of Repair seconds.
    /// </summary>
    const float Settled = 53f;
    const string TintProperty = "cloudColor";
    const float Repair = 6f;

    /// <summary>
    /// Repaint gap by age: 10 s gives 0.2 s, 20 s gives 0.3 s, and 40 s gives 0.5 s.
    /// </summary>
    static float IntervalAt (float age) {
      return age < 12f ? 0.2f : age < 35f ? 0.3f : 0.5f;
    }

    static readonly Color TintHot   = new Color (0.9f,  0.66f, 0.46f);
    static readonly Color TintDusty = new Color (0.7f,  0.6f,  0.53f);
    static readonly Color TintPale  = new Color (0.8f,  0.77f, 0.75f);

    CloudPainterBridge bridge;
    readonly List<Mushroom> mushrooms = new List<Mushroom> ();
    readonly Part cap = new Part { Name = LayerName };
    readonly Part stem = new Part { Name = StemLayerName };
    float nextSearch;

    readonly List<Material> tinted = new List<Material> ();
    readonly List<Color> originalTints = new List<Color> ();
    /// <summary>
    /// tintReported stops any further material search once the layers were found to have no tint
    /// property.
    /// </summary>
    bool tintWanted = true, tintReported;
    float nextTint;

    // The view's speed over the ground from one frame to the next, the number
    // the placement check reports.
    Vector3 lastEye;
    bool eyeSeen;
    float eyeSpeed = -1f;

    /// <summary>
    /// Each PLUTO_CLOUDS node can override the values of earlier nodes. volumetricMushroom is read
    /// only while enabled is still true.
    /// </summary>
    void Start () {
      var enabled = true;
      foreach (ConfigNode node in GameDatabase.Instance.GetConfigNodes ("PLUTO_CLOUDS")) {
        node.TryGetValue ("enabled", ref enabled);
        if (enabled) node.TryGetValue ("volumetricMushroom", ref enabled);
        node.TryGetValue ("mushroomTint", ref tintWanted);
      }
      if (!EelooTrueVolumetrics.CanGrowMushroom) {
        Destroy (gameObject);
        return;
      }
      bridge = CloudPainterBridge.Create ();
      // Outside flight, or without a bridge, nothing is subscribed, so no mushroom is ever queued.
      if (bridge == null || !enabled || !HighLogic.LoadedSceneIsFlight) return;
      EelooBlastEvents.Detonated += OnDetonated;
      GameEvents.onGameSceneLoadRequested.Add (OnSceneChange);
    }

    /// <summary>
    /// Matches the body's layers by name; layers with any other name are skipped. If two layers
    /// share a name, the last one found is kept.
    /// </summary>
    bool FindLayers () {
      if (cap.Renderer != null && stem.Renderer != null) return true;
      foreach (object layer in bridge.LayersOf (BodyName)) {
        string name = bridge.NameOf (layer);
        Part part = name == cap.Name ? cap : name == stem.Name ? stem : null;
        if (part == null) continue;
        part.Layer = layer;
        part.Renderer = bridge.RendererOf (layer);
      }
      return cap.Renderer != null && stem.Renderer != null;
    }

    // The shell a painter covers is the cloud layer's own. If there is no layer
    // to take it from, there is no painter either.
    bool Open (Part part) {
      double unused;
      if (!bridge.TryGetShell (part.Layer, out part.Sphere, out unused)) return false;
      part.Painter = bridge.Open (BodyName, part.Layer);
      if (part.Painter == null) return false;
      if (!bridge.HasTypeMap (part.Painter)) {
        bridge.Close (part.Painter);
        part.Painter = null;
        return false;
      }
      part.TypeByte = -1;
      part.TypeRadius = 0f;
      return true;
    }

    /// <summary>
    /// Bursts on other bodies, or bursts whose sizes EelooCloudScale rejects, are left to the usual
    /// cloud, and the log gives each condition with its values.
    /// </summary>
    void OnDetonated (EelooBlastInfo blast) {
      if (blast.Body.name != BodyName ||
        !EelooCloudScale.Fits (blast.CloudTop, blast.GroundAltitude, blast.Airburst)) {
        Debug.Log (string.Format ("[ProjectPlutoClouds] Using the usual cloud for this burst: it needs {0} (this is ", BodyName) +
          string.Format ("{0}), ground up to {1:0} m (here {2:0} m), ", blast.Body.name, EelooCloudScale.HighestGroundM, blast.GroundAltitude) +
          string.Format ("a burst near the ground (airburst {0:0.00}, limit {1:0.00}) ", blast.Airburst, EelooCloudScale.MaxAirburst) +
          string.Format ("and a tall enough cloud (top {0:0} m).", blast.CloudTop));
        return;
      }
      if (!FindLayers ()) {
        Debug.Log ("[ProjectPlutoClouds] The mushroom cloud layers are not loaded; using the usual cloud.");
        return;
      }
      // Painters are opened once and shared by all mushrooms. Checking cap alone is enough because
      // both are opened together, and CloseBoth clears both if either fails.
      if (cap.Painter == null && (!Open (cap) || !Open (stem))) {
        Debug.Log ("[ProjectPlutoClouds] The mushroom cloud layers cannot be painted; using the usual cloud.");
        CloseBoth ();
        return;
      }
      var growth = EelooCloudScale.FitGrowth (blast.CapRadiusStart, blast.CapRadiusEnd);
      var handover = (float)EelooCloudScale.AgeAtGrowth (
        growth, GrowStart, GrowTime);
      // Painting starts Lead (4 s) before the handover age, so the volumetric cloud is already
      // forming when it takes over.
      blast.HandoverAge = handover;
      mushrooms.Add (new Mushroom { Blast = blast, Appear = handover - Lead });
      blast.MushroomReplaced = true;
      Debug.Log ("[ProjectPlutoClouds] Growing a volumetric mushroom cloud; it takes over at " + handover.ToString ("0") + " s.");
    }

    void Update () {
      // A zero frame time, such as while paused, skips all ageing and painting.
      if (mushrooms.Count == 0 || Time.deltaTime <= 0f) return;
      TrackView (mushrooms[0].Blast.Body);

      Mushroom next = null;
      var oldest = float.MaxValue;
      foreach (Mushroom mushroom in mushrooms) {
        mushroom.Age += Time.deltaTime;
        // oldest ends up holding the smallest age among the mushrooms, and that is what the tint
        // follows.
        oldest = Mathf.Min (oldest, mushroom.Age);
        mushroom.NextPaint -= Time.deltaTime;
        mushroom.SincePaint += Time.deltaTime;
        // Settled mushrooms outside a repair window are skipped. Their SincePaint is zeroed so the
        // idle time is not counted as fade time later.
        if (mushroom.Age > Settled && mushroom.Age < FadeStart
          && mushroom.Age > mushroom.RepaintUntil) {
          mushroom.SincePaint = 0f;
          continue;
        }
        if (mushroom.Age < mushroom.Appear || mushroom.NextPaint > 0f) continue;
        // Picks the most overdue mushroom, the one with the lowest NextPaint, so each frame paints
        // at most one.
        if (next == null || mushroom.NextPaint < next.NextPaint) next = mushroom;
      }

      nextTint -= Time.deltaTime;
      if (nextTint <= 0f) {
        // The tint is refreshed every 0.5 s rather than every frame.
        nextTint = 0.5f;
        UpdateTint (oldest);
      }

      if (next != null) {
        try {
          Paint (next);
        } catch (Exception e) {
          Debug.LogWarning ("[ProjectPlutoClouds] Could not paint the mushroom cloud: " + e);
          // A mushroom that throws is dropped and its blast flag is cleared rather than retried
          // every frame.
          next.Blast.MushroomReplaced = false;
          mushrooms.Remove (next);
        }
        // Once the queue is empty, whether through End in Paint or through a failure, the painters
        // and tint are released; the next blast reopens them.
        if (mushrooms.Count == 0) Restore ();
      }
    }

    // One frame's difference measured over the ground, divided by its length.
    void TrackView (CelestialBody body) {
      // The camera position is taken in the body's own frame. For example, 5 m moved in a 0.02 s
      // frame gives 250 m/s.
      var view = FlightCamera.fetch != null ? FlightCamera.fetch.mainCamera : null;
      if (view == null || body == null) return;
      var point = body.transform.InverseTransformPoint (view.transform.position);
      if (eyeSeen) eyeSpeed = (point - lastEye).magnitude / Time.deltaTime;
      lastEye = point;
      eyeSeen = true;
    }

    /// <summary>
    /// The cap and stem points sit on each layer's shell, at the altitude Sphere minus the body
    /// radius, above the blast's latitude and longitude.
    /// </summary>
    void Paint (Mushroom mushroom) {
      var blast = mushroom.Blast;
      var age = mushroom.Age;
      // The gaps between paints differ, so the fade is scaled by the time since the last one.
      var since = Mathf.Min (mushroom.SincePaint, 2f);
      // SincePaint is capped at 2 s so a long gap cannot erase everything in one paint.
      mushroom.NextPaint = IntervalAt (age);
      mushroom.SincePaint = 0f;

      // Example: at age 27 s, (27 - 7) / 40 = 0.5, and SmoothStep gives a growth of 0.5.
      var growth = Mathf.SmoothStep (0f, 1f, Mathf.Clamp01 (
        (age - GrowStart) / GrowTime));
      var capRadius = (float)EelooCloudScale.CapBrushRadius (
        blast.CapRadiusStart, blast.CapRadiusEnd, growth);
      var stemRadius = (float)EelooCloudScale.StemRadius (growth);
      var capPoint = blast.Body.GetWorldSurfacePosition (
        blast.Latitude, blast.Longitude, cap.Sphere - blast.Body.Radius);
      var stemPoint = blast.Body.GetWorldSurfacePosition (
        blast.Latitude, blast.Longitude, stem.Sphere - blast.Body.Radius);

      // While this mushroom fades, every other mushroom gets a 6 s repair window and a forced type
      // repaint, so the area this erase touches is redrawn.
      if (age >= FadeStart) {
        foreach (Mushroom other in mushrooms) {
          if (other == mushroom) continue;
          other.RepaintUntil = other.Age + Repair;
          other.ForceType = true;
        }
      }
      // At End the area is cleared at 1.6 times the cap radius with a full last argument, and the
      // mushroom leaves the queue.
      if (age >= End) {
        bridge.Paint (cap.Painter, capPoint, cap.Sphere, capRadius * 1.6f, 0f, 1f);
        bridge.Paint (stem.Painter, stemPoint, stem.Sphere, capRadius * 1.6f, 0f, 1f);
        mushrooms.Remove (mushroom);
      } else if (age >= FadeStart) {
        // The erase per paint is scaled by elapsed time, so the fade rate does not depend on the
        // paint interval. For example, a 0.5 s gap gives 1 - exp(-0.01875) ≈ 0.019; over 80 s
        // about exp(-3) ≈ 5% would remain.
        var erase = 1f - Mathf.Exp (-since * 3f / 80f);
        bridge.Paint (cap.Painter, capPoint, cap.Sphere, capRadius * 1.4f, 0f, erase);
        bridge.Paint (stem.Painter, stemPoint, stem.Sphere, capRadius * 1.4f, 0f, erase);
      } else {
        // caught ramps from 0 to 1 over the 6 s after Appear. At Appear + 3 s it is 0.5, so the
        // cap is painted at 0.45.
        var caught = Mathf.SmoothStep (0f, 1f, Mathf.Clamp01 (
          (age - mushroom.Appear) / 6f));
        double capTop, capRadiusNow, capDepth;
        EelooCloudScale.Cap (
          growth, blast.CloudTopStart, blast.CapRadiusStart,
          blast.CloudTop, blast.CapRadiusEnd,
          out capTop, out capRadiusNow, out capDepth);
        // The cloud types, from the mushroom's own sizes and heights at this instant.
        var capType = (float)EelooCloudScale.TypeFor (
          blast.Altitude + capTop, EelooCloudScale.CapLowTopM, EelooCloudScale.CapHighTopM);
        // The stem's type is taken at a height 0.88 of the cap depth below the cap top.
        var stemType = (float)EelooCloudScale.TypeFor (
          blast.Altitude + capTop - 0.88 * capDepth,
          EelooCloudScale.StemShortTopM, EelooCloudScale.StemTallTopM);
        // The flag is read before it is cleared so that both type paints in this call see it.
        var force = mushroom.ForceType;
        PaintType (stem, stemPoint, stemRadius * 1.3f, stemType, force);
        PaintType (cap, capPoint, capRadius * 1.5f, capType, force);
        mushroom.ForceType = false;
        bridge.Paint (cap.Painter, capPoint, cap.Sphere, capRadius, 0.9f * caught, 1f);
        bridge.Paint (stem.Painter, stemPoint, stem.Sphere, stemRadius, caught, 1f);
      }
      // Both painters are shown after every paint, including the final erase.
      bridge.Show (cap.Painter);
      bridge.Show (stem.Painter);

      // Measured twice, in the view it was aimed in: how far the paint is from
      // the blast, in the map and in metres on the ground, the speed over the
      // ground, and how fast Krakensbane moves the game's frame.
      if (mushrooms.Count == 1 && age < FadeStart && mushroom.Checks < 2 &&
        age >= (mushroom.Checks == 0 ? mushroom.Appear + Lead / 2f : blast.HandoverAge + 8f)) {
        // Checks only counts up, so each mushroom logs at most twice: first at Appear + 2 s (Lead
        // / 2), then at handover + 8 s, and only while it is the sole mushroom and not yet fading.
        mushroom.Checks++;
        Debug.Log ("[ProjectPlutoClouds] Placement check at " + age.ToString ("0") + " s: " +
          EelooPlacementCheck.Describe (bridge, cap.Layer, cap.Painter, blast, capPoint, eyeSpeed));
      }
    }

    // The type is repainted only when its value changes, its radius has grown
    // by more than a step, or it is forced.
    void PaintType (Part part, Vector3d point, float radius, float value, bool force) {
      // Rounds to the nearest byte; for example, 0.5 gives 128. The type is skipped unless the
      // byte changes, the radius moves by more than 230, or force is set.
      var value255 = (int)(value * 255f + 0.5f);
      if (!force && value255 == part.TypeByte &&
        Mathf.Abs (radius - part.TypeRadius) <= 230f) return;
      bridge.PaintType (part.Painter, point, part.Sphere, radius, value);
      bridge.ShowType (part.Painter);
      part.TypeByte = value255;
      part.TypeRadius = radius;
    }

    // The cloud's tint, going from hot to dusty to pale as it ages.
    void UpdateTint (float age) {
      if (!tintWanted) return;
      // Materials are gathered lazily on the first tint. After a search finds none, no further
      // search is made.
      if (tinted.Count == 0 && (tintReported || !GatherTintMaterials ())) return;

      // SmoothStep clamps its input. At age 35 s, first is 1 and second is 0, giving the dusty
      // tint. At age 90 s, second is 0.5, halfway from dusty to pale.
      var first = Mathf.SmoothStep (0f, 1f, age / 35f);
      var second = Mathf.SmoothStep (0f, 1f, (age - 45f) / 90f);
      Color target = Color.Lerp (Color.Lerp (TintHot, TintDusty, first), TintPale, second);
      for (var i = 0; i < tinted.Count; i++) {
        if (tinted[i] == null) continue;
        target.a = originalTints[i].a;   // keep the material's own opacity
        tinted[i].SetColor (TintProperty, target);
      }
    }

    /// <summary>
    /// Layers may share materials, so duplicates are skipped. originalTints stays index-aligned
    /// with tinted, which UpdateTint and ResetTint rely on.
    /// </summary>
    bool GatherTintMaterials () {
      foreach (var part in new[] { cap, stem }) {
        if (part.Layer == null) continue;
        foreach (Material material in bridge.MaterialsOf (part.Layer)) {
          if (material == null || !material.HasProperty (TintProperty) || tinted.Contains (material)) continue;
          tinted.Add (material);
          originalTints.Add (material.GetColor (TintProperty));
        }
      }
      if (tinted.Count == 0 && !tintReported) {
        tintReported = true;
        Debug.Log ("[ProjectPlutoClouds] The cloud layers' materials have no " + TintProperty +
          "; the mushroom keeps the colour from its config.");
      }
      return tinted.Count > 0;
    }

    /// <summary>
    /// Puts back each material's original colour and forgets the materials, so the next blast
    /// gathers them again.
    /// </summary>
    void ResetTint () {
      for (var i = 0; i < tinted.Count; i++) {
        if (tinted[i] != null) tinted[i].SetColor (TintProperty, originalTints[i]);
      }
      tinted.Clear ();
      originalTints.Clear ();
    }

    void LateUpdate () {
      // Runs only while no mushroom is active, so the layers are hidden only between blasts.
      if (bridge == null || mushrooms.Count > 0) return;
      // The layers may appear later, so they are searched for every 2 s rather
      // than every frame.
      if (cap.Renderer == null || stem.Renderer == null) {
        // Unscaled time keeps the 2 s search going while the game is paused.
        nextSearch -= Time.unscaledDeltaTime;
        if (nextSearch > 0f) return;
        nextSearch = 2f;
        if (!FindLayers ()) return;
      }
      // The cap and stem cloud layers stay hidden while no mushroom is growing.
      cap.Renderer.enabled = false;
      stem.Renderer.enabled = false;
    }

    void OnSceneChange (GameScenes scene) {
      Restore ();
    }

    void OnDestroy () {
      // Removing handlers that were never added is harmless, so this needs no check of what Start
      // did.
      EelooBlastEvents.Detonated -= OnDetonated;
      GameEvents.onGameSceneLoadRequested.Remove (OnSceneChange);
      Restore ();
    }

    void CloseBoth () {
      foreach (var part in new[] { cap, stem }) {
        if (part.Painter != null) bridge.Close (part.Painter);
        part.Painter = null;
      }
    }

    void Restore () {
      mushrooms.Clear ();
      // View tracking restarts so that no speed is computed across a scene change.
      eyeSeen = false;
      eyeSpeed = -1f;
      ResetTint ();
      if (bridge != null) CloseBoth ();
    }
  }

  // How far the paint landed from the blast, in the map and on the ground.
  internal static class EelooPlacementCheck {
    /// <summary>
    /// Side length in pixels of the square block read from the map.
    /// </summary>
    const int Window = 24;

    /// <summary>
    /// wanted is the blast's surface direction in map space, and actual is the aimed point's
    /// direction. Their chord times the body radius approximates the miss in metres for small
    /// angles. Any exception is returned as text so the log call never throws.
    /// </summary>
    internal static string Describe (CloudPainterBridge bridge, object layer, object painter,
      EelooBlastInfo blast, Vector3d aimedAt, float viewSpeed) {
      try {
        var speed = string.Format ("view moving {0:0} m/s over the ground, ", viewSpeed) +
          string.Format ("game frame moving {0:0} m/s", Krakensbane.GetFrameVelocity ().magnitude);
        Matrix4x4 toMap;
        if (!bridge.TryGetMapMatrix (layer, out toMap)) return "the cloud mod gives no map matrix; " + speed;
        var body = blast.Body;
        var wanted = toMap.MultiplyVector (body.GetSurfaceNVector (
          blast.Latitude, blast.Longitude)).normalized;
        var actual = toMap.MultiplyPoint (aimedAt).normalized;
        var miss = (actual - wanted).magnitude * body.Radius;
        var read = bridge.ShownCoverage (painter);
        var placed = read == null ? "the map cannot be read" : Centre (read, wanted, body.Radius);
        return string.Format ("aimed {0:0} m from the blast; {1}; {2}", miss, placed, speed);
      } catch (Exception e) {
        return "failed: " + e.Message;
      }
    }

    // The weighted centre of the red channel, 0-255, in a 24x24 block around
    // where the blast should be on the map.
    static string Centre (RenderTexture map, Vector3 wanted, double radius) {
      // Example for u: a direction of (1, 0, 0) gives atan2(1, 0) = π/2, so u = 0.75. For v, y = 1
      // gives 0 and y = 0 gives 0.5.
      if (map.width < Window || map.height < Window) return "the map is too small to read";
      var u = 0.5 + Math.Atan2 (wanted.x, wanted.z) / (2.0 * Math.PI);
      var v = Math.Acos (Mathf.Clamp (wanted.y, -1f, 1f)) / Math.PI;
      // Once as laid out, once flipped, and the first with paint is reported
      // with which it was.
      for (var pass = 0; pass < 2; pass++) {
        var x = u * map.width;
        var y = (pass == 0 ? v : 1.0 - v) * map.height;
        // The block is clamped to stay inside the map, so near an edge it shifts inward rather
        // than wrapping.
        var left = Mathf.Clamp ((int)x - Window / 2, 0, map.width - Window);
        var top = Mathf.Clamp ((int)y - Window / 2, 0, map.height - Window);
        var pixels = Read (map, left, top);
        double sum = 0, sumX = 0, sumY = 0;
        for (var i = 0; i < Window; i++) {
          for (var j = 0; j < Window; j++) {
            // Each pixel's red value weights its centre, which is why 0.5 is added to its column
            // and row.
            var p = pixels[i * Window + j].r;
            sum += p; sumX += p * (left + j + 0.5); sumY += p * (top + i + 0.5);
          }
        }
        // An unpainted block gives no centre, so the next pass tries the flipped row.
        if (sum <= 0d) continue;
        double dx = sumX / sum - x, dy = sumY / sum - y;
        // A column spans less ground away from the equator, hence the sine of the colatitude.
        // Example: with a radius of 600000 on a 2048-wide map, one cell at the equator is about
        // 1841 m east.
        var metresEast = dx * 2.0 * Math.PI * radius * Math.Sin (v * Math.PI) / map.width;
        var metresNorth = dy * Math.PI * radius / map.height;
        return string.Format ("paint centred {0:0} m from it ",
          Math.Sqrt (metresEast * metresEast + metresNorth * metresNorth)) +
          string.Format ("({0:0.0}, {1:0.0} cells{2}, ", dx, dy,
          pass == 1 ? ", read upside down" : string.Empty) +
          string.Format ("map {0}x{1})", map.width, map.height);
      }
      return "no paint found around the blast";
    }

    static Color32[] Read (RenderTexture map, int left, int top) {
      // The active render texture is swapped for the read and restored in finally, and the
      // temporary texture is destroyed, even if the read throws.
      var previous = RenderTexture.active;
      var copy = new Texture2D (Window, Window, TextureFormat.ARGB32, false);
      try {
        RenderTexture.active = map;
        copy.ReadPixels (new Rect (left, top, Window, Window), 0, 0);
        return copy.GetPixels32 ();
      } finally {
        RenderTexture.active = previous;
        UnityEngine.Object.Destroy (copy);
      }
    }
  }

  // Whether a volumetric cloud mod with a usable cloud painter is there, and
  // whether its layers can draw the mushroom cloud.
  public static class EelooTrueVolumetrics {
    const string Tag = "PlutoTrueVolumetrics";
    const string OlderTag = "PlutoTrueVolumetricsLegacy";

    /// <summary>
    /// Cached after the first check for the rest of the session.
    /// </summary>
    static bool checkedOnce, painter, mushroom, v5;

    internal static bool CanPush {
      get { Check (); return painter; }
    }

    internal static bool CanGrowMushroom {
      get { Check (); return mushroom; }
    }

    static void Check () {
      if (checkedOnce) return;
      checkedOnce = true;
      // A bridge is created here only to probe the cloud mod; it is not kept.
      var bridge = CloudPainterBridge.Create ();
      painter = bridge != null;
      mushroom = painter && bridge.SupportsMushroom;
      v5 = painter && bridge.IsV5;
      Debug.Log ("[ProjectPlutoClouds] " + (!painter ?
        "No volumetric clouds with a usable cloud painter found; the volumetric mushroom cloud is disabled." :
        (v5 ? "True Volumetric Clouds V5 found" : "Older volumetric clouds found") +
        (mushroom ? ": volumetric mushroom cloud enabled." :
        ": its layers cannot draw the mushroom cloud, so it is disabled.")));
    }

    public static IEnumerable<string> ModuleManagerAddToModList () {
      // Returns one tag when the mushroom can grow, picking the V5 or the older tag, and no tag
      // otherwise.
      return CanGrowMushroom ? new[] { v5 ? Tag : OlderTag } : new string[0];
    }
  }
}
