/*
 * Turns airship deaths reported in battle effects into crash visuals, and adds smoke and fire to
 * living airships as their health drops. DrawAirshipCrashes is the per-frame entry point. It
 * resets on a wave change or a clock rewind, advances a private crash clock, and spawns one crash
 * record per new death Id. While a crash is in its dive it draws the intact model; after landing
 * it hands off to DrawBrokenAirship. That method lazily splits the hull into section meshes cached
 * per model and simulates them as bouncing debris. Fragment draws collected in
 * airshipFragmentDraws are submitted later by DrawAirshipFragmentMeshes, and
 * ReleaseAirshipFragments destroys the cached section meshes.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace Pritanor {
public sealed partial class BattlePresentation
{
    /// <summary>
    /// Raised once per crash, when its debris is first created. It receives the wreck point at
    /// terrain height and a flag that is true only when the crash model is FriendlyCount+24.
    /// </summary>
    public System.Action<Vector3, bool> AirshipGroundImpact;
    /// <summary>
    /// When this many crashes exist, the oldest one (index 0) is dropped before a new one is added.
    /// </summary>
    public const int MaxAirshipCrashes = 8;
    /// <summary>
    /// Crashes are removed at this age, and over their final second the drawn scale fades linearly
    /// to zero.
    /// </summary>
    public const float AirshipCrashLifetime = 14f;

    /// <summary>
    /// Crash ages are measured against this clock rather than the battle clock. It keeps advancing
    /// while the battle is not running.
    /// </summary>
    float airshipCrashClock;
    BodyArrowLayout[] bodyArrowLayouts;

    public const int MaxAcidStatusMembers = 96;

    int acidStatusMembers;

    public const int MaxDarkArmyAccents = 96;

    const float DaybreakHoverHeight = 2.6f;
    const float DaybreakLandingSeconds = 0.7f;
    public const int MaxFrostStatusEnemies = 192;
    public const int MaxFrostStatusFriendlies = 192;
    public const int MaxFrostGroundAreas = 24;

    Mesh[] frostMeshes;
    Material frostMaterial;

    public const int MaxDetailedGraveRises = 32;

    Mesh[] graveMeshes;
    Material[] graveMaterials;

    public const float GyrocopterCrashFallSeconds = 1.7f;
    public const float GyrocopterCrashLifetime = 7f;
    public const int MaxGyrocopterCrashes = 32;
    public const int MaxDetailedGyrocopterCrashes = 12;

    Vector3 holyBladeCenter;
    bool holyBladeLocated;

    public const int MaxShieldArrowShaftsPerFrame = 256;

    bool shieldArrowLayoutReady;
    Bounds shieldArrowFace;
    int shieldArrowShafts;
    readonly Mesh[] meshes;
    readonly List<Matrix4x4>[] groups;
    readonly List<Vector4>[] motionGroups;
    readonly List<Vector4>[] ownerGroups;
    OnlineCoordinator snapshotView;
    ReplicaPresentationBuffer replicaView;
    Camera viewCamera;
    bool frustumReady;
    bool fadeAllies;
    public const float AlliedOpacity = 0.38f;
    readonly Vector4[] rigInfo;
    readonly Material[] rankMaterials;
    readonly Material paletteMaterial;
    readonly Mesh cube;
    readonly Material[] particleMaterials;

    public const int MaxShieldwallDetails = 96;
    public const int MaxShieldwallCastCrests = 32;
    const int MaxTempestSegments = 1536;
    const int MaxTempestHalos = 192;
    public const int MaxBurnVisualEnemies = 192;
    public const int MaxDetailedSapperEffects = 96;
    public const int MaxShadowStepEffects = 24;
    public const int MaxDetailedSiegeEffects = 96;
    public const int MaxDetailedSupportEffects = 96;

    Bounds vanguardShieldFace;
    bool vanguardShieldReady;
    int shieldwallDetails;
    int shieldwallCrests;
    const float VanguardGuardAngle = -1.13f;

    readonly Material ghostGood;
    readonly Material ghostBad;
    CanyonTerrain lightingTerrain;
    int enemyTorchBearers;
    int friendlyTorchBearers;

    public const int MaxEnemyTorchBearers = 32;
    public const int MaxFriendlyTorchBearers = 128;
    /// <summary>
    /// Holds this frame's fragment draws only. The list is cleared at the start of
    /// DrawAirshipCrashes and filled by DrawBrokenAirship for visible crashes.
    /// </summary>
    public IReadOnlyList<AirshipFragmentDraw> AirshipFragments {
        get { return airshipFragmentDraws; }
    }
    /// <summary>
    /// Splits a model's mesh into at most 18 sections and caches them per model, so the split runs
    /// once per model. Empty buckets produce no section. Sections from buckets 9 to 17 are flagged
    /// Balloon.
    /// </summary>
    AirshipSection[] AirshipSections(int model) {
        AirshipSection[] existing;
        if (airshipSections.TryGetValue(model,out existing)) return existing;
        var source=meshes[model];
        var verts=source.vertices;
        var normals=source.normals;
        var uvs=source.uv;
        var triangles=source.triangles;

        var bounds=source.bounds;

        // Split the hull into a 3x3 footprint grid, with a separate upper
        // layer above 46 percent of its height.
        var buckets=new List<int>[18];
        for(int i=0;i<buckets.Length;i++)
            buckets[i]=new List<int>();
        // Triangles are classified by their centroid, so a triangle straddling this height goes
        // wholly to one layer.
        float hullTop=bounds.min.y+bounds.size.y*0.46f;
        for(int i=0;i<triangles.Length;i+=3)
        {
            var center=(verts[triangles[i]]+verts[triangles[i+1]]+
                verts[triangles[i+2]])/3f;
            // InverseLerp maps the centroid to 0..1 across the bounds, and times 3 gives the
            // column. A centroid at 0.5 gives (int)1.5 = 1, while one on the max edge gives 3,
            // which is clamped to 2.
            int x=Mathf.Clamp(
                (int)(Mathf.InverseLerp(bounds.min.x,bounds.max.x,center.x)*3f),
                0,2);
            int z=Mathf.Clamp(
                (int)(Mathf.InverseLerp(bounds.min.z,bounds.max.z,center.z)*3f),
                0,2);
            // For example, x=2 and z=1 above hullTop gives bucket 2+3+9 = 14.
            int bucket=x+z*3+(center.y>hullTop?9:0);
            var indices=buckets[bucket];
            indices.Add(triangles[i]);
            indices.Add(triangles[i+1]);
            indices.Add(triangles[i+2]);
        }

        var sections=new List<AirshipSection>(18);
        for(int bucket=0;bucket<buckets.Length;bucket++)
        {
            var source_indices=buckets[bucket];
            if(source_indices.Count==0) continue;
            var points=new Vector3[source_indices.Count];
            var sectionNormals=new Vector3[source_indices.Count];
            var sectionUvs=new Vector2[source_indices.Count];
            var sectionTriangles=new int[source_indices.Count];
            // The bounds are seeded from the first vertex rather than the origin, so the origin is
            // never pulled into a section's box.
            var sectionBounds=new Bounds(verts[source_indices[0]],Vector3.zero);
            foreach(int vertex in source_indices)
                sectionBounds.Encapsulate(verts[vertex]);
            for(int i=0;i<source_indices.Count;i++)
            {
                int vertex=source_indices[i];
                // Each triangle corner becomes its own vertex, shifted so the section mesh is
                // centred on its own bounds. The debris transform then rotates each piece about
                // that centre.
                points[i]=verts[vertex]-sectionBounds.center;
                sectionTriangles[i]=i;
                // Falls back to up normals and zero UVs when the source arrays do not match the
                // vertex count.
                sectionNormals[i]=normals.Length==verts.Length
                    ? normals[vertex] : Vector3.up;
                sectionUvs[i]=uvs.Length==verts.Length
                    ? uvs[vertex] : Vector2.zero;
            }
            var mesh=new Mesh();
            mesh.name=source.name+" broken section "+bucket;
            // The section is unindexed (one vertex per corner), so large sections may need 32-bit
            // indices.
            mesh.indexFormat=IndexFormat.UInt32;
            mesh.vertices=points;
            mesh.normals=sectionNormals;
            mesh.uv=sectionUvs;
            mesh.triangles=sectionTriangles;
            mesh.RecalculateBounds();
            sections.Add(new AirshipSection(){
                Mesh=mesh,Center=sectionBounds.center,Balloon=bucket>=9});
        }
        var result=sections.ToArray();
        airshipSections.Add(model,result);
        return result;
    }
    /// <summary>
    /// Builds one debris piece per cached section. Each piece is placed where that section sits in
    /// the resting hull at crash.End, and gets an outward and upward launch.
    /// </summary>
    void BreakAirshipOnGround(AirshipCrash crash)
    {
        crash.Debris=new List<AirshipDebris>(18);
        int i=0;
        foreach(var section in AirshipSections(crash.Model))
        {
            float seed=i*2.39996f+crash.Seed*0.37f;
            // Converts the section's offset from the mesh centre into world space with the crash's
            // rest rotation and scale.
            var offset=crash.Rest*(
                (section.Center-meshes[crash.Model].bounds.center)*crash.Scale);
            var radialAway=new Vector3(offset.x,0,offset.z);
            // Sections lying within 1 unit of the vertical axis have no useful outward direction,
            // so a seed-based horizontal direction is used instead.
            if(radialAway.sqrMagnitude<1f)
                radialAway=new Vector3(Mathf.Sin(seed),0,Mathf.Cos(seed));
            // Horizontal launch speed is 4 to 8.2 (4+(i%4)*1.4) and upward speed is 4 to 8, so
            // neighbouring pieces separate differently.
            crash.Debris.Add(new AirshipDebris(){
                Section=section, Position=crash.End+offset,
                Rotation=crash.Rest,
                Velocity=radialAway.normalized*(4f+(i%4)*1.4f)
                    +Vector3.up*(4f+(i%3)*2f),
                Spin=new Vector3(45f+(i%4)*31f,25f+(i%5)*17f,
                    60f-(i%3)*50f)
            });
            i++;
        }
        var impact=crash.End;
        // The event position sits on the terrain, or at y=0 when no terrain is set.
        impact.y=lightingTerrain!=null
            ? lightingTerrain.GroundHeight(impact) : 0f;
        AirshipGroundImpact?.Invoke(impact,crash.Model==FriendlyCount+24);
    }

    // Runs once the crashed mesh reaches the ground. Every fragment has an
    // independent per-frame ballistic state grounded on the terrain height.
    void DrawBrokenAirship(AirshipCrash crash,float impact,float delta,
        float fade,bool visible)
    {
        // `impact` is seconds since landing. Debris is created here on the first landed frame,
        // which is why that first call's delta is capped by landedAge in DrawAirshipCrashes.
        if(crash.Debris==null) BreakAirshipOnGround(crash);
        int particleIndex=0;
        foreach(var debris in crash.Debris)
        {
            // Balloon sections squash vertically to 24% over 2.2 s after landing. At impact 1.1
            // the smoothstep of 0.5 is 0.5, giving a height factor of 0.62.
            float deflate=debris.Section.Balloon
                ? Mathf.Lerp(1,0.24f,Mathf.SmoothStep(0,1,
                    Mathf.Clamp01(impact/2.2f)))
                : 1;
            var scale=new Vector3(1,deflate,1)*crash.Scale;
            // The frame delta is capped at 0.25 s and integrated in steps of at most 1/30 s, so a
            // 0.1 s frame runs about three steps. This keeps fast debris from sinking deeply
            // between ground checks.
            float remaining=Mathf.Min(delta,0.25f);
            while(remaining>0)
            {
                float dt=Mathf.Min(remaining,1f/30f);
                remaining-=dt;
                debris.Velocity+=Vector3.down*16f*dt;
                debris.Position+=debris.Velocity*dt;
                debris.Rotation=Quaternion.Euler(debris.Spin*dt)*debris.Rotation;
                var extents=Vector3.Scale(
                    debris.Section.Mesh.bounds.extents,scale);
                // This is the half-height of the rotated, scaled section box. Adding it to the
                // ground height keeps the lowest box corner on the terrain, plus a 0.04 gap.
                float support=Mathf.Abs(
                    (debris.Rotation*Vector3.right).y)*extents.x
                    + Mathf.Abs((debris.Rotation*Vector3.up).y)*extents.y
                    + Mathf.Abs((debris.Rotation*Vector3.forward).y)
                        *extents.z;
                float floor=(lightingTerrain!=null
                    ? lightingTerrain.GroundHeight(debris.Position) : 0f)
                    +support+0.04f;
                // Each contact keeps 70% of horizontal speed and 45% of spin. The first two
                // contacts rebound at 22% of vertical speed, the third kills vertical speed, and
                // the fourth stops the piece entirely.
                if(debris.Position.y<=floor)
                {
                    debris.Position.y=floor;
                    debris.Bounces++;
                    debris.Velocity=new Vector3(
                        debris.Velocity.x*0.7f,
                        debris.Bounces<3
                            ? Mathf.Abs(debris.Velocity.y)*0.22f : 0f,
                        debris.Velocity.z*0.7f);
                    debris.Spin*=0.45f;
                    if(debris.Bounces>3)
                    {
                        debris.Velocity=Vector3.zero;
                        debris.Spin=Vector3.zero;
                    }
                }
            }
            // Physics above runs even for crashes out of view; only the draws and particles below
            // depend on visibility.
            if(visible)
                airshipFragmentDraws.Add(new AirshipFragmentDraw(){
                    Mesh=debris.Section.Mesh,Star=crash.Star,
                    Matrix=Matrix4x4.TRS(
                        debris.Position,debris.Rotation,scale*fade)});
            if(visible) {
                // Post-increment means fragments 0, 3, 6 and so on get ground dust. The counter
                // advances only for visible crashes.
                if(particleIndex++%3==0)
                {
                    var center=debris.Position;
                    center.y=(lightingTerrain!=null
                        ? lightingTerrain.GroundHeight(center) : 0f)+0.25f;
                    for(int puff=0;puff<4;puff++)
                    {
                        // Each of the four puffs cycles through 0..1 each 1/1.2 s, offset by a
                        // quarter cycle, and shrinks as it rises.
                        float rise=Mathf.Repeat(
                            impact*1.2f+puff*0.25f+particleIndex*0.13f,1);
                        Particle(puff==0?10:5,center
                            +Vector3.up*(0.4f+rise*1.8f),
                            new Vector3(0.65f,1.6f,0.65f)*(1-rise)*fade,
                            Quaternion.Euler(
                                0,particleIndex*35,
                                Mathf.Sin(impact*9+puff)*16));
                    }
                }
            }
        }
        if(!visible) return;
        var bodyCenter=crash.End;
        bodyCenter.y=(lightingTerrain!=null
            ? lightingTerrain.GroundHeight(bodyCenter) : 0f)+0.14f;
        // Effects are at full size for the FriendlyCount+24 model and 65% for every other model.
        float airship=crash.Model==FriendlyCount+24 ? 1f : 0.65f;
        // The central burst shrinks from full size to nothing over the first 0.55 s after landing.
        float burst=Mathf.Clamp01(1-impact/0.55f);
        Particle(12,
            bodyCenter+Vector3.up*4f,
            Vector3.one*(8+impact*12)*burst*airship);
        for(int i=0;i<24;i++)
        {
            float angle=i*2.39996f;
            var direction=new Vector3(Mathf.Sin(angle),0,Mathf.Cos(angle));
            float age=Mathf.Clamp01(impact/2.8f);
            // Ramps in over the first 0.125 s and fades out by 2.8 s. At impact 1.4 it is 1 ×
            // (1-0.5) = 0.5.
            float reliability=Mathf.Clamp01(impact*8)*(1-age);
            float outward=Mathf.Clamp01(impact/0.9f);
            var position=bodyCenter+direction*(3+outward*8)*airship
                +Vector3.up*(3+outward*(6+i%4))*airship;
            // After 1.15 s, the particle type switches from types 10 and 5 to type 11.
            Particle(impact<1.15f
                    ? (i%3==0?10:5) : 11,
                position,Vector3.one*(3+reliability*4.5f)*reliability*airship,
                Quaternion.Euler(i*37,age*70,15));
            // A ground shock ring spreads out to 15 units (times the size factor) over 1.5 s,
            // shrinking as it goes.
            if(impact<1.5f)
            {
                float shock=impact/1.5f;
                var ground=bodyCenter+direction*shock*15*airship;
                ground.y=(lightingTerrain!=null
                    ? lightingTerrain.GroundHeight(ground) : 0f)+0.3f;
                Particle(i%3==0?6:11,ground,
                    new Vector3(2.2f,0.9f,2.2f)*(1-shock)*airship,
                    Quaternion.Euler(0,angle*Mathf.Rad2Deg,0));
            }
            if(impact<3)
            {
                // Sparks follow arcs of height impact*(8+i%4) - 4*impact², held at least 0.2 above
                // bodyCenter, and shrink to nothing by 3 s.
                var ring=bodyCenter+direction*impact*(3+i%5)*airship
                    +Vector3.up*Mathf.Max(0.2f,
                        impact*(8+i%4)-4*impact*impact);
                Particle(i%3==0 ? 8 : 10,ring,
                    Vector3.one*0.22f*(1-impact/3)*airship);
            }
        }
        // A durable scorched ash field under the wreck.
        for(int i=0;i<9;i++)
        {
            // The field is a 3x3 grid at offsets -2.8, 0 and 2.8, fading only with the crash
            // lifetime.
            var ash=bodyCenter+new Vector3(
                (i%3-1)*2.8f,0,(i/3-1)*2.8f)*airship;
            ash.y=(lightingTerrain!=null
                ? lightingTerrain.GroundHeight(ash) : 0f)+0.07f;
            Particle(11,ash,
                new Vector3(3.5f,0.05f,3.5f)*airship*fade,
                Quaternion.Euler(0,i*23,0));
        }
    }
    /// <summary>
    /// Submits each collected fragment as its own RenderMesh call and updates the frame's draw,
    /// instance and triangle counters.
    /// </summary>
    void DrawAirshipFragmentMeshes()
    {
        foreach(var draw in airshipFragmentDraws)
        {
            // The property block is shared, so it is cleared and the motion, owner and rig vectors
            // are zeroed for each fragment. This prevents values from other draws leaking in.
            motionProperties.Clear();
            motionProperties.SetVector(MotionId,Vector4.zero);
            motionProperties.SetVector(OwnerId,Vector4.zero);
            motionProperties.SetVector(RigId,Vector4.zero);
            // The rank material is chosen by Star-1 clamped into range, so star 0 uses material 0
            // and stars above the array length use the last one.
            var render=new RenderParams(rankMaterials[
                Mathf.Clamp(draw.Star-1,0,rankMaterials.Length-1)])
            {
                matProps=motionProperties,
                shadowCastingMode=ShadowCastingMode.TwoSided,
                receiveShadows=true
            };
            Graphics.RenderMesh(ref render,draw.Mesh,0,draw.Matrix);
            LastDrawCalls++;
            LastInstances++;
            LastSubmittedTriangles+=draw.Mesh.GetIndexCount(0)/3;
        }
    }
    /// <summary>
    /// Clears crash state before destroying the cached section meshes, so no draw list still refers
    /// to them.
    /// </summary>
    void ReleaseAirshipFragments()
    {
        ResetAirshipCrashes();
        foreach(var entry in airshipSections.Values)
            foreach(var section in entry)
            {
                // Object.Destroy cannot be used outside play mode, so edit-mode cleanup uses
                // DestroyImmediate.
                if(Application.isPlaying)
                    Object.Destroy(section.Mesh);
                else
                    Object.DestroyImmediate(section.Mesh);
            }
        airshipSections.Clear();
    }
    public int AirshipCrashCount => airshipCrashes.Count;
    static bool IsAirship(EnemyKind kind) {
        return kind==EnemyKind.OrcAirship
            || kind==EnemyKind.OrcWarAirship
            || kind==EnemyKind.OrcLightGunship;
    }
    /// <summary>
    /// Setting airshipCrashWave to -1 makes the next DrawAirshipCrashes call see a wave mismatch
    /// and reinitialise its clocks from the current clock.
    /// </summary>
    void ResetAirshipCrashes() {
        airshipCrashes.Clear();
        airshipFragmentDraws.Clear();
        seenAirshipDeaths.Clear();
        recentAirshipDeaths.Clear();
        airshipCrashWave=-1;
        lastAirshipSimulationClock=-1f;
        airshipCrashClock=0f;
    }
    /// <summary>
    /// Adds a damage wobble to the yaw facing. Stress is 0 at 75% health or above and 1 at zero
    /// health. At 37.5% health, stress is 0.5, giving about ±1.5° pitch and a 1.5° to 3.5° roll.
    /// The roll direction comes from Id parity.
    /// </summary>
    public static Quaternion AirshipBodyTurn(
        EnemyState ship,float facing,float clock)
    {
        float health=Mathf.Clamp01(ship.Health/Mathf.Max(1f,ship.MaxHealth));
        float stress=Mathf.Clamp01((0.75f-health)/0.75f);
        float side=ship.Id%2==0 ? 1 : -1;
        return Quaternion.Euler(0,facing,0)*Quaternion.Euler(
            Mathf.Sin(clock*1.7f+ship.Id)*stress*3,0,
            side*stress*(5+Mathf.Sin(clock*2.2f)*2));
    }
    /// <summary>
    /// Rotor speed drops to 45% at zero health, and a sine jitter of up to 26° grows as health
    /// falls.
    /// </summary>
    static float AirshipPropellerAngle(EnemyState ship,float clock,float speed)
    {
        float health=Mathf.Clamp01(ship.Health/Mathf.Max(1f,ship.MaxHealth));
        return clock*speed*Mathf.Lerp(0.45f,1,health)
            +Mathf.Sin(clock*23)*(1-health)*26;
    }
    /// <summary>
    /// Adds nothing at 75% health or above. Below 75% there is one smoke outlet, below 50% there
    /// are two plus fire, and below 25% there are three plus falling strands. The positions are in
    /// hull space, carried by turn and scale.
    /// </summary>
    void DrawAirshipDamage(EnemyState ship,Vector3 shown,
        Quaternion turn,float scale,float clock)
    {
        float health=ship.Health/Mathf.Max(1f,ship.MaxHealth);
        if(health>=0.75f) return;
        int outlets=health<0.25f ? 3 : health<0.5f ? 2 : 1;
        for(int outlet=0;outlet<outlets;outlet++)
        {
            // Outlets alternate between the left and right sides and step 1.7 units further back
            // each time.
            var local=new Vector3(outlet%2==0 ? 2.25f : -2.25f,3.2f,
                1.9f-outlet*1.7f);
            for(int puff=0;puff<7;puff++)
            {
                float rise=Mathf.Repeat(clock*(0.42f+outlet*0.05f)
                    +puff/7f,1);
                var position=shown+turn*(local+new Vector3(
                    Mathf.Sin(puff*2+clock)*rise*0.4f,rise*6,-rise*1.8f))
                    *scale;
                Particle(puff<2?6:11,position,
                    Vector3.one*(0.32f+rise*1.3f)*(1-rise)*scale,
                    Quaternion.Euler(puff*37,clock*24,20));
            }
            if(health<0.5f)
            {
                for(int fire=0;fire<4;fire++)
                {
                    float flicker=Mathf.Repeat(
                        clock*1.6f+fire*0.25f+outlet*0.17f,1);
                    var position=shown+turn*(local+new Vector3(
                        Mathf.Sin(fire*3+clock*5)*0.13f,flicker*1.6f,
                        0))*scale;
                    Particle(fire==0?10:5,position,new Vector3(
                        0.28f*(1-flicker),0.7f*(1-flicker),
                        0.22f*(1-flicker))*scale,
                        turn*Quaternion.Euler(
                            0,0,Mathf.Sin(clock*9+fire)*15));
                }
                float residual=Mathf.Repeat(clock*0.8f+outlet*0.3f,1);
                Particle(10,shown+turn*(local+new Vector3(
                    0.3f,residual*3,-residual))*scale,
                    Vector3.one*0.07f*(1-residual)*scale);
            }
        }
        if(health<0.25f)
        {
            for(int strand=0;strand<3;strand++)
            {
                float fall=Mathf.Repeat(clock*0.22f+strand/3f,1);
                var position=shown+turn*new Vector3(
                    1.5f+fall*0.8f,2.5f-fall*fall*5,
                    1-strand)*scale;
                Particle(8,position,new Vector3(
                    0.35f,0.08f,0.6f)*(1-fall)*scale,
                    Quaternion.Euler(fall*280,strand*80,fall*190));
            }
        }
    }
    /// <summary>
    /// A cheap support estimate from the rotated bounding box, evaluated every dive frame.
    /// </summary>
    float AirshipSupport(int model,Quaternion turn,float scale)
    {
        var bounds=meshes[model].bounds;
        var extents=bounds.extents*scale;
        // Projected body support, make the hull tilt rather than float flat.
        return Mathf.Abs((turn*Vector3.right).y)*extents.x
            + Mathf.Abs((turn*Vector3.up).y)*extents.y
            + Mathf.Abs((turn*Vector3.forward).y)*extents.z;
    }
    /// <summary>
    /// The exact depth of the lowest vertex below the mesh centre under this rotation and scale.
    /// Mesh.vertices returns a copy, and here it is only called when a crash spawns.
    /// </summary>
    float AirshipMeshSupport(int model,Quaternion turn,float scale)
    {
        var mesh=meshes[model];
        var center=mesh.bounds.center;
        float support=0;
        foreach(var raw in mesh.vertices)
            support=Mathf.Max(support,-(turn*((raw-center)*scale)).y);
        return support;
    }
    /// <summary>
    /// The horizontal path follows a smoothstep, while height follows t², so at t=0.5 the hull has
    /// moved half the way across but dropped only a quarter.
    /// </summary>
    Vector3 AirshipCrashCenter(AirshipCrash crash,float age)
    {
        // A hard initial thrust loss, then a gravity-rate plunge. The slow early
        // descent reads as an out-of-control dive rather than a weak drift.
        float t=Mathf.Clamp01(age/crash.Fall);
        var center=Vector3.Lerp(crash.Start,crash.End,Mathf.SmoothStep(0,1,t));
        center.y=Mathf.Lerp(crash.Start.y,crash.End.y,t*t);
        return center;
    }
    void DrawAirshipCrashes(BattleSimulation battle,float clock,
        float idleDelta=-1f)
    {
        airshipFragmentDraws.Clear();
        // Starts over when the wave changes or the clock jumps back more than 0.1 s, for example
        // on a replay rewind.
        if(airshipCrashWave!=battle.WaveNumber
            || clock<lastAirshipSimulationClock-0.1f)
        {
            ResetAirshipCrashes();
            airshipCrashWave=battle.WaveNumber;
            airshipCrashClock=clock;
            lastAirshipSimulationClock=clock;
        }
        float simulated=Mathf.Max(0,clock-lastAirshipSimulationClock);
        lastAirshipSimulationClock=clock;
        // Reused by preview/replica frames: advance elapsed time, not a repeated
        // simulated clock. This keeps a 14-second crash visually alive.
        airshipCrashClock+=battle.Running
            ? simulated
            : Mathf.Max(simulated,idleDelta>=0 ? idleDelta : Time.unscaledDeltaTime);
        // From here, `clock` means crash time, so Born and the ages below use the private crash
        // clock.
        clock=airshipCrashClock;
        // Spawn fresh server deaths by their never-reused stable Id, so a reused
        // enemy slot never transfers an existing crash.
        foreach(var effect in battle.Effects) {
            // Only type-2 effects for the three airship kinds count. HashSet.Add returns false for
            // an Id already seen, which stops duplicate crashes.
            if(effect.Type!=2||!IsAirship((EnemyKind)effect.VictimKind)
                || !seenAirshipDeaths.Add(effect.Id)) continue;
            recentAirshipDeaths.Enqueue(effect.Id);
            // Only the 128 most recent death Ids are remembered; older ones are forgotten in
            // arrival order.
            if(recentAirshipDeaths.Count>128)
                seenAirshipDeaths.Remove(recentAirshipDeaths.Dequeue());
            if(airshipCrashes.Count>=MaxAirshipCrashes)
                airshipCrashes.RemoveAt(0);
            var kind=(EnemyKind)effect.VictimKind;
            // The victim scale is raised to at least 1 before being multiplied in.
            float scale=EnemyBodyScale(kind)
                *BattleSimulation.EnemyVisualScale(effect.VictimStar)
                *Mathf.Max(1f,effect.VictimScale);
            var crash=new AirshipCrash{
                Model=FriendlyCount+effect.VictimKind,
                Star=effect.VictimStar,Seed=effect.Id,
                Facing=effect.VictimFacing,Scale=scale,
                // Back-date the birth by the effect's elapsed life.
                Born=clock-Mathf.Max(0,effect.MaxLife-effect.Life),
                // All classes crash-dive first; War Airships longest.
                Fall=kind==EnemyKind.OrcWarAirship ? 5 : 4
            };
            var facing=Quaternion.Euler(0,crash.Facing,0);
            // The rest pose keeps the facing yaw and adds an 18° pitch and a 28° roll.
            crash.Rest=facing*Quaternion.Euler(18,0,28);
            // Start is the hull centre in world space, not the model pivot, which is why
            // drawOrigin later subtracts the rotated centre again.
            crash.Start=effect.From+facing*(meshes[crash.Model].bounds.center
                *scale);
            // The wreck lands 3.5 units to the side and 5.5 units ahead, in the ship's own frame.
            crash.End=crash.Start+facing*new Vector3(3.5f,0,5.5f);
            float groundY=lightingTerrain!=null
                ? lightingTerrain.GroundHeight(crash.End) : 0;
            crash.RestSupport=AirshipMeshSupport(crash.Model,crash.Rest,scale);
            // Lifts the resting centre by the exact mesh support so the tilted hull touches the
            // ground with a 0.08 gap.
            crash.End.y=groundY+crash.RestSupport+0.08f;
            airshipCrashes.Add(crash);
        }
        // Iterates backwards so RemoveAt does not skip the next crash.
        for(int ship=airshipCrashes.Count-1;ship>=0;ship--)
        {
            var crash=airshipCrashes[ship];
            float age=clock-crash.Born;
            if(age>=AirshipCrashLifetime)
            {
                airshipCrashes.RemoveAt(ship);
                continue;
            }
            float fallT=Mathf.Clamp01(age/crash.Fall);
            // Stays at 1 until age 13, then drops linearly; at age 13.5 it is 0.5.
            float fade=Mathf.Clamp01(AirshipCrashLifetime-age);
            float scale=crash.Scale*fade;
            var turn=Quaternion.Slerp(
                Quaternion.Euler(0,crash.Facing,0),crash.Rest,
                Mathf.SmoothStep(0,1,fallT));
            var center=AirshipCrashCenter(crash,age);
            // Over the last 30% of the dive, support blends from the box estimate to the exact
            // rest support, so the landing pose matches the broken remains.
            float support=Mathf.Lerp(
                AirshipSupport(crash.Model,turn,scale),
                crash.RestSupport*fade,
                Mathf.SmoothStep(0,1,Mathf.InverseLerp(0.7f,1,fallT)));
            if(lightingTerrain!=null)
                center.y=Mathf.Max(center.y,
                    lightingTerrain.GroundHeight(center)+support+0.08f);
            // Once modular fragments are loose, pin the remains' support mesh to
            // the same ground that receives particles and debris. This avoids a
            // one-frame knife-edge estimate against rough CanyonTerrain.
            if(age>=crash.Fall)
                center.y=(lightingTerrain!=null
                    ? lightingTerrain.GroundHeight(center) : 0f)
                    + crash.RestSupport*fade+0.08f;
            // Converts the hull centre back to the mesh pivot position that AddModel expects.
            var drawOrigin=center-turn*(
                meshes[crash.Model].bounds.center*scale);
            // Each crash tracks its own last age, so debris integrates its own elapsed time. This
            // stays consistent even when crashes spawn mid-frame.
            float delta=Mathf.Max(0,age-crash.LastAge);
            crash.LastAge=age;
            // Visibility requires a 28-unit sphere in the camera frustum and an uncovered point in
            // the fog of war.
            bool visible=Visible(center,28f)
                && FogOfWarPresentation.IsVisible(center);
            float landedAge=age-crash.Fall;
            if(landedAge>=0)
            {
                // On the first landed frame, delta is capped by landedAge so debris integrates
                // only the time since touchdown.
                DrawBrokenAirship(crash,landedAge,Mathf.Min(delta,landedAge),
                    fade,visible);
            } else if(visible) {
                AddModel(crash.Model,crash.Star,drawOrigin,turn,scale,
                    Vector4.zero,default(Vector4),false);
                // Two engine rotors spin down over the fall.
                for(int side=-1;side<=1;side+=2)
                {
                    // The FriendlyCount+24 model uses a different rotor mount position.
                    bool gunship=crash.Model==FriendlyCount+24;
                    var nozzle=gunship
                        ? new Vector3(side*3.05f,2.2f,-3.3f)
                        : new Vector3(side*3.05f,1.45f,0);
                    float drop=Mathf.Min(age,crash.Fall);
                    // This is the integral of a rate 400*(1-d/Fall), so rotation slows to zero at
                    // landing. With Fall 4 the total is 400*(4-2) = 800°.
                    float initialDrop=400*(drop-0.5f*drop*drop/crash.Fall);
                    var thrust=turn*Quaternion.Euler(0,0,initialDrop);
                    var drawnNozzle=drawOrigin
                        +turn*nozzle*scale;
                    Particle(8,drawnNozzle,
                        new Vector3(2.0f,0.15f,0.18f)*scale,thrust);
                    Particle(8,drawnNozzle,
                        new Vector3(0.15f,2.0f,0.18f)*scale,thrust);
                }
                for(int i=0;i<12;i++)
                {
                    // Twelve smoke puffs rise 8 units in a ring of radius 3, each taking 2.5 s per
                    // cycle.
                    float puffPhase=Mathf.Repeat(age*0.4f+i/12f,1);
                    var center2=center+new Vector3(
                        Mathf.Sin(i*2.4f)*3,
                        2+puffPhase*8,
                        Mathf.Cos(i*2.4f)*3);
                    Particle(i<3 ? 5 : 11,center2,
                        Vector3.one*(0.8f+puffPhase*2)
                        *(1-puffPhase)*fade,
                        Quaternion.Euler(i*31,age*19,20));
                }
                for(int i=0;i<12;i++)
                {
                    float angle=i*2.39996f;
                    // Twelve small debris bits spread up to 2 to 5 units from End over 5 s.
                    var radial=new Vector3(Mathf.Sin(angle),0,
                        Mathf.Cos(angle))*Mathf.Clamp01(age/5)
                        *(2+i%4);
                    var debris=crash.End+radial;
                    float floor=lightingTerrain!=null
                        ? lightingTerrain.GroundHeight(debris) : 0;
                    // Debris height falls quadratically from Start.y, with later bits falling
                    // faster, and is floored just above the terrain.
                    debris.y=Mathf.Max(floor+0.15f,
                        crash.Start.y-age*age*(0.4f+i*0.055f));
                    Particle(i%3==0 ? 11 : 8,debris,
                        new Vector3(0.45f,0.15f,0.85f)*fade,
                        Quaternion.Euler(age<5 ? age*90 : 20,i*43,35));
                }
            }
        }
    }
    // Instanced URP Lit material with the given tint.
    static Material BlackwakeSurface(Color tint) {
        // A white base map leaves the tint alone to set the colour. The caller owns the returned
        // material and must destroy it.
        var result=new Material(Shader.Find(
            "Universal Render Pipeline/Lit")){enableInstancing=true};
        result.SetTexture("_BaseMap",Texture2D.whiteTexture);
        result.SetColor("_BaseColor",tint);
        result.SetFloat("_Smoothness",0.55f);
        return result;
    }
}
}
