/*
 * Scatters rocks, pebbles, trees and grass over the terrain by rejection sampling, then draws them
 * as MultiMesh batches grouped into grid cells, with an optional far LOD mesh. Create scales each
 * kind's target count by the view-distance setting and by per-map factors. It shares one seeded
 * RandomNumberGenerator across all kinds, so the order of Kinds affects every placement. Build
 * samples candidates, filters them through Valid, adds colliders through AddSolid and passes the
 * transforms to Model.Emit. LoadModel picks LOD meshes from an imported FBX, and Prepare gives
 * each surface a new material; PlaceModels runs caller-supplied transforms through the same steps.
 */
using System.Collections.Generic;
using System.Text.Json;
using Godot;
using GalbeTec;

public static class StylizedScatter
{
	private const string Folder = "res://assets/stylized/";
	/// <summary>
	/// Default distance at which a model that has a far LOD switches from the near mesh to the far
	/// mesh.
	/// </summary>
	private const float NearRange = 55f;
	/// <summary>
	/// Side length of the square world cells; each cell becomes one MultiMeshInstance3D.
	/// </summary>
	private const float CellSize = 32f;
	private const float CurbSpacing = 0.38f;
	/// <summary>
	/// Instances are lowered by Sink times their scale so their bases sit in the ground; at scale
	/// 0.5 that is 0.075 units.
	/// </summary>
	private const float Sink = 0.15f;
	private const float TempleIslePlantFactor = 0.3f;
	/// <summary>
	/// Besides scaling the count, this factor also shrinks the path clearance in Valid on that map.
	/// </summary>
	private const float SummitAbyssPlantFactor = 0.6f;
	/// <summary>
	/// None adds no collider, Box a box built from the model bounds, Trunk a fixed-height cylinder.
	/// </summary>
	private enum Solid { None, Box, Trunk }

	/// <summary>
	/// Count is the base target before scaling, MinDistance the minimum distance from spawn,
	/// PathClear the minimum distance from paths, and FarRange the visibility end. Cluster members
	/// are spread within ClusterRadius, Patch is a 0..1 noise threshold, Cutout enables alpha
	/// scissor with no culling, and Tint overrides the albedo colour.
	/// </summary>
	private sealed record Kind(string Model, int Count, float MinDistance, float MaxDistance, float MinScale, float MaxScale,
		Solid Solid, float PathClear, float FarRange, int Cluster = 1, float ClusterRadius = 0f, bool Cutout = false,
		float Patch = 0f, Color? Tint = null);

	private static readonly Kind[] Kinds =
	{
		new("Rock01", 70, 14f, 150f, 0.22f, 0.55f, Solid.Box, 8f, 150f),
		new("Rock02", 50, 14f, 150f, 0.15f, 0.35f, Solid.Box, 8f, 150f),
		new("Pebbles01", 170, 10f, 120f, 0.4f, 0.9f, Solid.None, 7f, 80f),
		new("Tree01", 380, 26f, 175f, 0.5f, 0.8f, Solid.Trunk, 16f, 190f, 2, 14f, true, 0.55f),
		new("Grass01", 350, 6f, 120f, 0.8f, 1.3f, Solid.None, 7f, 70f, 5, 3f, true, 0.12f),
	};

	public static void Create(Node parent, Terrain3D terrain, int seed)
	{
		int viewDistance = GraphicsSettings.ViewDistance;
		// View distance 0 gives 0.6, 1 gives 1.0 and any other value gives 1.2. For example,
		// Tree01 at 0.6 on the temple isle is 380 × 0.6 × 0.3 = 68.4, which rounds to 68.
		float amount = viewDistance == 0 ? 0.6f : viewDistance == 1 ? 1f : 1.2f;
		if (TempleIsleSite.Is(GameSession.MapLevel)) amount *= TempleIslePlantFactor;
		if (SummitAbyssSite.Is(GameSession.MapLevel)) amount *= SummitAbyssPlantFactor;
		// A derived seed makes placement repeat exactly for the same map seed.
		var rng = new RandomNumberGenerator { Seed = (ulong)seed * 31 + 7 };
		var root = new Node3D { Name = "StylizedScatter" };
		parent.AddChild(root);
		var timer = System.Diagnostics.Stopwatch.StartNew();
		for (int k = 0; k < Kinds.Length; k++)
		{
			var kind = Kinds[k];
			var output = new List<Transform3D>();
			// Max keeps at least one target, even when the factors round the count down to zero.
			int targetCount = Mathf.Max(1, Mathf.RoundToInt(kind.Count * amount));
			// The noise seed includes the kind index, so tree and grass patches fall in different
			// places; kinds with Patch 0 get no patch filter.
			var patches = kind.Patch <= 0f ? null : new FastNoiseLite { Seed = seed * 17 + k * 101, Frequency = 0.011f };
			Build(root, terrain, seed, rng, kind, targetCount, output, patches);
			// The stopwatch is never reset, so each printed time is cumulative since Create began.
			if (DebugEnv.Get("OBVERIO_TIMING") == "1") GD.Print($"[SCATTER] {kind.Model}: {output.Count} Stück, {timer.ElapsedMilliseconds} ms");
		}
	}

