/*
 * Builds the arena scene under a new "GuildArena" node from the level's obstacle list. Each
 * obstacle becomes a transform in a per-type list, and its collision shape goes on one shared
 * static body. Lava pools get their own meshes and lights. Edge decoration then appends to the
 * same lists before they become batched multimesh nodes or scattered models, so it has to run
 * first. The centre and start markers follow, and the variant number taken from the level picks
 * the stone colour, edge style, tint and mood. CreateLayout separately describes a small safe zone
 * around the arrival point.
 */
using System.Collections.Generic;
using Godot;
using GalbeTec;

// Builds a Guild War arena from shared arena data.
public static class GuildArena
{
	const float PortalSafeRadius = 6f;
	const float FarRange = 170f;

	/// <summary>
	/// The safe zone is a 6-unit circle around arrival point 0 for the current kingdom and level,
	/// and ring zones are turned off.
	/// </summary>
	public static MapLayoutData CreateLayout()
	{
		Vector3 arrival = MapShape.ArrivalPosition(GameSession.Kingdom, GameSession.MapLevel, 0);
		return new MapLayoutData
		{
			SafeZone = new SafeZoneData { X = arrival.X, Z = arrival.Z, Radius = PortalSafeRadius },
			RingZones = false,
		};
	}

	public static void Create(Node parent, GalbeTec.Terrain3D terrain)
	{
		int level = GameSession.MapLevel;
		int variant = GuildArenaSite.Variant(level);

		var root = new Node3D { Name = "GuildArena" };
		parent.AddChild(root);
		StandardMaterial3D stone = StoneMaterial(variant);

		// Every arena collision shape is a child of this one body, which sits on layer 1 and scans
		// no layers.
		var solids = new StaticBody3D { Name = "ArenaSolids", CollisionLayer = 1, CollisionMask = 0 };
		root.AddChild(solids);
		var pillars = new List<Transform3D>();
		var pillarCaps = new List<Transform3D>();
		var walls = new List<Transform3D>();
		var boulders = new List<Transform3D>();
		var stones = new List<Transform3D>();
		var trees = new List<Transform3D>();
		int lavaLights = 0;
		// index counts obstacles from 1 and seeds Hash01, so the same obstacle list always yields
		// the same heights, angles and rock picks. Offsets such as +50 or +70 keep each draw apart
		// from the angle draw.
		int index = 0;

		foreach (ArenaObstacle obstacle in GuildArenaSite.Obstacles(level))
		{
			index++;
			float ground = Ground(terrain, obstacle.X, obstacle.Z);
			// Only the tree and rock cases use this yaw.
			float angle = Hash01(index) * Mathf.Pi * 2f;
			switch (obstacle.Shape)
			{
				case ArenaShape.Pillar:
				{
					// A is the radius, because the unit cylinder is scaled by A in X and Z, and
					// height runs from 4.2 to 6.8. The mesh sinks 0.1 into the ground while the
					// collider does not. The caps are box slabs 2.7A and 2.8A wide at the top and
					// at the base.
					float height = 4.2f + Hash01(index + 50) * 2.6f;
					pillars.Add(new Transform3D(Basis.Identity.Scaled(new Vector3(obstacle.A, height, obstacle.A)), new Vector3(obstacle.X, ground + height * 0.5f - 0.1f, obstacle.Z)));
					pillarCaps.Add(new Transform3D(Basis.Identity.Scaled(new Vector3(obstacle.A * 2.7f, 0.45f, obstacle.A * 2.7f)), new Vector3(obstacle.X, ground + height - 0.1f, obstacle.Z)));
					pillarCaps.Add(new Transform3D(Basis.Identity.Scaled(new Vector3(obstacle.A * 2.8f, 0.4f, obstacle.A * 2.8f)), new Vector3(obstacle.X, ground + 0.1f, obstacle.Z)));
					AddCylinder(solids, new Vector3(obstacle.X, ground + height * 0.5f, obstacle.Z), obstacle.A, height);
					break;
				}
				case ArenaShape.Wall:
				{
					// A and B are half-extents, giving a 2A by 2B box 2.2 to 3.1 high. The visual
					// sinks 0.2 and the collider sits on the ground.
					float height = 2.2f + Hash01(index + 70) * 0.9f;
					walls.Add(new Transform3D(Basis.Identity.Scaled(new Vector3(obstacle.A * 2f, height, obstacle.B * 2f)), new Vector3(obstacle.X, ground + height * 0.5f - 0.2f, obstacle.Z)));
					AddBox(solids, new Vector3(obstacle.X, ground + height * 0.5f, obstacle.Z), new Vector3(obstacle.A * 2f, height, obstacle.B * 2f));
					break;
				}
				case ArenaShape.Tree:
				{
					// Trees get no collision shape here, and their scale runs from 0.5 to 0.75.
					float scale = 0.5f + Hash01(index + 90) * 0.25f;
					trees.Add(new Transform3D(new Basis(Vector3.Up, angle).Scaled(Vector3.One * scale), new Vector3(obstacle.X, ground - Sink * scale, obstacle.Z)));
					break;
				}
				case ArenaShape.Rock:
				{
					// The scale follows A, so A = 5 gives scale 1. A hash coin flip sends the rock
					// to the Rock01 list or the Rock02 list.
					float scale = obstacle.A * 0.2f;
					(Hash01(index + 110) < 0.5f ? stones : boulders).Add(new Transform3D(new Basis(Vector3.Up, angle).Scaled(new Vector3(scale, scale, scale)), new Vector3(obstacle.X, ground - Sink * scale, obstacle.Z)));
					break;
				}
				case ArenaShape.Lava:
					// lavaLights is passed by reference so the light cap counts across all pools.
					AddLavaPool(root, solids, obstacle, ground, ref lavaLights);
					break;
			}
		}

		// This must come before the AddMulti and PlaceModels calls, because it appends edge walls,
		// rocks and trees to these same lists.
		AddEdgeDecor(root, terrain, variant, walls, stones, boulders, trees);
		// The meshes are unit-sized, so each transform's scale gives the real dimensions.
		AddMulti(root, "Pillars", new CylinderMesh { TopRadius = 1f, BottomRadius = 1f, Height = 1f, RadialSegments = 10, Rings = 1 }, stone, pillars);
		AddMulti(root, "PillarCaps", new BoxMesh { Size = Vector3.One }, stone, pillarCaps);
		AddMulti(root, "Walls", new BoxMesh { Size = Vector3.One }, stone, walls);

		// Variant 3 is darker and variant 1 lighter; every other variant passes null. Trees get no
		// tint.
		Color? worldTint = variant == 3 ? new Color(0.36f, 0.31f, 0.3f, 1f)
			: variant == 1 ? new Color(0.62f, 0.58f, 0.52f, 1f) : (Color?)null;
		StylizedScatter.PlaceModels(root, "Rock01", stones, FarRange, worldTint);
		StylizedScatter.PlaceModels(root, "Rock02", boulders, FarRange, worldTint);
		StylizedScatter.PlaceModels(root, "Tree01", trees, FarRange);

		// Twin-islands layouts get no centre marker.
		bool twinIslands = GuildArenaSite.IsTwinIslands(level);
		if (!twinIslands)
			AddCenterMarker(root, terrain, level);
		root.AddChild(new WarObjectiveLayer { Name = "WarObjectives" });
		AddStartMarker(root, terrain, level, 0, new Color(0.3f, 0.6f, 1f, 1f));
		AddStartMarker(root, terrain, level, 1, new Color(1f, 0.35f, 0.3f, 1f));
		// The mood node goes under parent, not under the arena root.
		if (variant == 3)
			GuildArenaMood.Create(parent);
	}

