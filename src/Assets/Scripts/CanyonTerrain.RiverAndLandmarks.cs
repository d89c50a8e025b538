/*
 * Builds the river scenery (layered ribbons, bankside rocks and reeds, foam, bridges, waterfalls),
 * a set of fixed landmarks and two recipe sites into a shared Group, and adds a PlacementObstacle
 * for each solid piece so later placement steps can keep clear of it. Landmark spots are found by
 * LandmarkPosition, which searches outward from a wanted point and returns positive infinity on
 * failure; callers test the result with Finite and skip the landmark if it fails. LateUpdate keeps
 * labels under the planning and boss-approach roots facing the camera at a roughly constant
 * on-screen height, hiding those off screen. RemoveObject tears down an object together with the
 * meshes of its filters.
 */
using UnityEngine;
using UnityEngine.Rendering.Universal;
namespace Pritanor
{
public sealed partial class CanyonTerrain : MonoBehaviour
{
	private void LateUpdate()
	{
		// With neither root present there are no labels to maintain, so the skull update is
		// skipped as well.
		if (planningRoot == null && bossApproachRoot == null) return;
		var camera = Camera.main; if (camera == null) return;
		UpdateBossSpawnSkulls(camera);
		foreach (var label in labels)
		{
			if (label == null || label.parent == null || !label.parent.gameObject.activeInHierarchy) continue;
			var view = camera.WorldToViewportPoint(label.position);
			// The label must be in front of the camera and inside the viewport widened by 0.16 on
			// each side horizontally and 0.12 vertically, so labels near an edge do not pop out
			// while still partly on screen.
			bool visible = view.z > 0 && view.x > -0.16f && view.x < 1.16f && view.y > -0.12f && view.y < 1.12f;
			if (label.gameObject.activeSelf != visible) label.gameObject.SetActive(visible);
			if (!visible) continue;
			label.rotation = camera.transform.rotation;
			// worldPerPixel is the world height one pixel covers at the label's depth; on windows
			// shorter than 600 pixels it is computed as if the window were 600 tall. Example: an
			// orthographic size of 30 on a 1080-pixel screen gives 60 / 1080 ≈ 0.056.
			float pixels = Mathf.Max(600, camera.pixelHeight);
			float worldPerPixel = camera.orthographic ? 2f * camera.orthographicSize / pixels
				: 2f * Mathf.Max(1f, view.z) * Mathf.Tan(camera.fieldOfView * Mathf.Deg2Rad * .5f) / pixels;
			var renderer = label.GetComponent<MeshRenderer>();
			// Falls back to 1.8 when there is no renderer or the bounds are near zero, so the
			// division below never uses a zero height.
			float meshHeight = renderer == null ? 1.8f : renderer.localBounds.size.y;
			if (meshHeight < .001f) meshHeight = 1.8f;
			// Boss-approach labels aim for 20 pixels and all others for 36. Continuing the example
			// with a mesh height of 1.8: 36 × 0.056 / 1.8 ≈ 1.1, which lies inside the 0.25–18
			// clamp.
			float desiredPixels = bossApproachRoot != null && label.parent == bossApproachRoot.transform ? 20 : 36;
			label.localScale = Vector3.one * Mathf.Clamp(desiredPixels * worldPerPixel / meshHeight, .25f, 18f);
		}
	}
	/// <summary>
	/// Deactivates the object first so it disappears at once even though Destroy is deferred in
	/// play mode. Meshes referenced by child filters, inactive ones included, are destroyed
	/// explicitly because destroying a GameObject does not free mesh assets. DestroyImmediate is
	/// used outside play mode, where Destroy is not allowed.
	/// </summary>
	static void RemoveObject(GameObject obj)
	{
		if (obj == null) return; obj.SetActive(false);
		foreach (var filter in obj.GetComponentsInChildren<MeshFilter>(true))
		{
			if (filter.sharedMesh != null) { if (Application.isPlaying) Destroy(filter.sharedMesh); else DestroyImmediate(filter.sharedMesh); }
		}
		if (Application.isPlaying) Destroy(obj); else DestroyImmediate(obj);
	}
	/// <summary>
	/// Distance on the XZ plane; height is ignored.
	/// </summary>
	static float FlatDistance(Vector3 a, Vector3 b) { return new Vector2(a.x - b.x, a.z - b.z).magnitude; }
	void BuildRiver(Group terrain)
	{
		// The flag is on only while the four ribbons are laid and is reset afterwards, so later
		// pieces are unaffected. Bands go widest first, from 16 down to 3.4.
		terrain.DecorativePatchDepth = true;
		Ribbon(terrain["riverBank"], river, 16f, .028f); Ribbon(terrain["riverDeep"], river, 12.2f, .052f);
		Ribbon(terrain["water"], river, 9.9f, .065f); Ribbon(terrain["waterLight"], river, 3.4f, .078f);
		terrain.DecorativePatchDepth = false;
		// Samples every third river point starting at index 2 and stops two before the end, so
		// that i - 1 and i + 1 always exist. The tangent comes from those neighbours, and side is
		// the horizontal perpendicular to it.
		for (int i = 2; i < river.Length - 2; i += 3)
		{
			Vector3 along = (river[i + 1] - river[i - 1]).normalized, side = Vector3.Cross(Vector3.up, along);
			for (int s = -1; s <= 1; s += 2)
			{
				// One rock goes on each bank (s = -1 and 1), 6.8–8.2 units out. It is skipped near
				// routes or slots, and its four reeds step outward 0.2 apart.
				var p = river[i] + side * s * Range(6.8f, 8.2f);
				if (DistanceToRoutes(p) < 5f || DistanceToSlots(p) < 3.5f) continue;
				// Because i runs 2, 5, 8, 11…, the material alternates stone, moss, stone.
				Rock(terrain, i % 2 == 0 ? "stone" : "moss", p, Range(.7f, 1.9f), Range(.4f, 1.3f), 7);
				for (int r = 0; r < 4; r++) Cone(terrain, "reeds", p + side * (1.2f + r * 0.2f), .18f, Range(.8f, 1.7f), 4);
			}
			// i % 6 == 2 matches i = 2, 8, 14…, which is every other sampled point.
			if (i % 6 == 2) Box(terrain, "foam", river[i] + new Vector3(0, .09f, 0), new Vector3(Range(.8f, 2.2f), .035f, .13f), -15);
		}
		// Four bridges at RiverCrossingX(0..3), then two waterfalls at x = ±166 with opposite
		// directions.
		for (int i = 0; i < 4; i++) Bridge(terrain, RiverCrossingX(i)); Waterfall(terrain, new Vector3(-166f, 0f, -57f), 20f, 1); Waterfall(terrain, new Vector3(166f, 0f, -54f), 16f, -1);
	}
	/// <summary>
	/// Measures the flat distance to the nearest river vertex (not to the segments between
	/// vertices) and returns float.MaxValue when there is no river. Comparisons use squared
	/// lengths, with a single square root at the end.
	/// </summary>
	float RiverDistance(Vector3 p)
	{
		if (river == null) return float.MaxValue; float best = float.MaxValue;
		foreach (var r in river) best = Mathf.Min(best, new Vector2(p.x - r.x, p.z - r.z).sqrMagnitude);
		return Mathf.Sqrt(best);
	}
	/// <summary>
	/// The deck is centred on (x, RiverCrossingZ) and spans 25 units along z. The 34 planks, 0.72
	/// apart, start at z = -12; every fourth plank is roadStone.
	/// </summary>
	void Bridge(Group g, float x)
	{
		BuildBridgeRamps(g, x);
		Vector3 c = new Vector3(x, 0, RiverCrossingZ);
		Box(g, "wood", c + Vector3.up * 1.03f, new Vector3(8.2f, .35f, 25f));
		for (int i = 0; i < 34; i++) Box(g, i % 4 == 0 ? "roadStone" : "woodLight", c + new Vector3(0, 1.26f, -12 + i * .72f), new Vector3(8.3f, .16f, .62f));
		// For each side at x = ±4 there are two rails and seven posts 4 apart (z from -12 to 12),
		// plus a stone pillar with a cap at each end (z = ±12).
		for (int s = -1; s <= 1; s += 2)
		{
			Box(g, "woodLight", c + new Vector3(s * 4, 2.55f, 0), new Vector3(.23f,.3f,25));
			Box(g, "wood", c + new Vector3(s * 4, 1.95f, 0), new Vector3(.17f,.18f,25));
			for (int i = 0; i < 7; i++) Box(g, "wood", c + new Vector3(s * 4, 1.45f, -12 + i * 4), new Vector3(.42f,2.9f,.42f));
			for (int ap = -1; ap <= 1; ap += 2) { Rock(g, "stoneLight", c + new Vector3(s * 4.3f, 0, ap * 12), 1.1f, 2.8f, 6); Rock(g, "window", c + new Vector3(s * 4.3f, 2.8f, ap * 12), .32f, .55f, 5); }
		}
	}
	void Waterfall(Group g, Vector3 p, float height, int direction)
	{
		// direction sets which side of p the cliff stands on: the rock sits 4 units against it,
		// and the falling water 2.5 units along it.
		Rock(g, "stoneDark", p - Vector3.right * direction * 4f, 7f, height, 7);
		Rock(g, "moss", p - Vector3.right * direction * 5f + Vector3.up * (height - .5f), 6f, .7f, 8);
		Vector3 f = p + Vector3.right * direction * 2.5f;
		for (int i = 0; i < 5; i++)
		{
			// Five full-height strips start at z = -2.5 and are spaced 1.05 apart; they alternate
			// waterLight and foam and are nudged 0.08 in x on odd strips.
			Vector3 q = f + new Vector3(i % 2 * .08f, 0, -2.5f + i * 1.05f); string m = i % 2 == 0 ? "waterLight" : "foam";
			Box(g, m, q + Vector3.up * height * .5f, new Vector3(.2f,height,.95f));
		}
		Rock(g, "water", f + Vector3.up * .06f, 6.2f, .06f, 12);
		// Stepping the angle by 2.4 radians scatters the 14 foam patches around the pool rather
		// than lining them up.
		for (int i = 0; i < 14; i++) { float a = i * 2.4f; Box(g, "foam", f + new Vector3(Mathf.Sin(a) * Range(1f,4f), .19f, Mathf.Cos(a) * Range(1f,4f)), new Vector3(Range(.35f,.9f),.09f,Range(.2f,.6f)), i * 23); }
	}
	void Broadleaf(Group g, Vector3 p, float height, bool autumn)
	{
		// The obstacle is registered before the corruption test, so a dead tree that replaces the
		// broadleaf still blocks placement.
		obstacles.Add(new PlacementObstacle { Position = p, Radius = .9f, Top = height, Tree = true });
		if (Corruption(p) > .73f) { DeadTree(g, p, height); return; }
		// The trunk is 0.74 × height tall and centred at 0.37 × height, so it runs from the ground
		// up to 0.74 × height.
		Box(g, "wood", p + Vector3.up * height * .37f, new Vector3(.4f,height*.74f,.4f));
		string leaf = autumn ? "autumn" : "leaves";
		Rock(g, leaf, p + Vector3.up * height * .48f, height*.34f,height*.38f,8); Rock(g, autumn ? "goldStone" : "leavesLight", p + new Vector3(-height*.09f,height*.7f,.1f), height*.26f,height*.3f,7); Rock(g, leaf, p + new Vector3(height*.2f,height*.51f,height*.1f), height*.23f,height*.25f,7);
		Rock(g, "leavesYoung", p + new Vector3(height*.1f,height*.77f,-height*.06f), height*.16f,height*.19f,6);
	}
	void Ruin(Group g, Vector3 p)
	{
		// If the spot is within 9 of the garrison clearance, the search restarts 32 units forward,
		// and the ruin is dropped if that search fails.
		if (NearGarrisonClearance(p, 9f))
		{
			p = LandmarkPosition(p + Vector3.forward * 32f, 9f);
			if (!Finite(p)) return;
		}
		p.y = GroundHeight(p);
		// The obstacles match the five pillars below: x from -6 to 6 in steps of 3, with z
		// alternating 0 and 2. Pillar heights alternate 4.4 and 7, and a lintel spans them at y =
		// 7.3.
		for (int i = 0; i < 5; i++) obstacles.Add(new PlacementObstacle { Position = p + new Vector3(-6+i*3,0,i%2*2), Radius = 1.1f, Top = 8f, Tree = true });
		Rock(g, "moss", p, 8f, .28f, 9);
		for (int i = 0; i < 5; i++)
		{
			Vector3 q = p + new Vector3(-6+i*3, 0, i % 2 * 2);
			Box(g,"stone",q+Vector3.up*(i%2==0?2.2f:3.5f),new Vector3(1.5f,i%2==0?4.4f:7f,1.7f));
			Box(g,"stoneLight",q+Vector3.up*(i%2==0?4.5f:7.1f),new Vector3(1.9f,.4f,2f));
		}
		Box(g,"stone",p+new Vector3(0,7.3f,2),new Vector3(8f,.7f,1.9f));
		for (int i = 0; i < 9; i++) Rock(g, "stoneLight", p + new Vector3(Range(-8f, 8f), .3f, Range(-5f, 6f)), Range(.4f,1.1f), Range(.25f,1.3f), 6);
	}
	void Landmarks(Group g)
	{
		Vector3 hall = LandmarkPosition(new Vector3(83, 0, -30), 6.5f);
		if (Finite(hall))
		{
			CityHouse(g, hall, new Vector3(8f,3.7f,6f), 1); Box(g,"wood",hall+new Vector3(0,1.4f,-3.08f),new Vector3(1.5f,2.8f,.22f));
			for (int i = 0;i < 4;i++) Box(g,"woodLight",hall+new Vector3(-3+i*2,.18f,-4.2f),new Vector3(1.8f,.36f,2f));
			for (int side = -1; side <= 1; side += 2) Box(g,"wood",hall+new Vector3(side*3.3f,1.5f,-4.8f),new Vector3(.3f,3f,.3f));
			Standard(g,hall+new Vector3(3.4f,2.1f,-3.15f), 0.7f, 1.4f, -1);
			// The obstacle radius equals the 6.5 clearance requested for the hall.
			obstacles.Add(new PlacementObstacle { Position = hall, Radius = 6.5f, Top = hall.y + 7f, Tree = true });
		}
		Vector3 shrine = LandmarkPosition(new Vector3(106, 0, -155), 7f);
		if (Finite(shrine))
		{
			for (int s = 0; s < 5; s++)
			{
				// Five stones sit 72° apart on a circle of radius 4.8, each set on its own ground
				// height. Their heights, 3.5 + (s % 3) × 0.8, run 3.5, 4.3, 5.1, 3.5, 4.3.
				float angle = s * Mathf.PI * 2f / 5f; Vector3 q = shrine+new Vector3(Mathf.Cos(angle)*4.8f,0,Mathf.Sin(angle)*4.8f); q.y = GroundHeight(q);
				float h = 3.5f+s%3*.8f; Box(g,s%2==0?"stone":"stoneLight",q+Vector3.up*h*.5f,new Vector3(1.25f,h,1),s*19); Box(g,"goldStone",q+new Vector3(0,h*.65f,-.54f),new Vector3(.12f,1.05f,.075f));
				obstacles.Add(new PlacementObstacle{Position=q,Radius=1.15f,Top=q.y+h,Tree=true});
			}
		}
		Vector3 temple = LandmarkPosition(new Vector3(-12, 0, -130), 5f);
		if (Finite(temple))
		{
			Box(g,"stoneDark",temple+Vector3.up*.38f,new Vector3(4.8f,.76f,4.8f)); Box(g,"stoneLight",temple+Vector3.up*1.05f,new Vector3(3.6f,.62f,3.6f));
			for(int s=-1;s<=1;s+=2)Box(g,"stone",temple+new Vector3(s*.65f,2.25f,0),new Vector3(.85f,1.8f,.95f));
			Box(g,"stoneLight",temple+new Vector3(0,4.1f,0),new Vector3(2.4f,2.1f,1.35f));
			Box(g,"stone",temple+new Vector3(0,5.6f,-.02f),new Vector3(1.25f,1.2f,1.2f));
			Box(g,"deep",temple+new Vector3(0,5.65f,-.66f),new Vector3(.92f,.13f,.1f));
			Box(g,"stoneDark",temple+new Vector3(-1.15f,3.35f,-.45f),new Vector3(1.4f,2.7f,.55f));Box(g,"goldStone",temple+new Vector3(-1.15f,3.35f,-.76f),new Vector3(.18f,1.8f,.1f));
			Box(g,"stoneLight",temple+new Vector3(1.35f,2.8f,-.3f),new Vector3(.27f,3.6f,.28f));Box(g,"stone",temple+new Vector3(1.35f,3.65f,-.3f),new Vector3(1.25f,.3f,.4f));
			obstacles.Add(new PlacementObstacle{Position=temple,Radius=3.5f,Top=temple.y+6.4f,Tree=true});
		}
		for (int i = 0; i < 15; i++)
		{
			// The 15 swamp candidates run from x = -145 to 135 in steps of 20, with z stepping
			// back 2.3 over a cycle of three. Only low ground (height 0.35 or less) away from
			// routes is kept.
			Vector3 p = new Vector3(-145f+i*20f,0,-71f-i%3*2.3f);
			if (DistanceToRoutes(p)<5f || GroundHeight(p)>.35f) continue;
			p.y=GroundHeight(p)+.02f;Rock(g,"swampMud",p,4.3f,.02f,9);Rock(g,"swampMurk",p+new Vector3(.5f,.025f,-.5f),2.3f,.012f,8);
		}
	}
	/// <summary>
	/// True when the flat distance from p to either site centre is less than 22 + padding.
	/// </summary>
	static bool NearRecipeSite(Vector3 p, float padding)
	{ const float Radius = 22f; foreach (var c in new[]{new Vector3(-102f,0f,-8f),new Vector3(129f,0f,-150f)}) if (FlatDistance(p,c)<Radius+padding) return true; return false; }
	void RecipeLandmarks(Group g)
	{
		// Clearing first keeps grave records from piling up when the sites are rebuilt.
		cemeteryGraves.Clear(); cemeteryPlots = null;
		Vector3 c=new Vector3(-102,0,-19); c.y=GroundHeight(c);
		Box(g,"stoneDark",c+Vector3.up*.25f,new Vector3(14,.5f,11));
		for(int side=-1;side<=1;side+=2){Box(g,"stone",c+new Vector3(side*4.7f,3.3f,0),new Vector3(3.7f,6.6f,8));Box(g,"stoneLight",c+new Vector3(side*2.65f,2.65f,3.45f),new Vector3(1.1f,5.3f,1.3f));}
		Box(g,"stoneDark",c+new Vector3(0,3.2f,-3.7f),new Vector3(12,6.4f,.8f));Box(g,"stoneLight",c+new Vector3(0,6.45f,0),new Vector3(13,.9f,9.3f));Box(g,"stone",c+new Vector3(0,7.3f,0),new Vector3(10,.8f,7.5f));
		Box(g,"caveShadow",c+new Vector3(0,2.3f,3.9f),new Vector3(4.2f,4.6f,.12f));Box(g,"oldBone",c+new Vector3(0,5.25f,4.6f),new Vector3(1.8f,1.2f,.35f));
		for(int side=-1;side<=1;side+=2)Box(g,"deep",c+new Vector3(side*.45f,5.35f,4.81f),new Vector3(.38f,.3f,.1f));Box(g,"blightCrack",c+new Vector3(0,2.2f,4.01f),new Vector3(.1f,3.1f,.04f));
		obstacles.Add(new PlacementObstacle{Position=c,Radius=7.3f,Top=c.y+7.7f,Tree=true});
		// The grid is 4 rows × 6 columns from (-122, -5), spaced 7.6 in x and 8 in z. Cells near
		// routes or the garrison clearance are skipped, and each kept position is recorded in
		// cemeteryGraves.
		for(int row=0;row<4;row++) for(int i=0;i<6;i++)
		{
			Vector3 p=new Vector3(-122+i*7.6f,0,-5+row*8); if(DistanceToRoutes(p)<6.2f || NearGarrisonClearance(p,2f)) continue;
			p.y=GroundHeight(p);cemeteryGraves.Add(p);Box(g,"stoneDark",p+new Vector3(0,.18f,1),new Vector3(2.3f,.36f,4.3f));Box(g,"stoneLight",p+Vector3.up*BossApproachLineWidth,new Vector3(1.5f,2.2f,.5f),i%2==0?8:-8);
			Box(g,"oldBone",p+new Vector3(0,1.2f,-.3f),new Vector3(.17f,1.2f,.08f));Box(g,"oldBone",p+new Vector3(0,1.45f,-.3f),new Vector3(.72f,.17f,.08f));
			obstacles.Add(new PlacementObstacle{Position=p,Radius=1.55f,Top=p.y+2.2f,Tree=true});
		}
		Vector3 w=new Vector3(129,0,-150);w.y=GroundHeight(w);
		for(int side=-1;side<=1;side+=2)
		{
			// A tent stands 13 units to each side of the site unless it would crowd the garrison
			// clearance. It is made of two quads and two triangles, with the ridge 6 units up and
			// 10 units deep along z.
			Vector3 beacon=w+new Vector3(side*13,0,0);beacon.y=GroundHeight(beacon);
			if(!NearGarrisonClearance(beacon,7f))
			{
			Box(g,"wood",beacon+Vector3.up*.2f,new Vector3(10,.4f,11));
			var front=beacon+new Vector3(-5,.4f,-5);var right=beacon+new Vector3(5,.4f,-5);var n=beacon+new Vector3(0,6,-5);var d=Vector3.forward*10;
			g["campHide"].Quad(front,front+d,n+d,n,0);g["enemyRust"].Quad(n,n+d,right+d,right,0);g["campHide"].Tri(front,n,right,0);g["caveShadow"].Tri(front+d,right+d,n+d,0);
			for(int p=-1;p<=1;p+=2)Box(g,"woodLight",beacon+new Vector3(p*4.8f,2.4f,4.8f),new Vector3(.3f,4.8f,.3f));
			obstacles.Add(new PlacementObstacle{Position=beacon,Radius=7f,Top=beacon.y+6f,Tree=true});
			}
			for(int i=0;i<8;i++)
			{
				// Eight stakes stand 4.5 apart at x = ±22 from the centre; any stake near the
				// garrison clearance is dropped individually.
				Vector3 p=w+new Vector3(side*22,0,-15+i*4.5f);p.y=GroundHeight(p);if(NearGarrisonClearance(p,1f))continue;
				Box(g,"wood",p+Vector3.up*2.2f,new Vector3(.75f,4.4f,.75f));Cone(g,"oldBone",p+Vector3.up*4.35f,.5f,1.2f,5);
				obstacles.Add(new PlacementObstacle{Position=p,Radius=.75f,Top=p.y+5.5f,Tree=true});
			}
		}
		Vector3 anvil=w+new Vector3(-17,0,-19);anvil.y=GroundHeight(anvil);
		Box(g,"wood",anvil+Vector3.up*4,new Vector3(1.4f,8,1.4f));Box(g,"enemyRust",anvil+new Vector3(0,6,0),new Vector3(6.5f,1.1f,1.3f));
		Box(g,"oldBone",anvil+new Vector3(0,7.6f,-.85f),new Vector3(3.2f,2.5f,1.8f));
		for(int side=-1;side<=1;side+=2){Box(g,"deep",anvil+new Vector3(side*.83f,7.9f,-1.8f),new Vector3(.75f,.55f,.15f));Cone(g,"oldBone",anvil+new Vector3(side*1.55f,7.7f,-.6f),.35f,2.1f,5);}
		obstacles.Add(new PlacementObstacle{Position=anvil,Radius=3.5f,Top=anvil.y+10,Tree=true});
		Vector3 pit=w+new Vector3(12,0,-19);pit.y=GroundHeight(pit);
		for(int i=0;i<7;i++)
		{
			// Seven stones are spaced 2π/7 apart on a radius of 5 around the pit.
			float angle=i*Mathf.PI*2/7;Vector3 p=pit+new Vector3(Mathf.Cos(angle)*5,0,Mathf.Sin(angle)*5);p.y=GroundHeight(p);if(NearGarrisonClearance(p,1.3f))continue;
			Box(g,"stoneDark",p+Vector3.up*1.7f,new Vector3(1.4f,3.4f,1),i*19);Box(g,"blightCrack",p+new Vector3(0,1.8f,-.56f),new Vector3(.16f,1.7f,.08f));
			obstacles.Add(new PlacementObstacle{Position=p,Radius=1f,Top=p.y+3.4f,Tree=true});
		}
	}
	/// <summary>
	/// Makes up to 12 tries. The offset radius is (i / 3) × 3 with integer division, so tries come
	/// in threes at 0, 3, 6 and 9 units, turning 2.4 radians each time; for example, i = 4 gives
	/// radius 3 at angle 9.6. A try is rejected if it is within radius + 4 of a route, within
	/// radius + 7 of the river, or near the garrison clearance.
	/// </summary>
	Vector3 LandmarkPosition(Vector3 wanted, float radius)
	{
		for (int i = 0; i < 12; i++)
		{
			float a = i * 2.4f; Vector3 p = wanted+new Vector3(Mathf.Cos(a),0,Mathf.Sin(a))*(i/3)*3f;
			if (DistanceToRoutes(p)<radius+4f || RiverDistance(p)<radius+7f || NearGarrisonClearance(p,radius)) continue;
			p.y=GroundHeight(p); return p;
		}
		// Positive infinity marks failure; callers check it with Finite.
		return Vector3.positiveInfinity;
	}
}}