	public static void PlaceModels(Node3D root, string modelName, List<Transform3D> instances, float farRange, Color? tint = null)
	{
		// Tree01 gets a trunk cylinder, names starting with Rock get a box and anything else gets
		// no collider; cutout is set to match the Kinds table.
		int solidMode = modelName == "Tree01" ? 2 : (modelName.StartsWith("Rock") ? 1 : 0);
		var kind = new Kind(modelName, 0, 0, 0, 0, 0, (Solid)solidMode, 0, farRange, 1, 0, modelName == "Tree01" || modelName == "Grass01", 0, tint);
		var model = LoadModel(kind);
		if (model == null || instances.Count == 0) return;
		// Colliders are added before the meshes are emitted, one body per instance.
		foreach (var instance in instances) AddSolid(root, kind, instance, model.Bounds);
		model.Emit(root, modelName, instances, farRange);
	}

	private static void Build(Node3D root, Terrain3D terrain, int seed, RandomNumberGenerator rng, Kind kind, int count, List<Transform3D> output, FastNoiseLite patches)
	{
		var model = LoadModel(kind);
		if (model == null) return;
		var spawn = TerrainBuilder.SpawnPoint(seed);
		// Candidates cover the square ±230 around the world origin; the spawn point is used only
		// for the MinDistance check.
		float range = 230f;
		// The loop caps attempts at 80 per target, so 228 targets allow at most 18240 tries, and
		// fewer than count may end up placed.
		for (int attempt = 0, placed = 0; attempt < count * 80 && placed < count; attempt++)
		{
			float x = rng.RandfRange(-range, range);
			float z = rng.RandfRange(-range, range);
			if (new Vector2(x - spawn.X, z - spawn.Z).Length() < kind.MinDistance) continue;
			// Noise in -1..1 is mapped to 0..1; with Patch 0.55, only points where the raw noise
			// is above 0.1 survive.
			if (patches != null && (patches.GetNoise2D(x, z) + 1f) * 0.5f < kind.Patch) continue;
			// The first member sits on the candidate point, and each later member is offset 1.5 to
			// ClusterRadius units in a random direction. Each member is validated on its own, and
			// a rejected member is skipped without ending the cluster.
			for (int member = 0; member < kind.Cluster && placed < count; member++)
			{
				float cx = x, cz = z;
				if (member > 0)
				{
					float angle = rng.RandfRange(0f, Mathf.Tau), distance = rng.RandfRange(1.5f, kind.ClusterRadius);
					cx += Mathf.Cos(angle) * distance; cz += Mathf.Sin(angle) * distance;
				}
				if (!Valid(terrain, seed, cx, cz, kind, out var position)) continue;
				float scale = rng.RandfRange(kind.MinScale, kind.MaxScale);
				// Pebbles are stretched vertically by 1.3.
				float heightScale = kind.Model == "Pebbles01" ? 1.3f : 1f;
				var basis = new Basis(Vector3.Up, rng.RandfRange(0f, Mathf.Tau)).Scaled(new Vector3(scale, scale * heightScale, scale));
				var instance = new Transform3D(basis, position - Vector3.Up * Sink * scale);
				output.Add(instance);
				placed++;
				AddSolid(root, kind, instance, model.Bounds);
			}
		}
		// Emit returns at once if nothing was placed.
		model.Emit(root, kind.Model, output, kind.FarRange);
	}