	/// <summary>
	/// Sides 0 and 1 run along X at z = -b and z = +b, and sides 2 and 3 run along Z at x = -b and
	/// x = +b. b lies between half-0.5 and half+2, so items sit on or just past the edge. With half
	/// 40 and spacing 11, along takes -37, -26, …, 29, giving seven slots per side, each jittered
	/// by up to ±1.
	/// </summary>
	static void AddEdgeDecor(Node3D root, Terrain3D terrain, int variant,
		List<Transform3D> boxes, List<Transform3D> rocks, List<Transform3D> rocks2, List<Transform3D> trees)
	{
		float half = GuildArenaSite.For(GameSession.MapLevel).HalfSize;
		bool grove = variant == 2;
		bool junkWall = variant == 1;
		float spacing = grove ? 8f : junkWall ? 9f : 11f;
		// The seed keeps counting across all four sides, so each slot draws fresh values.
		int seed = 1000;
		for (int side = 0; side < 4; side++)
		{
			for (float along = -half + 3f; along < half - 2f; along += spacing)
			{
				seed++;
				float a = along + (Hash01(seed) - 0.5f) * 2f;
				float b = half - 0.5f + Hash01(seed + 3) * 2.5f;
				float x = side < 2 ? a : (side == 2 ? -b : b);
				float z = side < 2 ? (side == 0 ? -b : b) : a;
				float ground = Ground(terrain, x, z);
				float angle = Hash01(seed + 7) * Mathf.Pi * 2f;
				if (grove)
				{
					float scale = 0.55f + Hash01(seed + 11) * 0.3f;
					trees.Add(new Transform3D(new Basis(Vector3.Up, angle).Scaled(Vector3.One * scale), new Vector3(x, ground - Sink * scale, z)));
				}
				else if (junkWall)
				{
					if (Hash01(seed + 13) < 0.3f)
						continue; // gap
					float height = 2.5f + Hash01(seed + 17) * 3.5f;
					float length = 5f + Hash01(seed + 19) * 4f;
					// The box runs long along its edge: on sides 0 and 1 the length is in X with
					// 1.6 of thickness in Z. It sinks 0.5 and gets no collision shape.
					bool alongX = side < 2;
					boxes.Add(new Transform3D(Basis.Identity.Scaled(new Vector3(alongX ? length : 1.6f, height, alongX ? 1.6f : length)), new Vector3(x, ground + height * 0.5f - 0.5f, z)));
				}
				else
				{
					float scale = 0.7f + Hash01(seed + 23) * 0.6f;
					(Hash01(seed + 29) < 0.5f ? rocks : rocks2).Add(new Transform3D(new Basis(Vector3.Up, angle).Scaled(Vector3.One * scale), new Vector3(x, ground - Sink * scale, z)));
				}
			}
		}
	}

