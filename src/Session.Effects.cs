/*
 * Adds the level's visual extras and a few carriage helpers. It puts a post-processing stack on
 * the player camera and runs a timed dissolve finale. It also builds a mirrored floor reflection,
 * and every runtime asset is created through Own so it is recorded in the shared assets list.
 * BeginFinale must run before FinaleCamera and Dissolve: it stores the camera pose, the sorted
 * removals and the shards, and Dissolve does nothing until signalMesh exists. Optics must run
 * before Weather, because it creates the mirror camera, its texture and the reflection sheet that
 * Weather refreshes each frame. The carriage helpers read and extend the cars list and set local
 * when a new car belongs to this player.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.PostProcessing;
namespace JalbeVex {
internal sealed partial class Session : MonoBehaviour {
	void Exposure () {
		if (!Portal.Main.Cinema) return;
		PostProcessResources[] resources = Resources.FindObjectsOfTypeAll<PostProcessResources> ();
		// With no PostProcessResources loaded, no layer is added, and bloom, vignette and grade
		// stay unset.
		if (resources.Length == 0) return;
		GameObject holder = eye.gameObject;
		// The camera object stays inactive while the layer is added and set up, so the layer's
		// enable step runs only after Init and its fields are set.
		holder.SetActive (false);
		lens = holder.AddComponent<PostProcessLayer> ();
		lens.Init (resources[0]);
		lens.volumeTrigger = eye.transform;
		// The bit for layer 30 matches the Afterglow object's layer, so this camera only blends
		// volumes on that layer.
		lens.volumeLayer = 1 << 30;
		lens.antialiasingMode = PostProcessLayer.Antialiasing.FastApproximateAntialiasing;
		lens.finalBlitToCameraTarget = false;
		GameObject afterglow = Node ("Afterglow", Vector3.zero, null).gameObject;
		afterglow.layer = 30;
		PostProcessVolume volume = afterglow.AddComponent<PostProcessVolume> ();
		volume.isGlobal = true;
		volume.priority = 990f;
		PostProcessProfile profile = Own (ScriptableObject.CreateInstance<PostProcessProfile> ());
		volume.sharedProfile = profile;
		// The bloom intensity of 2.5 is the resting value that Dissolve pulses around.
		bloom = Own (profile.AddSettings<Bloom> ());
		bloom.enabled.Override (true);
		bloom.intensity.Override (2.5f);
		bloom.threshold.Override (0.88f);
		bloom.softKnee.Override (0.58f);
		bloom.diffusion.Override (6.3f);
		vignette = Own (profile.AddSettings<Vignette> ());
		vignette.enabled.Override (true);
		vignette.color.Override (Ink.C (0x010310));
		vignette.intensity.Override (0.28f);
		vignette.smoothness.Override (0.52f);
		vignette.rounded.Override (true);
		grade = Own (profile.AddSettings<ColorGrading> ());
		grade.enabled.Override (true);
		grade.gradingMode.Override (GradingMode.LowDefinitionRange);
		grade.contrast.Override (12f);
		grade.saturation.Override (9f);
		holder.SetActive (true);
	}
	void BeginFinale () {
		// Returns if the finale was already built, so a second call adds no shards or removals
		// twice.
		if (signalMesh || !eye) return;
		lastEye = eye.transform.position;
		lastLook = eye.transform.rotation;
		Vector3 centre = map.Point (5);
		// A seeded sequence means the same seed always gives the same layout. Changing the number
		// or order of Sample calls shifts every later value.
		System.Random noise = new System.Random (seed);
		float Sample () {
			return (float) noise.NextDouble ();
		}
		// Inactive renderers are included, so hidden parts still get a removal time. Camera
		// children and the star are skipped.
		foreach (MeshRenderer part in GetComponentsInChildren<MeshRenderer> (true)) {
			Transform node = part.transform;
			if (node.IsChildOf (eye.transform) || node == star) continue;
			Bounds box = part.bounds;
			Vector3 middle = box.center;
			// Distance is from the centre to the nearest point of the bounds. For Spire and Facade
			// it is replaced by the flat xz distance from the pivot.
			float distance = Vector3.Distance (box.ClosestPoint (centre), centre);
			bool spire = node.name == "Spire";
			if (spire || node.name == "Facade") {
				Vector3 offset = node.position - centre;
				distance = Mathf.Sqrt (offset.x * offset.x + offset.z * offset.z);
			}
			// Plan.Erase turns distance into a removal time, and the named parts below override it
			// with fixed times.
			float when = Plan.Erase (distance);
			if (node.name == "Terminus") when = 6.15f;
			if (node.name == "Bit") when = 5.14f;
			if (node.name == "Flyovers" || node.name == "Express") when = 5.82f;
			removals.Add ((part, when));
			// Every part is queued for removal, but only active parts within 202 units and not
			// tiny (squared size at least 0.32) can spawn shards.
			if (!part.gameObject.activeInHierarchy || distance > 202f || box.size.sqrMagnitude < 0.32f) continue;
			bool terminus = node.name == "Terminus";
			bool elevated = node.name == "Elevated line";
			if (!spire && !terminus && !elevated && node.name != "Cabinet") continue;
			// Grid sizes: a spire gets 7×24 = 168 shards, a terminus 20×21 = 420, and an elevated
			// line or cabinet 4×16 = 64.
			int columns = spire ? 7 : terminus ? 20 : 4;
			int rows = spire ? 24 : terminus ? 21 : 16;
			float size = spire ? 1.04f : terminus ? 0.32f : 0.21f;
			Vector3 low = box.min;
			for (int x = 0; x < columns; ++x) {
				for (int y = 0; y < rows; ++y) {
					float across = (x + 0.5f) / columns;
					float along = (y + 0.5f) / rows;
					// Spire shards sit on the bounds face nearer the centre in z, spread over x
					// and y (y floored at -6). Other shards spread over x and z at mid height, or
					// at the centre's height for a terminus.
					Vector3 spot = spire ? Ink.V (Mathf.Lerp (low.x, box.max.x, across), Mathf.Lerp (Mathf.Max (-6f, low.y), box.max.y, along), middle.z + Mathf.Sign (centre.z - middle.z) * box.extents.z) : Ink.V (Mathf.Lerp (low.x, box.max.x, across), terminus ? centre.y : middle.y, Mathf.Lerp (low.z, box.max.z, along));
					// With short-circuiting, a terminus draws at most one sample here. Other parts
					// draw up to three: white at 12%, then honey at 11%, then ice at 72%,
					// otherwise iris.
					Color tone = Sample () < 0.12f ? Ink.White : terminus || Sample () < 0.11f ? Ink.Honey : Sample () < 0.72f ? Ink.Ice : Ink.Iris;
					// Each tuple holds position, start time (when minus 0.16 to plus 0.14), size
					// (0.4 to 1.12 times the base), rise speed (4 to 22) and colour.
					shards.Add ((spot, when - 0.16f + Sample () * 0.3f, size * (0.4f + 0.72f * Sample ()), 4f + Sample () * 18f, tone));
				}
			}
		}
		// Sorting by time lets Dissolve walk the list forward with the single index erased.
		removals.Sort ((left, right) => left.Item2.CompareTo (right.Item2));
		// Adds 210 small sparks around the centre that start within the first 3.75 seconds; every
		// third one is white.
		for (int n = 0; n < 210; ++n) {
			Vector3 spot = centre + Vector3.up * (1.4f + Sample () * 2f) + Ink.Rad (n * 2.4f) * Sample () * 2f;
			shards.Add ((spot, Sample () * 3.75f, 0.04f + Sample () * 0.1f, 1.5f + Sample () * 6f, n % 3 == 0 ? Ink.White : Ink.Honey));
		}
		// 32-bit indices allow more than 65535 vertices, which is more than 16383 four-vertex
		// shards.
		signalMesh = Own (new Mesh {
			name = "Meridian / Fragments",
			indexFormat = IndexFormat.UInt32
		});
		signalMesh.MarkDynamic ();
		Show (signalMesh, Node ("Signal loss", Vector3.zero, null), glow);
		Loom loom = new Loom ();
		// Builds three rings of 16 arcs; arc * 22.5 spreads the 16 start values over 360. Each
		// inner ring is 0.046 smaller and offset by 6 more.
		for (int ring = 0; ring < 3; ++ring) {
			for (int arc = 0; arc < 16; ++arc) {
				loom.Arc (Vector3.zero, 1f - ring * 0.046f, 0.007f, ring == 0 ? Ink.White : Ink.Ice, arc * 22.5f + ring * 6, 20f, false, 8);
			}
		}
		// The ring is built at unit size and hidden; Dissolve shows it and scales it while the
		// wave runs.
		ripple = Put (loom, "Last transmission", map.Marks[5] + Vector3.up * 7.55f, null, glow, 0f);
		ripple.gameObject.SetActive (false);
	}
	void FinaleCamera (float time, ref Vector3 position, ref Quaternion rotation, ref float fov) {
		// Each eased term rescales elapsed time to its own window. When they all reach 1, the
		// orbit radius is 18, the angle is 2.89 and the fov is 74 − 16 + 19 = 77.
		float rise = Plan.Ease (time / 9.9f);
		float sweep = Plan.Ease ((time - 0.2f) / 6.65f);
		float angle = sweep * 2.89f;
		float radius = 7f + 11f * sweep;
		float blend = Plan.Ease (time / 1.72f);
		Vector3 centre = map.Point (5);
		Vector3 goal = centre + Ink.V (radius * Mathf.Sin (angle), 2.92f + rise * rise * 74f + rise * 9f, -radius * Mathf.Cos (angle));
		// The camera moves from the pose stored in BeginFinale toward the orbit point, blending
		// over the first 1.72 seconds.
		position = Vector3.Lerp (lastEye, goal, blend);
		Vector3 target = centre + Ink.V (0f, 1.55f + 6f * Plan.Ease (time / 4f), -52f * Plan.Ease ((time - 4f) / 5.55f));
		// The look is skipped when the target is within 0.1 of the camera, where LookRotation
		// would have no usable direction.
		if ((target - position).sqrMagnitude > 0.01f) rotation = Quaternion.Slerp (lastLook, Quaternion.LookRotation (target - position), Plan.Ease (time / 0.78f));
		fov = 74f - 16f * Plan.Ease (time / 2.6f) + 19f * Plan.Ease ((time - 3.75f) / 2.5f);
	}
	void Dissolve (float time) {
		if (!signalMesh) return;
		// erased carries over between frames, so each renderer is hidden once, in time order.
		while (erased < removals.Count && removals[erased].Item2 <= time) {
			MeshRenderer gone = removals[erased++].Item1;
			// The renderer is turned off rather than destroyed. The Unity null check skips
			// renderers that were already destroyed.
			if (gone) gone.forceRenderingOff = true;
		}
		float pulse = time - 4f;
		eye.backgroundColor = Color.Lerp (Ink.C (0x0C2037), Ink.C (0x01020A), Plan.Ease ((time - 3f) / 5f));
		// Bloom peaks at 5.75 when time is 4 and decays as exp(−5.2·|pulse|). At pulse 0.5 it is
		// about 2.74.
		if (bloom) bloom.intensity.value = 2.5f + 3.25f * Mathf.Exp (-Mathf.Abs (pulse) * 5.2f);
		// The ripple shows from 4 s to 8.8 s and grows 51 units per second, reaching about 245.
		bool wave = pulse > 0f && pulse < 4.8f;
		if (ripple.gameObject.activeSelf != wave) ripple.gameObject.SetActive (wave);
		if (wave) ripple.localScale = Vector3.one * (pulse * 51f);
		shardVertices.Clear ();
		shardColors.Clear ();
		shardTriangles.Clear ();
		Vector3 right = eye.transform.right;
		Vector3 up = eye.transform.up;
		// All shards fade out together in the window that starts at 8.7 s.
		float fade = 1f - Plan.Ease ((time - 8.7f) / 1.18f);
		foreach ((Vector3, float, float, float, Color) shard in shards) {
			float age = time - shard.Item2;
			// Each shard lives for 1.86 s from its own start time.
			if (age < 0f || age >= 1.86f) continue;
			float progress = Plan.Ease (age / 1.86f);
			// Size grows over the first 1/9 s, then shrinks to zero as progress reaches 1.
			float size = shard.Item3 * (1f - progress) * Mathf.Min (1f, age * 9f);
			// Positions are relative to Plan.Origin. The rise grows with age squared times speed.
			// The sideways drift along camera right uses speed minus 12, so speeds below 12 drift
			// left.
			Vector3 centre = shard.Item1 - Plan.Origin + Vector3.up * (age * age * shard.Item4) + right * (progress * (shard.Item4 - 12f) * 0.49f);
			Vector3 wide = right * size;
			// The quad is built from the camera's right and up vectors, so it faces the camera.
			// Its height stretches to 4.14 times its width as progress reaches 1.
			Vector3 tall = up * size * (0.74f + progress * 3.4f);
			int first = shardVertices.Count;
			shardVertices.Add (centre - wide - tall);
			shardVertices.Add (centre - wide + tall);
			shardVertices.Add (centre + wide + tall);
			shardVertices.Add (centre + wide - tall);
			Color tone = Ink.Alpha (Ink.Shade (shard.Item5, 1.5f), fade * (1f - progress));
			for (int n = 0; n < 4; ++n) shardColors.Add (tone);
			// The two triangles 0-1-2 and 0-2-3 cover the quad.
			shardTriangles.Add (first);
			shardTriangles.Add (first + 1);
			shardTriangles.Add (first + 2);
			shardTriangles.Add (first);
			shardTriangles.Add (first + 2);
			shardTriangles.Add (first + 3);
		}
		// The mesh is cleared even when no shard is live, so stale quads disappear.
		signalMesh.Clear ();
		if (shardVertices.Count == 0) return;
		signalMesh.SetVertices (shardVertices);
		signalMesh.SetColors (shardColors);
		// Bounds are not recalculated here. A fixed 650-unit box is set instead, which keeps the
		// shards from being culled as they drift.
		signalMesh.SetTriangles (shardTriangles, 0, false);
		signalMesh.bounds = new Bounds (map.Marks[5], Vector3.one * 650f);
	}
	T Own<T> (T o) where T : UnityEngine.Object {
		// Records the object in the shared assets list and returns it, so creation and
		// registration fit in one expression.
		assets.Add (o);
		return o;
	}
	Transform Node (string name, Vector3 p, Transform parent = null) {
		Transform node = new GameObject (name).transform;
		// Falls back to this component's transform. Passing false keeps p as a local position.
		node.SetParent (parent ? parent : transform, false);
		node.localPosition = p;
		return node;
	}
	Material Dye (int mode) {
		Material material = new Material (Shader.Find ("Hidden/Internal-Colored"));
		material.name = "Alranix / " + mode.ToString ();
		// Mode 0 is opaque (One/Zero blend, depth write, queue 2000). Mode 2 is alpha blended
		// (SrcAlpha/OneMinusSrcAlpha, queue 2995). Any other mode is additive (SrcAlpha/One, queue
		// 3020).
		material.renderQueue = mode == 2 ? 2995 : mode == 0 ? 2000 : 3020;
		material.enableInstancing = true;
		Own (material);
		material.SetInt ("_SrcBlend", mode == 0 ? 1 : 5);
		material.SetInt ("_DstBlend", mode == 2 ? 10 : mode == 0 ? 0 : 1);
		material.SetInt ("_Cull", 0);
		material.SetInt ("_ZWrite", mode == 0 ? 1 : 0);
		// Culling is off, and ZTest 4 is LessEqual.
		material.SetInt ("_ZTest", 4);
		return material;
	}
	MeshRenderer Show (Mesh mesh, Transform t, Material mat = null) {
		t.gameObject.AddComponent<MeshFilter> ().sharedMesh = mesh;
		MeshRenderer renderer = t.gameObject.AddComponent<MeshRenderer> ();
		// With no material given, the renderer uses the opaque one.
		renderer.sharedMaterial = mat ? mat : opaque;
		renderer.shadowCastingMode = ShadowCastingMode.Off;
		renderer.receiveShadows = false;
		renderer.allowOcclusionWhenDynamic = true;
		return renderer;
	}
	Transform Put (Loom l, string label, Vector3 p = default (Vector3), Transform root = null, Material material = null, float range = 0f) {
		Transform node = Node (label, p, root);
		MeshRenderer renderer = Show (Own (l.Bake (label)), node, material);
		// A positive range registers the renderer with that range in the detail list.
		if (range > 0f) detail.Add ((renderer, range));
		return node;
	}
	BoxCollider Solid (Vector3 p, Vector3 s, Transform root = null) {
		// The collider goes on root or on this object, and center is in that object's local space.
		// Repeated calls stack colliders on the same object.
		BoxCollider box = (root ? root : transform).gameObject.AddComponent<BoxCollider> ();
		box.center = p;
		box.size = s;
		return box;
	}
	Mesh Vapor () {
		Mesh mesh = Own (new Mesh {
			name = "Airlight"
		});
		List<Vector3> points = new List<Vector3> ();
		List<Color32> colors = new List<Color32> ();
		List<int> indices = new List<int> ();
		// The disc has 11 rings × 25 steps = 275 vertices. Step 24 repeats step 0's angle to close
		// the seam, and ring 0 collapses to the centre.
		for (int ring = 0; ring <= 10; ++ring) {
			for (int step = 0; step <= 24; ++step) {
				Vector3 direction = Ink.Rad (step * Mathf.PI / 12f);
				float radius = ring / 10f;
				points.Add (Ink.V (direction.x, direction.z, 0f) * radius);
				// Alpha falls from 0.34 at the centre to about 0.0008 at the rim.
				colors.Add (Ink.Alpha (Ink.White, Mathf.Exp (-radius * 6f) * 0.34f));
				if (step > 0 && ring > 0) {
					int last = points.Count - 1;
					// Rows are 25 vertices apart, so last−25 and last−26 are the same step and the
					// previous step on the inner ring.
					indices.AddRange (new int[] {
						last - 26,
						last - 25,
						last,
						last,
						last - 1,
						last - 26
					});
				}
			}
		}
		mesh.SetVertices (points);
		mesh.SetColors (colors);
		mesh.SetTriangles (indices, 0);
		return mesh;
	}
	void Optics () {
		Mesh haze = Vapor ();
		foreach (Vector3 spot in new Vector3[] {
			Ink.V (0f, 3f, 16f),
			Ink.V (0f, 2f, 53f),
			Ink.V (0f, 16f, map.A + 13),
			Ink.V (0f, 17f, map.End + 2),
			Ink.V (map.Side * 14, 2f, 28f)
		}) {
			Transform scatter = Node ("Scatter", spot, null);
			scatter.localScale = Ink.V (9f, 6f, 1f);
			Show (haze, scatter, glow);
			// The haze quads share one mesh; Weather turns each one to the camera's rotation every
			// frame.
			scatters.Add (scatter);
		}
		Loom loom = new Loom ();
		for (int layer = 0; layer < 11; ++layer) {
			// Depth grows quadratically, from 11 to 154 at layer 10, while alpha rises from 0.025
			// to 0.215.
			float depth = 11f + layer * layer * 1.43f;
			loom.Face (Ink.V (-2f * depth, -2f * depth, depth), Ink.V (2f * depth, -2f * depth, depth), Ink.V (2f * depth, 2f * depth, depth), Ink.V (-2f * depth, 2f * depth, depth), Ink.Alpha (Ink.C (0x467FAA), 0.025f + layer * 0.019f), 1f);
		}
		Material fog = Own (new Material (veil) {
			renderQueue = 2998
		});
		// Parenting the layers to the camera keeps them at fixed depths in front of it.
		Put (loom, "Depth haze", Vector3.zero, eye.transform, fog, 0f);
		mirror = Node ("Undercity", Vector3.zero, null).gameObject.AddComponent<Camera> ();
		// The mirror camera stays disabled, so it renders only when Weather calls Render.
		mirror.enabled = false;
		mirror.nearClipPlane = 0.08f;
		mirror.farClipPlane = 98f;
		mirror.useOcclusionCulling = false;
		mirror.clearFlags = CameraClearFlags.SolidColor;
		mirror.backgroundColor = Ink.Night;
		// For a 1920×1080 screen, the width is 960 clamped to 704, and the height is round(1080 ×
		// 704 / 1920) = 396.
		int width = Mathf.Clamp (screen.width / 2, 256, 704);
		silver = Own (new RenderTexture (width, Mathf.Max (128, Mathf.RoundToInt (screen.height * (float) width / screen.width)), 16, RenderTextureFormat.ARGB32));
		silver.filterMode = FilterMode.Bilinear;
		silver.wrapMode = TextureWrapMode.Clamp;
		silver.Create ();
		mirror.targetTexture = silver;
		Material shine = Own (new Material (Shader.Find ("Sprites/Default")) {
			mainTexture = silver,
			renderQueue = 2970
		});
		sheet = Own (new Mesh {
			name = "Wet basalt"
		});
		sheet.MarkDynamic ();
		int[] triangles = new int[Along * Across * 6];
		int count = 0;
		for (int row = 0; row < Along; ++row) {
			for (int column = 0; column < Across; ++column) {
				int corner = row * (Across + 1) + column;
				triangles[count++] = corner;
				triangles[count++] = corner + 1;
				triangles[count++] = corner + Across + 1;
				triangles[count++] = corner + Across + 1;
				triangles[count++] = corner + 1;
				triangles[count++] = corner + Across + 2;
			}
		}
		sheet.vertices = corners;
		sheet.triangles = triangles;
		polish = Show (sheet, Node ("Reflections", Vector3.zero, null), shine);
	}
	void Weather () {
		if (!eye || !me) return;
		Vector3 from = eye.transform.position;
		// Turns each haze quad to the camera's rotation.
		foreach (Transform scatter in scatters) scatter.rotation = eye.transform.rotation;
		if (Time.time >= textTime) {
			textTime = Time.time + 0.09f;
			foreach (MeshRenderer sign in lettering) {
				Transform place = sign.transform;
				// Checked every 0.09 s. A sign shows when its forward points away from the camera,
				// it is within 47 units (47² = 2209), and nothing on layer mask 1 blocks a line to
				// a point 0.23 units out from its face.
				sign.enabled = Vector3.Dot (place.forward, place.position - from) > 0f && (from - place.position).sqrMagnitude < 2209f && !Physics.Linecast (from, place.position - place.forward * 0.23f, 1, QueryTriggerInteraction.Ignore);
			}
		}
		if (riding || !Portal.Main.Reflections || stage >= 4) {
			polish.enabled = false;
			// Setting reflectedDeck to −1 forces a full refresh the next time reflections are
			// allowed.
			reflectedDeck = -1;
			return;
		}
		int deck = 0;
		float height = Plan.Y[deck] + 0.018f;
		float floor = Plan.Origin.y + height;
		if (from.y < floor + 0.12f || from.y > floor + 17f) {
			polish.enabled = false;
			reflectedDeck = -1;
			return;
		}
		float moved = (from - reflectedAt).sqrMagnitude;
		float turned = Quaternion.Angle (eye.transform.rotation, reflectedLook);
		bool changed = moved > 0.0025f || turned > 0.8f || Mathf.Abs (eye.fieldOfView - reflectedFov) > 0.3f;
		// Skips the render while the camera has moved less than 0.6, turned less than 7° and
		// nextMirror is still ahead. A small change still renders once within 52 ms of that
		// deadline; for example, a change 40 ms after a render (deadline 83 ms) passes the 31 ms
		// mark and renders.
		if (reflectedDeck == deck && moved < 0.36f && turned < 7f && Time.unscaledTime < nextMirror && (!changed || Time.unscaledTime < nextMirror - 0.052f)) return;
		reflectedAt = from;
		reflectedLook = eye.transform.rotation;
		reflectedDeck = deck;
		reflectedFov = eye.fieldOfView;
		nextMirror = Time.unscaledTime + 0.08333f;
		// The sheet is hidden during Render, so it is not drawn into its own texture.
		polish.enabled = false;
		mirror.transform.SetPositionAndRotation (from, eye.transform.rotation);
		mirror.cullingMask = eye.cullingMask;
		mirror.fieldOfView = eye.fieldOfView;
		mirror.aspect = eye.aspect;
		// Mirrors the view about the plane y = floor, since y maps to 2·floor − y.
		Matrix4x4 flip = eye.worldToCameraMatrix * Matrix4x4.TRS (Vector3.up * floor * 2f, Quaternion.identity, Ink.V (1f, -1f, 1f));
		mirror.worldToCameraMatrix = flip;
		Vector3 normal = flip.MultiplyVector (Vector3.up).normalized;
		mirror.ResetProjectionMatrix ();
		// An oblique near plane 0.16 above the floor clips geometry below the surface out of the
		// mirror image.
		mirror.projectionMatrix = mirror.CalculateObliqueMatrix (new Vector4 (normal.x, normal.y, normal.z, -Vector3.Dot (normal, flip.MultiplyPoint (Vector3.up * (floor + 0.16f)))));
		bool inverted = GL.invertCulling;
		try {
			// The mirrored view reverses winding, so culling is flipped for the render and
			// restored in finally even if Render throws.
			GL.invertCulling = !inverted;
			mirror.Render ();
		} finally {
			GL.invertCulling = inverted;
		}
		float width = map.Width (deck);
		// The sheet spans 48 units of z, starting 24 behind the camera. Positions are rebuilt only
		// when the whole-unit row or the deck changes.
		int row = Mathf.FloorToInt (from.z - Plan.Origin.z) - 24;
		bool rebuild = row != baseRow || deck != wetDeck;
		baseRow = row;
		wetDeck = deck;
		float near = row;
		float far = near + 48f;
		float start = map.Start (deck);
		float finish = map.Finish (deck);
		Matrix4x4 clip = eye.projectionMatrix * eye.worldToCameraMatrix;
		for (int step = 0; step <= Along; ++step) {
			float z = Mathf.Lerp (near, far, step / (float) Along);
			bool outside = z < start || z > finish;
			for (int column = 0; column <= Across; ++column) {
				int index = step * (Across + 1) + column;
				if (rebuild) {
					float side = width * (column * 2f / Across - 1f);
					corners[index] = Ink.V (side, height, z);
					ripples[index] = Mathf.Sin (side * 1.18f + z * 0.7f) * Mathf.Sin (z * 3.2f + side * 0.85f);
				}
				Vector3 world = corners[index] + Plan.Origin;
				Vector4 projected = clip * new Vector4 (world.x, world.y, world.z, 1f);
				// Vertices off the deck, behind the camera or more than 10% past the screen edge
				// get zero colour and uv.
				if (outside || projected.w < 0.05f || Mathf.Abs (projected.x) > projected.w * 1.1f || Mathf.Abs (projected.y) > projected.w * 1.1f) {
					tint[index] = default (Color32);
					uv[index] = Vector2.zero;
					continue;
				}
				float wave = ripples[index];
				// Half the clip-space x and y, plus 0.5, gives texture coordinates. The ripple
				// adds a tiny shimmer to them.
				float u = projected.x * 0.5f / projected.w;
				float v = projected.y * 0.5f / projected.w;
				float distance = Vector3.Distance (from, world);
				// Full strength from about 2.86 to 16.1 units away, zero nearer than 1.27 or
				// beyond 22, and fading once either screen coordinate passes 0.388.
				float fade = Mathf.Clamp01 ((22f - distance) * 0.17f) * Mathf.Clamp01 (distance * 0.63f - 0.8f) * Mathf.Clamp01 ((0.499f - Mathf.Max (Mathf.Abs (u), Mathf.Abs (v))) * 9f);
				uv[index] = new Vector2 (u + 0.5f + 0.00022f * wave, v + 0.5f + 0.0008f * wave);
				tint[index] = Ink.Alpha (Ink.White, (0.37f + 0.036f * wave) * fade);
			}
		}
		if (rebuild) {
			sheet.vertices = corners;
			sheet.bounds = new Bounds (Ink.V (0f, height, row + 24), Ink.V (width * 2f, 0.2f, 48f));
		}
		sheet.uv = uv;
		sheet.colors32 = tint;
		polish.enabled = true;
	}
	bool Spectating {
		get {
			// True when the local player is dead or off, or when the local car is lost.
			return me && (Dead (me) || Off (me) || local != null && local.lost);
		}
	}
	float TripTime {
		get {
			// With one car, 3.1 + 354 / 9.4 ≈ 40.76; each extra car adds Plan.Gap / Plan.Speed.
			return 3.1f + (Plan.Run + Mathf.Max (0, cars.Count - 1) * Plan.Gap) / Plan.Speed;
		}
	}
	float DistanceOnLine (Coach c) {
		return Plan.Progress (Age, c.order);
	}
	float JumpHeight (Coach c) {
		// Jump times are in milliseconds. The local car uses the later of the synced jump and the
		// local prediction, while other cars get −100000 so only their synced jump counts.
		return Plan.Arc (Age - Mathf.Max (c.jump, c == local ? lastPrediction : -100000) * 0.001f);
	}
	int Hazard (Coach c) {
		float distance = DistanceOnLine (c);
		// Returns the first obstacle, in array order, that lies beyond the car's distance, or −1
		// when none does.
		for (int i = 0; i < Plan.Obstacles.Length; ++i) if (Plan.Obstacles[i] > distance) return i;
		return -1;
	}
	Coach EnsureCar (int actor, int order) {
		// An existing car with this actor is returned unchanged, and the order argument is
		// ignored.
		foreach (Coach c in cars) if (c.actor == actor) return c;
		Coach car = new Coach {
			actor = actor,
			order = order
		};
		MakeCar (car);
		cars.Add (car);
		if (me && actor == Id (me)) local = car;
		return car;
	}
	void WriteCars (List<int> packet) {
		// Layout is the count, then seven ints per car, so two cars give 15 ints. A reader must
		// use the same order.
		packet.Add (cars.Count);
		foreach (Coach car in cars) {
			packet.Add (car.actor);
			packet.Add (car.order);
			packet.Add (car.jump);
			packet.Add (car.route);
			packet.Add (car.checkedCount);
			packet.Add (car.cleared);
			// lead is scaled by 1000 and rounded to fit the int packet.
			packet.Add (Mathf.RoundToInt (car.lead * 1000f));
		}
	}
}
}