	private static void AddPathPebbles(Node3D root, Terrain3D terrain, RandomNumberGenerator rng)
	{
		var kind = new Kind("Rock01", 0, 0, 0, 0, 0, Solid.None, 0, 70f);
		Model model = LoadModel(kind);
		if (model == null) return;
		var output = new List<Transform3D>();
		for (int pathIndex = 0; pathIndex < MapShape.Paths.Count; pathIndex++)
		{
			var route = MapShape.Paths[pathIndex];
			float accumulated = 0f;
			for (int point = 1; point < route.Length - 1; point++)
			{
				Vector2 direction = route[point + 1] - route[point];
				float length = direction.Length();
				if (length < 0.001f) continue;
				direction /= length;
				Vector2 normal = new(-direction.Y, direction.X);
				for (float step = accumulated; step < length; step += CurbSpacing)
				{
					accumulated = step + CurbSpacing - length;
					Vector2 center = route[point] + direction * step;
					foreach (float side in new[] { -1f, 1f })
					{
						// Am echten Weg entlang suchen (nach innen tasten), damit Kieselsteine
						// auch auf breitgezogenen Straßen (Gildengelände) den Asphalt-Rand finden.
						float offset = 3.9f * side;
						for (float trial = 2.5f; trial < 5.5f; trial += 0.1f)
						{
							float tx = center.X + normal.X * trial * side, tz = center.Y + normal.Y * trial * side;
							if (TerrainBuilder.PathEdgeDistance(tx, tz) >= 3.9f) { offset = trial * side; break; }
						}
						float x = center.X + normal.X * offset;
						float z = center.Y + normal.Y * offset;
						if (MapShape.InTown(x, z, 2f) || MapShape.DistanceToPortal(x, z) < 11f || TerrainBuilder.RiverDistance(x, z, 0) < 6f || Mathf.Abs(x) > 230f || Mathf.Abs(z) > 230f) continue;
						Vector3 position = new(x, TerrainBuilder.HeightAt(terrain, new Vector3(x, 0, z)), z);
						float scale = rng.RandfRange(0.065f, 0.09f);
						var basis = new Basis(Vector3.Up, rng.RandfRange(0f, Mathf.Tau)).Scaled(new Vector3(scale, scale * 0.75f, scale));
						output.Add(new Transform3D(basis, position - Vector3.Up * 0.06f));
					}
				}
			}
		}
		if (DebugEnv.Get("OBVERIO_DEBUGSCATTER") == "1") GD.Print($"[SCATTER] Wegkiesel {output.Count}, Weg 0 Punkte {(MapShape.Paths.Count > 0 ? MapShape.Paths[0].Length : -1)}, Bounds {model.Bounds}");
		model.Emit(root, "PathCurb", output, 70f, 24f);
	}

	/// <summary>
	/// Checks run from cheapest to dearest: the map square, then the per-map plant masks, then
	/// clearances from paths, the river, portals and towns. The terrain height is sampled only when
	/// all of these pass.
	/// </summary>
	private static bool Valid(Terrain3D terrain, int seed, float x, float z, Kind kind, out Vector3 position)
	{
		position = default;
		if (Mathf.Abs(x) > 230f || Mathf.Abs(z) > 230f) return false;
		if (TempleIsleSite.Is(GameSession.MapLevel) && !TempleIsleSite.AllowsPlants(x, z)) return false;
		// On this map the path clearance is scaled, so trees need 16 × 0.6 = 9.6 units from meadow
		// paths.
		if (SummitAbyssSite.Is(GameSession.MapLevel) && (!SummitAbyssSite.AllowsPlants(x, z) || SummitAbyssSite.MeadowPathDistance(x, z) < kind.PathClear * SummitAbyssPlantFactor)) return false;
		if (GuildLandSite.Is(GameSession.MapLevel) && !GuildLandSite.AllowsPlants(MapShape.CurrentKingdom, x, z)) return false;
		if (AdventureMaps.Is(GameSession.MapLevel) && !AdventureMaps.AllowsPlants(GameSession.MapLevel, x, z)) return false;
		if (MapShape.DistanceToPath(x, z) < kind.PathClear || TerrainBuilder.RiverDistance(x, z, seed) < 10f
			|| MapShape.DistanceToPortal(x, z) < 14f || MapShape.InTown(x, z, kind.Solid == Solid.Trunk ? 12f : 6f)) return false;
		position = new Vector3(x, TerrainBuilder.HeightAt(terrain, new Vector3(x, 0, z)), z);
		// Positions whose terrain height is below 1.6 are rejected.
		return position.Y >= 1.6f;
	}