	/// <summary>
	/// The plane's side is 2(A+1), and the shader fades the glow between 82% and 100% of the
	/// inscribed radius, so the corners add nothing. For A = 5 the plane is 12 by 12, fully lit
	/// within about 4.9 and dark beyond 6. The collider is a radius-5 cylinder from ground to
	/// ground+3.
	/// </summary>
	static void AddLavaPool(Node3D root, StaticBody3D solids, ArenaObstacle pool, float ground, ref int lights)
	{
		var material = new ShaderMaterial { Shader = new Shader { Code = LavaShader } };
		root.AddChild(new MeshInstance3D
		{
			Name = "LavaPool",
			Mesh = new PlaneMesh { Size = new Vector2((pool.A + 1f) * 2, (pool.A + 1f) * 2) },
			MaterialOverride = material,
			Position = new Vector3(pool.X, ground + 0.08f, pool.Z),
			CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
		});
		AddCylinder(solids, new Vector3(pool.X, ground + 1.5f, pool.Z), pool.A, 3f);
		// At most two lights are created, and only for pools with A above 4.
		if (lights < 2 && pool.A > 4f)
		{
			lights++;
			root.AddChild(new OmniLight3D
			{
				Name = "LavaLight",
				LightColor = new Color(1f, 0.45f, 0.15f, 1f),
				LightEnergy = 1.6f,
				OmniRange = 24f,
				ShadowEnabled = false,
				Position = new Vector3(pool.X, ground + 3f, pool.Z),
			});
		}
	}

	static void AddCylinder(StaticBody3D body, Vector3 position, float radius, float height)
	{
		body.AddChild(new CollisionShape3D { Shape = new CylinderShape3D { Radius = radius, Height = height }, Position = position });
	}

	static void AddBox(StaticBody3D body, Vector3 position, Vector3 size)
	{
		body.AddChild(new CollisionShape3D { Shape = new BoxShape3D { Size = size }, Position = position });
	}