	private static void AddSolid(Node3D root, Kind kind, Transform3D instance, Aabb bounds)
	{
		var scale = instance.Basis.Scale;
		if (kind.Solid == Solid.None) return;
		// The body takes the basis without scale, so the scale is applied to the shape sizes
		// instead. Layer 1 with mask 0 makes it an obstacle that scans for nothing itself.
		var body = new StaticBody3D { CollisionLayer = 1, CollisionMask = 0, Transform = new Transform3D(instance.Basis.Orthonormalized(), instance.Origin) };
		// The box is 70% of the scaled bounds and centred on the scaled bounds centre; the else
		// branch is a cylinder of radius 0.55 × scale.X spanning 0 to 4 above the origin.
		if (kind.Solid == Solid.Box) body.AddChild(new CollisionShape3D { Shape = new BoxShape3D { Size = bounds.Size * scale * 0.7f }, Position = bounds.GetCenter() * scale });
		else body.AddChild(new CollisionShape3D { Shape = new CylinderShape3D { Radius = 0.55f * scale.X, Height = 4f }, Position = new Vector3(0, 2f, 0) });
		root.AddChild(body);
	}

	/// <summary>
	/// Meshes are keyed by the number after the last "LOD" in their node name, so "X_LOD2" maps to
	/// 2; names without a number are ignored. A model without LOD0 returns null.
	/// </summary>
	private static Model LoadModel(Kind kind)
	{
		var scene = GD.Load<PackedScene>(Folder + kind.Model + ".fbx");
		if (scene == null) { GD.PushWarning("Modell nicht gefunden: " + kind.Model); return null; }
		var asset = scene.Instantiate<Node3D>();
		var meshes = new SortedDictionary<int, MeshInstance3D>();
		foreach (MeshInstance3D mesh in asset.FindChildren("*", nameof(MeshInstance3D)))
		{
			var nodeName = mesh.Name.ToString();
			int marker = nodeName.LastIndexOf("LOD", System.StringComparison.Ordinal);
			if (marker >= 0 && int.TryParse(nodeName[(marker + 3)..], out int lod)) meshes[lod] = mesh;
		}
		if (!meshes.TryGetValue(0, out var near)) { asset.QueueFree(); return null; }
		MeshInstance3D far = null;
		// The far mesh prefers LOD2, then LOD1, then LOD3. A failed TryGetValue resets far to
		// null, so far stays null if none exists.
		foreach (int lod in new[] { 2, 1, 3 }) if (meshes.TryGetValue(lod, out far)) break;
		var model = new Model { Near = Prepare(near, kind), NearTransform = ToRoot(near, asset), Bounds = near.GetAabb() };
		// The bounds are moved into the asset root space so they match the instance transforms
		// used by AddSolid.
		model.Bounds = ToRoot(near, asset) * model.Bounds;
		if (far != null) { model.Far = Prepare(far, kind); model.FarTransform = ToRoot(far, asset); }
		if (DebugEnv.Get("OBVERIO_DEBUGSCATTER") == "1") GD.Print($"[SCATTER] {kind.Model} Größe {model.Bounds.Size}");
		asset.QueueFree();
		return model;
	}

	private static Transform3D ToRoot(Node3D node, Node3D root)
	{
		Transform3D transform = Transform3D.Identity;
		// Parent transforms are multiplied on the left while walking up to root, excluding root
		// itself.
		for (Node3D current = node; current != null && current != root; current = current.GetParent() as Node3D) transform = current.Transform * transform;
		return transform;
	}