	static void AddMulti(Node3D root, string name, Mesh mesh, Material material, List<Transform3D> transforms)
	{
		// An empty list adds no node.
		if (transforms.Count == 0)
			return;
		var multiMesh = new MultiMesh { TransformFormat = MultiMesh.TransformFormatEnum.Transform3D, Mesh = mesh, InstanceCount = transforms.Count };
		for (int i = 0; i < transforms.Count; i++)
			multiMesh.SetInstanceTransform(i, transforms[i]);
		root.AddChild(new MultiMeshInstance3D { Name = name, Multimesh = multiMesh, MaterialOverride = material, CastShadow = GeometryInstance3D.ShadowCastingSetting.Off });
	}

	/// <summary>
	/// Colour components above 1 brighten the texture. Variants 0 and 3, and any number not listed,
	/// get the dark default. With culling disabled, both faces are drawn.
	/// </summary>
	static StandardMaterial3D StoneMaterial(int variant)
	{
		var material = new StandardMaterial3D { AlbedoTexture = GD.Load<Texture2D>("res://assets/terrain/stylized_rock_alb_ht.png") };
		material.AlbedoColor = variant switch
		{
			1 => new Color(1.5f, 1.42f, 1.28f, 1f),
			2 => new Color(1.0f, 0.96f, 0.9f, 1f),
			4 => new Color(1.2f, 1.1f, 0.95f, 1f),
			5 => new Color(1.0f, 1.02f, 1.1f, 1f),
			_ => new Color(0.4f, 0.34f, 0.32f, 1f),
		};
		material.Uv1Triplanar = true;
		material.Uv1Scale = new Vector3(0.18f, 0.18f, 0.18f);
		material.Roughness = 1.0f;
		material.CullMode = BaseMaterial3D.CullModeEnum.Disabled;
		return material;
	}

	static void AddCenterMarker(Node3D root, Terrain3D terrain, int level)
	{
		GuildArenaSite.Config site = GuildArenaSite.For(level);
		float radius = site.CenterRadius;
		float ground = Ground(terrain, 0, 0);
		Color color = new(1f, 0.82f, 0.35f, 1f);
		var marker = new Node3D { Name = "CenterMarker", Position = new Vector3(0, ground + 0.1f, 0) };
		root.AddChild(marker);
		// A 0.55-wide ring at full radius, a thinner one at half radius, and a faint additive disc
		// over the whole area.
		marker.AddChild(Flat(new TorusMesh { InnerRadius = radius - 0.55f, OuterRadius = radius, Rings = 48, RingSegments = 4 }, color, 1f, false));
		marker.AddChild(Flat(new TorusMesh { InnerRadius = radius * 0.5f - 0.3f, OuterRadius = radius * 0.5f, Rings = 36, RingSegments = 4 }, color, 0.8f, false));
		marker.AddChild(Flat(new CylinderMesh { TopRadius = radius, BottomRadius = radius, Height = 0.02f, RadialSegments = 48, Rings = 1 }, color, 0.16f, true));
		// The open-ended beacon is 16 tall and raised by 8 so its base rests at the marker. It
		// narrows from 0.9 to 0.35.
		MeshInstance3D beacon = Flat(new CylinderMesh { TopRadius = 0.35f, BottomRadius = 0.9f, Height = 16f, RadialSegments = 16, Rings = 1, CapTop = false, CapBottom = false }, color, 0.28f, true);
		beacon.Position = new Vector3(0, 8f, 0);
		marker.AddChild(beacon);
	}

	static void AddStartMarker(Node3D root, Terrain3D terrain, int level, int side, Color color)
	{
		(float x, float z) = GuildArenaSite.StartPoint(level, side);
		float radius = GuildArenaSite.For(level).StartRadius;
		float ground = Ground(terrain, x, z);
		var marker = new Node3D { Name = side == 0 ? "StartA" : "StartB", Position = new Vector3(x, ground + 0.1f, z) };
		root.AddChild(marker);
		marker.AddChild(Flat(new TorusMesh { InnerRadius = radius - 0.35f, OuterRadius = radius, Rings = 40, RingSegments = 4 }, color, 0.9f, false));
		marker.AddChild(Flat(new CylinderMesh { TopRadius = radius, BottomRadius = radius, Height = 0.02f, RadialSegments = 40, Rings = 1 }, color, 0.12f, true));
		float poleHeight = 5f;
		marker.AddChild(new MeshInstance3D
		{
			Mesh = new CylinderMesh { TopRadius = 0.07f, BottomRadius = 0.09f, Height = poleHeight, RadialSegments = 6, Rings = 1 },
			Position = new Vector3(0, poleHeight / 2f, 0),
			MaterialOverride = new StandardMaterial3D { AlbedoColor = new Color(0.25f, 0.2f, 0.16f, 1f) },
		});
		// The quad is turned 90° about Y and centred at z 0.95 with width 1.8, so it spans z 0.05
		// to 1.85 beside the pole and y 3.6 to 4.8 below the pole's top at 5.
		marker.AddChild(new MeshInstance3D
		{
			Mesh = new QuadMesh { Size = new Vector2(1.8f, 1.2f) },
			Position = new Vector3(0, 4.2f, 0.95f),
			RotationDegrees = new Vector3(0, 90f, 0),
			CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
			MaterialOverride = new StandardMaterial3D
			{
				AlbedoColor = color,
				ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
				CullMode = BaseMaterial3D.CullModeEnum.Disabled,
			},
		});
	}