	private static Mesh Prepare(MeshInstance3D source, Kind kind)
	{
		// Materials are replaced on a duplicate of the mesh resource rather than on the loaded
		// one.
		var mesh = (Mesh)source.Mesh.Duplicate(false);
		for (int surfaceIndex = 0; surfaceIndex < mesh.GetSurfaceCount(); surfaceIndex++)
		{
			string texture = mesh.SurfaceGetMaterial(surfaceIndex)?.ResourceName ?? "";
			// Trees pick trunk or leaf textures by the surface material name; Pebbles01 and Rock02
			// reuse the Rock01 textures.
			string name = kind.Model == "Tree01"
				? (texture == "Trunk" ? "Trunk01" : "Leaf01")
				: (kind.Model == "Pebbles01" || kind.Model == "Rock02" ? "Rock01"
				: kind.Model == "Flowers01" ? "Flower01" : kind.Model);
			// Trunk surfaces stay opaque and back-culled, even on cutout kinds.
			bool cutout = kind.Cutout && texture != "Trunk";
			var material = new StandardMaterial3D
			{
				AlbedoTexture = GD.Load<Texture2D>("res://assets/stylized/textures/colored/" + name + "_ALB.png"),
				Roughness = 0.9f,
				AlbedoColor = kind.Tint ?? (kind.Model.StartsWith("Rock") || kind.Model == "Pebbles01" ? new Color(0.92f, 0.85f, 0.74f) : new Color(0.74f, 0.76f, 0.68f)),
				CullMode = cutout ? BaseMaterial3D.CullModeEnum.Disabled : BaseMaterial3D.CullModeEnum.Back
			};
			if (cutout)
			{
				material.Transparency = BaseMaterial3D.TransparencyEnum.AlphaScissor;
				material.AlphaScissorThreshold = 0.5f;
			}
			string normalPath = Folder + "textures/" + name + "_NRM.png";
			// Only surfaces using Rock01 textures get a normal map, and only if the file exists.
			if (name == "Rock01" && ResourceLoader.Exists(normalPath))
			{
				material.NormalEnabled = true;
				material.NormalTexture = GD.Load<Texture2D>(normalPath);
			}
			mesh.SurfaceSetMaterial(surfaceIndex, material);
		}
		return mesh;
	}

	private sealed class Model
	{
		public Mesh Near, Far;
		public Aabb Bounds;
		public Transform3D NearTransform = Transform3D.Identity, FarTransform = Transform3D.Identity;

		/// <summary>
		/// With a far mesh, the near mesh shows from 0 to nearRange and the far mesh from nearRange
		/// to farRange; otherwise the near mesh covers 0 to farRange. For Tree01 that is near 0–55
		/// and far 55–190, and AddMulti extends each end by 24.
		/// </summary>
		public void Emit(Node3D root, string name, List<Transform3D> instances, float farRange, float nearRange = NearRange)
		{
			if (instances.Count == 0) return;
			AddMulti(root, name + "_near", Near, NearTransform, instances, 0f, Far != null ? nearRange : farRange);
			if (Far != null) AddMulti(root, name + "_far", Far, FarTransform, instances, nearRange, farRange);
		}

		private static void AddMulti(Node3D root, string name, Mesh mesh, Transform3D meshTransform, List<Transform3D> instances, float begin, float end)
		{
			var cells = new Dictionary<(int x, int z), List<Transform3D>>();
			foreach (var tree in instances)
			{
				// Floor division places x = -5 in cell -1, whose anchor sits at -16.
				var cell = (Mathf.FloorToInt(tree.Origin.X / CellSize), Mathf.FloorToInt(tree.Origin.Z / CellSize));
				if (!cells.TryGetValue(cell, out var list)) cells[cell] = list = new List<Transform3D>();
				list.Add(tree);
			}
			foreach (var (cell, trees) in cells)
			{
				var anchor = new Vector3((cell.x + 0.5f) * CellSize, 0f, (cell.z + 0.5f) * CellSize);
				var multimesh = new MultiMesh { TransformFormat = MultiMesh.TransformFormatEnum.Transform3D, Mesh = mesh, InstanceCount = trees.Count };
				for (int index = 0; index < trees.Count; index++)
				{
					var instance = trees[index];
					// Instances are stored relative to the cell centre and the node sits at the
					// anchor, so the visibility range applies to each cell separately.
					instance.Origin -= anchor;
					// The mesh's offset inside the asset is applied first, then the instance
					// transform.
					multimesh.SetInstanceTransform(index, instance * meshTransform);
				}
				var node = new MultiMeshInstance3D { Name = $"{name}_{cell.x}_{cell.z}", Multimesh = multimesh, Position = anchor, CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
					VisibilityRangeBegin = begin, VisibilityRangeEnd = end > 0f ? end + 24f : 0f };
				root.AddChild(node);
			}
		}
	}
}