	/// <summary>
	/// Translucent meshes use alpha with additive blending. Opaque ones turn alpha into darkening
	/// instead: alpha 0.8 makes (1, 0.82, 0.35) into (0.8, 0.656, 0.28).
	/// </summary>
	static MeshInstance3D Flat(Mesh mesh, Color color, float alpha, bool translucent)
	{
		var material = new StandardMaterial3D
		{
			ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
			AlbedoColor = new Color(color.R, color.G, color.B, alpha),
			Transparency = translucent ? BaseMaterial3D.TransparencyEnum.Alpha : BaseMaterial3D.TransparencyEnum.Disabled,
			BlendMode = translucent ? BaseMaterial3D.BlendModeEnum.Add : BaseMaterial3D.BlendModeEnum.Mix,
			CullMode = BaseMaterial3D.CullModeEnum.Disabled,
			NoDepthTest = false,
		};
		if (!translucent)
			material.AlbedoColor = color.Lerp(Colors.Black, 1f - alpha);
		return new MeshInstance3D { Mesh = mesh, MaterialOverride = material, CastShadow = GeometryInstance3D.ShadowCastingSetting.Off };
	}

	static float Ground(Terrain3D terrain, float x, float z)
	{
		// The height lookup takes a point with Y set to 0.
		return TerrainBuilder.HeightAt(terrain, new Vector3(x, 0, z));
	}

	/// <summary>
	/// The multiply-xor mixing wraps around inside unchecked. The low 24 bits are then divided by
	/// 2^24, so results are steps of 1/16777216 in [0, 1) and never reach 1.
	/// </summary>
	static float Hash01(int n)
	{
		unchecked
		{
			int h = n * 374761393 + 668265263;
			h = (h ^ (h >> 13)) * 1274126177;
			return ((h ^ (h >> 16)) & 0xFFFFFF) / 16777216f;
		}
	}

	/// <summary>
	/// The sink scales with the model, so scale 0.6 puts the origin 0.09 below ground.
	/// </summary>
	const float Sink = 0.15f;

	// Unlit molten-rock lava: dark cracks glowing orange, pulsing slowly, drawn additively.
	const string LavaShader = @"
shader_type spatial;
render_mode unshaded, blend_add, cull_disabled, depth_draw_never;

uniform vec3 glow : source_color = vec3(1.0, 0.36, 0.08);

float hash(vec2 p) { return fract(sin(dot(p, vec2(127.1, 311.7))) * 43758.5453); }
float noise(vec2 p) {
	vec2 i = floor(p); vec2 f = fract(p); f = f * f * (3.0 - 2.0 * f);
	return mix(mix(hash(i), hash(i + vec2(1, 0)), f.x), mix(hash(i + vec2(0, 1)), hash(i + vec2(1, 1)), f.x), f.y);
}

void fragment() {
	vec2 p = UV - vec2(0.5);
	float r = length(p) * 2.0;
	float n = noise(UV * 6.0 + vec2(TIME * 0.12, -TIME * 0.08)) * 0.6 + noise(UV * 15.0 - TIME * 0.18) * 0.4;
	float body = (1.0 - smoothstep(0.82, 1.0, r)) * (0.55 + 0.45 * n);
	float pulse = 0.8 + 0.2 * sin(TIME * 1.5 + UV.x * 5.0);
	ALBEDO = glow * body * pulse * 1.5;
}
";
}
