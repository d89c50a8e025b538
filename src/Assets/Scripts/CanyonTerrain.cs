/*
 * Shapes and fills a canyon battlefield, and plans ground and air routes for creatures across it.
 * Height helpers blend ridges, meadow clearings and woodland spurs. The woodland and ashland
 * builders place trees and rocks under fixed seeds, recording obstacles and boulder positions.
 * Creature routing indexes those obstacles into 2-unit cells once, caches clearance per quarter
 * unit, checks segments by dense ground sampling and runs a bounded A* search. Flank routes chain
 * a road prefix, a valley spine and a rejoin leg, cached per wave and route. Harpies fly a bowed
 * corridor above a cached cruise height, and ResetCreatureRoutes empties the route, clearance and
 * height caches.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Pritanor
{
public sealed partial class CanyonTerrain : MonoBehaviour
{
    /// <summary>
    /// Takes the highest of three ridges at x of about -80, 0 and 80, each wobbling sideways with
    /// z. Each ridge is full height within 3.5 units of its centre line and fades out by a width
    /// near 13.5. Along z it is full within 29 units of z=18 and gone 64 units away. For example,
    /// at (80,0,18) side 1 has wave≈0.09 and centre≈80.4, so across=along=1 and the height is about
    /// 8.17.
    /// </summary>
    static float RiverBattlefieldRidgeHeight(Vector3 point)
    {
        float ridge=0;
        for(int side=-1;side<=1;side++)
        {
            float wave=Mathf.Sin(point.z*0.075f+side*1.7f);
            float center=side*80+wave*4.5f;
            float width=13.5f+Mathf.Sin(point.z*0.11f-side)*2.0f;
            float across=1-Mathf.SmoothStep(0,1,Mathf.InverseLerp(3.5f,width,Mathf.Abs(point.x-center)));
            float along=1-Mathf.SmoothStep(0,1,Mathf.InverseLerp(29,64,Mathf.Abs(point.z-18)));
            ridge=Mathf.Max(ridge,(8.1f+wave*.8f)*across*along);
        }
        return ridge;
    }
    /// <summary>
    /// Returns 0..1 for how deep p sits inside the nearest woodland clearing. Each clearing is an
    /// ellipse scaled 27 in x and 23 in z: it is 1 within normalized distance .48 and 0 from 1
    /// outward. For example, 20.25 units east of a centre gives .75, which smoothsteps to an amount
    /// of about .47.
    /// </summary>
    static float MiddleMeadowAmount(Vector3 p)
    {
        if(p.z<-27||p.z>91||Mathf.Abs(p.x)>77)return 0;
        float amount=0;
        foreach(Vector2 clearing in woodlandClearings)
            {
                float x=(p.x-clearing.x)/27f;
                float z=(p.z-clearing.y)/23f;
                amount=Mathf.Max(amount,1-Mathf.SmoothStep(0,1,Mathf.InverseLerp(.48f,1,Mathf.Sqrt(x*x+z*z))));
            }
        return amount;
    }
    /// <summary>
    /// Widens from 6 on open woodland to 16 in the middle of a meadow; the .47 example gives about
    /// 10.7.
    /// </summary>
    public float BattlefieldShoulderWidth(Vector3 p)
    {
        return Mathf.Lerp(6f,16f,MiddleMeadowAmount(p));
    }
    /// <summary>
    /// Needs both a real meadow share and low ground, so raised spurs inside a clearing ellipse
    /// still count as woodland.
    /// </summary>
    bool MiddleWoodlandClearing(Vector3 p)
    {
        return MiddleMeadowAmount(p)>.18f&&TerrainHeight(p)<1.2f;
    }
    /// <summary>
    /// Only ground at least 1.4 high counts, inside an ellipse of 15 by 6.5 units around any
    /// overlook centre.
    /// </summary>
    bool MiddleWoodlandOverlook(Vector3 p)
    {
        if(p.z<-10||p.z>70||Mathf.Abs(p.x)>83||TerrainHeight(p)<1.4f)return false;
        foreach(Vector2 overlook in woodlandOverlooks)
            {
                float x=(p.x-overlook.x)/15f;
                float z=(p.z-overlook.y)/6.5f;
                if(x*x+z*z<1)return true;
            }
        return false;
    }
    /// <summary>
    /// Inside the woodland box, meadows flatten the incoming height and the result is capped at
    /// 4.6. The spurs are then applied with Max, so they can rise above a meadow or the cap but
    /// never lower the ground.
    /// </summary>
    static float MiddleWoodlandLandform(Vector3 p,float height)
    {
        if(p.z<-27||p.z>94||Mathf.Abs(p.x)>90)return height;
        height*=1-MiddleMeadowAmount(p);
        height=Mathf.Min(height,4.6f);
        height=Mathf.Max(height,WoodlandSpur(p,0,-35,0,2.8f));
        height=Mathf.Max(height,WoodlandSpur(p,-80,-43,31,3.2f));
        height=Mathf.Max(height,WoodlandSpur(p,0,-19,59,2.6f));
        height=Mathf.Max(height,WoodlandSpur(p,80,44,0,3.1f));
        height=Mathf.Max(height,WoodlandSpur(p,0,33,30,2.7f));
        height=Mathf.Max(height,WoodlandSpur(p,80,43,59,3.0f));
        return height;
    }
    /// <summary>
    /// Builds a capsule-shaped bump along z=z, running from x=from to x=to, with radius 15. It is
    /// full height within 5.25 units (.35 of the radius). For example, spur (0,-35,0,2.8) at
    /// (10,0,0) clamps x to 0, gives distance .667 and returns about 1.46.
    /// </summary>
    static float WoodlandSpur(Vector3 p,float from,float to,float z,float height)
    {
        float x=Mathf.Clamp(p.x,Mathf.Min(from,to),Mathf.Max(from,to));
        float sideways=(p.x-x)/15;
        float lengthwise=(p.z-z)/15;
        return height*(1-Mathf.SmoothStep(0,1,Mathf.InverseLerp(.35f,1,Mathf.Sqrt(sideways*sideways+lengthwise*lengthwise))));
    }
    void BuildMiddleWoodlands(Group g)
    {
        // Swaps the shared random field for a fixed-seed generator; finally restores the previous
        // one even if placement throws.
        System.Random previous=random;
        random=new System.Random(58421);
        try
        {
        for(int attempt=0;attempt<330;attempt++)
        {
            Vector3 p=new Vector3(Range(-83,83),0,Range(-23,90));
            // Keeps trees off the central strip, clearings, routes, slots, the river and the
            // garrison and recipe sites.
            if(Mathf.Abs(p.x)<8||MiddleWoodlandClearing(p)||DistanceToRoutes(p)<7.5f||DistanceToSlots(p)<4||
                RiverDistance(p)<11||NearGarrisonClearance(p,2)||NearRecipeSite(p,3))continue;
            p.y=GroundHeight(p);
            // Low ground with any meadow influence stays open even outside the stricter clearing
            // test.
            if(p.y<1.1f&&MiddleMeadowAmount(p)>.05f)continue;
            bool overlook=MiddleWoodlandOverlook(p);
            // Trees on an overlook go into a separate new Group instead of g.
            Group terrain=overlook?new Group():g;
            int before=obstacles.Count;
            if(attempt%4==0)Broadleaf(terrain,p,Range(4.3f,6.3f),false);else Pine(terrain,p,Range(4.8f,7.5f));
            // Removes the obstacles those overlook trees just added, so creature clearance, which
            // indexes obstacles, ignores them.
            if(overlook)obstacles.RemoveRange(before,obstacles.Count-before);
        }
        }
        finally{random=previous;}
    }
    public IReadOnlyList<Vector3> RiverPath=>river;
    public IReadOnlyList<Vector3> AshlandBoulders=>ashlandBoulders;
    /// <summary>
    /// Gives the flat (xz) distance to the nearest river segment. The projection parameter is
    /// clamped so the segment ends count, and the .001 floor keeps a zero-length segment from
    /// dividing by zero.
    /// </summary>
    public float RiverSurfaceDistance(Vector3 p)
    {
        if(river==null)return float.MaxValue;
        float best=float.MaxValue;
        for(int i=1;i<river.Length;i++)
        {
            Vector3 a=river[i-1],b=river[i],v=b-a,w=p-a;v.y=w.y=0;
            float t=Mathf.Clamp01(Vector3.Dot(w,v)/Mathf.Max(.001f,v.sqrMagnitude));
            best=Mathf.Min(best,(w-v*t).sqrMagnitude);
        }
        return Mathf.Sqrt(best);
    }
    public bool SceneryClear(Vector3 p,float radius)
    {
        // Slots need a 2-unit margin beyond radius, and the garrison and volcano footprints are
        // tested at radius itself.
        return !NearGarrisonClearance(p,radius)&&!NearVolcanoFootprint(p,radius)&&DistanceToSlots(p)>radius+2;
    }
    void BuildAshlandScatter(Group terrain)
    {
        // Clears the same list that AshlandBoulders exposes, so the property reflects the latest
        // scatter.
        ashlandBoulders.Clear();
        System.Random previous=random;
        random=new System.Random(821639);
        try{
        // Stops at 55 boulders or 150 attempts, whichever comes first.
        for(int attempt=0;attempt<150&&ashlandBoulders.Count<55;attempt++)
        {
            var p=new Vector3(Range(-202,202),0,Range(-213,-119));
            float s=Range(1.2f,2.6f);
            // Routes and the mountain pass get about 10 units of extra clearance beyond the
            // boulder size s.
            if(!SceneryClear(p,s+1.5f)||DistanceToRoutes(p)<s+10||NearMountainPass(p,s+10))continue;
            p.y=GroundHeight(p);
            if(p.y>5)continue;
            // Stacks a smaller light stone 0.55 up on a dark base; only this main position is
            // recorded, not the pebbles.
            Rock(terrain,"stoneDark",p,s,Range(1.1f,2.5f),7);
            Rock(terrain,"stone",p+Vector3.up*.55f,s*.66f,Range(.7f,1.4f),6);
            ashlandBoulders.Add(p);
            for(int i=0;i<5;i++)
            {
                float a=Range(0,Mathf.PI*2);
                // Pebbles fall on a ring between 1 and 3 units outside the boulder size, and any
                // too near a route or blocked scenery are skipped.
                Vector3 q=p+new Vector3(Mathf.Cos(a),0,Mathf.Sin(a))*Range(s+1,s+3);
                if(DistanceToRoutes(q)<8||!SceneryClear(q,1))continue;
                q.y=GroundHeight(q);
                Rock(terrain,"stoneDark",q,Range(.25f,.65f),Range(.12f,.24f),5);
            }
        }
        }finally{random=previous;}
    }
    void ResetCreatureRoutes()
    {
        // Setting creatureObstaclesReady false makes the next clearance query re-index obstacles,
        // including any placed after the last index.
        wolfRoutes.Clear();wolfHuntStarts.Clear();critterRejoinSegments.Clear();creatureObstacles.Clear();creatureClearance.Clear();harpyCruiseHeights.Clear();creatureObstaclesReady=false;
    }
    /// <summary>
    /// Packs 2-unit cell coordinates into one int. z must stay within -300..699 to avoid
    /// collisions. For example, cell (5,-3) gives 305*1000+297=305297.
    /// </summary>
    static int CreatureCell(int x,int z)=>(x+300)*1000+z+300;
    /// <summary>
    /// Reverses CreatureCell and scales by 2 back to world units: 305297 gives (10,0,-6).
    /// </summary>
    static Vector3 CreatureCellPoint(int key)=>new Vector3((key/1000-300)*2,0,(key%1000-300)*2);
    void IndexCreatureObstacles()
    {
        // Builds the index once; later obstacle changes are not seen until ResetCreatureRoutes.
        if(creatureObstaclesReady)return;creatureObstaclesReady=true;
        foreach(PlacementObstacle source in obstacles)
        {
            // Obstacles topping out under 0.6 never block creatures.
            PlacementObstacle value=source;if(value.Top<.6f)continue;
            float radius=value.Radius+.75f;
            // Registers the obstacle in every cell its radius, padded by .75, overlaps. The
            // floor/ceil bounds over-cover, so the rounded cell lookup in CreatureGroundClear
            // still finds it.
            for(int x=Mathf.FloorToInt((value.Position.x-radius)/2);x<=Mathf.CeilToInt((value.Position.x+radius)/2);x++)
                for(int z=Mathf.FloorToInt((value.Position.z-radius)/2);z<=Mathf.CeilToInt((value.Position.z+radius)/2);z++)
                {
                    int key=CreatureCell(x,z);
                    if(!creatureObstacles.TryGetValue(key,out var group))creatureObstacles.Add(key,group=new List<PlacementObstacle>());
                    group.Add(value);
                }
        }
    }
    public bool CreatureGroundClear(Vector3 point)
    {
        // Returns false before caching for points outside the playable band, off the pass beyond
        // |x|>160, or on the garrison footprint.
        if(!Finite(point)||point.z<-220f||point.z>149f||(Mathf.Abs(point.x)>160f&&!MountainPassGround(point))||GarrisonFootprintBlocked(point,.5f))return false;
        // Quantizes to quarter units so nearby queries share one cached answer. For example,
        // (2.1,-3.4) gives (8+1000)*3000+(-14+1200)=3025186.
        int cacheKey=(Mathf.RoundToInt(point.x*4)+1000)*3000+Mathf.RoundToInt(point.z*4)+1200;
        if(creatureClearance.TryGetValue(cacheKey,out bool cachedClear))return cachedClear;
        // Snaps the point onto the same quarter grid, so the cached result does not depend on
        // which point in the cell asked first.
        point.x=Mathf.Round(point.x*4)*.25f;point.z=Mathf.Round(point.z*4)*.25f;
        if(RiverDistance(point)<6.2f){creatureClearance[cacheKey]=false;return false;}
        IndexCreatureObstacles();
        int key=CreatureCell(Mathf.RoundToInt(point.x/2),Mathf.RoundToInt(point.z/2));
        if(creatureObstacles.TryGetValue(key,out List<PlacementObstacle> local))
            foreach(PlacementObstacle obstacle in local)
            {
                float protectedRadius=obstacle.Radius+0.5f;
                // Only obstacles rising more than 0.5 above the local ground block, within their
                // radius plus 0.5.
                if(obstacle.Top>GroundHeight(point)+0.5f&&FlatDistance(point,obstacle.Position)<protectedRadius){creatureClearance[cacheKey]=false;return false;}
            }
        creatureClearance[cacheKey]=true;
        return true;
    }
    public bool CreatureGroundSegment(Vector3 from,Vector3 to)
    {
        // Two bridge points on the same river crossing are always connected, skipping sampling and
        // grade checks.
        if(IsBridge(from,.15f)&&IsBridge(to,.15f)&&RiverCrossingIndex(from,4.2f,17.5f)==RiverCrossingIndex(to,4.2f,17.5f))return true;
        // Samples at most every 0.5 units, so 3.2 units gives 7 steps; the from point itself is
        // not clearance-checked.
        float distance=FlatDistance(from,to);int steps=Mathf.Max(1,Mathf.CeilToInt(distance/.5f));
        var previous=from;previous.y=GroundHeight(previous);
        for(int i=1;i<=steps;i++)
        {
            Vector3 point=Vector3.Lerp(from,to,(float)i/steps);point.y=GroundHeight(point);
            // Limits the height change per step to CreatureMaximumGrade times the flat step, plus
            // a small tolerance.
            if(!CreatureGroundClear(point)||Mathf.Abs(point.y-previous.y)>CreatureMaximumGrade*Mathf.Max(.01f,FlatDistance(point,previous))+.015f)return false;
            previous=point;
        }
        return true;
    }
    public bool TryCreatureGroundPath(Vector3 start,Vector3 goal,out Vector3[] path)
    {
        path=null;start.y=GroundHeight(start);goal.y=GroundHeight(goal);
        // Refuses goals farther than ChunkSize and blocked endpoints, which bounds the search
        // cost.
        if(FlatDistance(start,goal)>ChunkSize||!CreatureGroundClear(start)||!CreatureGroundClear(goal))return false;
        // Tries the straight segment before any grid search.
        if(CreatureGroundSegment(start,goal)){path=SampleCreaturePath(new[]{start,goal});return true;}
        int startKey=CreatureCell(Mathf.RoundToInt(start.x/2),Mathf.RoundToInt(start.z/2));
        int goalKey=CreatureCell(Mathf.RoundToInt(goal.x/2),Mathf.RoundToInt(goal.z/2));
        Vector3 startCell=CreatureCellPoint(startKey),goalCell=CreatureCellPoint(goalKey);
        // The grid only links cell centres, so the start and goal must each reach their own cell
        // centre directly.
        if(!CreatureGroundSegment(start,startCell)||!CreatureGroundSegment(goalCell,goal))return false;
        var nodes=new Dictionary<int,CreatureNode>();var open=new List<CreatureNode>();
        // The start node keeps the default Cost with Parent -1, which marks the end of the path
        // walk-back.
        var startNode=new CreatureNode{Key=startKey,Parent=-1,Estimate=FlatDistance(start,goal)};nodes.Add(startKey,startNode);open.Add(startNode);
        // Confines the search to a box padded 22 units around both endpoints, with at most 3500
        // pops.
        int searched=0;Vector3 min=Vector3.Min(start,goal)-new Vector3(22,0,22),max=Vector3.Max(start,goal)+new Vector3(22,0,22);
        while(open.Count>0&&searched++<3500)
        {
            // Linear scan for the lowest estimate. Nodes already closed can be popped again and
            // are skipped on the next line.
            int bestIndex=0;for(int i=1;i<open.Count;i++)if(open[i].Estimate<open[bestIndex].Estimate)bestIndex=i;
            var current=open[bestIndex];open.RemoveAt(bestIndex);if(current.Closed)continue;current.Closed=true;
            if(current.Key==goalKey)
            {
                var reversed=new List<Vector3>{goal};CreatureNode node=current;
                // Walks parents from the goal cell to the start cell, dropping each cell centre
                // onto the ground.
                while(true){Vector3 p=CreatureCellPoint(node.Key);p.y=GroundHeight(p);reversed.Add(p);if(node.Parent==-1)break;node=nodes[node.Parent];}
                reversed.Add(start);reversed.Reverse();path=SampleCreaturePath(reversed);return true;
            }
            Vector3 point=CreatureCellPoint(current.Key);point.y=GroundHeight(point);
            for(int dx=-1;dx<=1;dx++)for(int dz=-1;dz<=1;dz++)
            {
                if(dx==0&&dz==0)continue;
                Vector3 next=point+new Vector3(dx*2,0,dz*2);
                if(next.x<min.x||next.x>max.x||next.z<min.z||next.z>max.z||!CreatureGroundSegment(point,next))continue;
                int nextKey=CreatureCell(Mathf.RoundToInt(next.x/2),Mathf.RoundToInt(next.z/2));
                // Steps cost 2 orthogonally and 2√2 diagonally; the straight-line distance to the
                // goal is the heuristic.
                float cost=current.Cost+2f*(dx!=0&&dz!=0?1.41421356f:1);
                if(nodes.TryGetValue(nextKey,out CreatureNode existing))
                {
                    // Closed nodes are never reopened, and an open node is only relinked when the
                    // new cost is lower.
                    if(!existing.Closed&&cost<existing.Cost){existing.Cost=cost;existing.Parent=current.Key;existing.Estimate=cost+FlatDistance(next,goal);}
                }
                else
                {
                    existing=new CreatureNode{Key=nextKey,Parent=current.Key,Cost=cost,Estimate=cost+FlatDistance(next,goal)};
                    nodes.Add(nextKey,existing);open.Add(existing);
                }
            }
        }
        return false;
    }
    Vector3[] SampleCreaturePath(IList<Vector3> points)
    {
        // Expects at least one point. It densifies every leg to spacing of 0.5 or less and
        // re-grounds each sample.
        var result=new List<Vector3>{points[0]};
        for(int i=1;i<points.Count;i++)
        {
            int steps=Mathf.Max(1,Mathf.CeilToInt(FlatDistance(points[i-1],points[i])/.5f));
            for(int step=1;step<=steps;step++){Vector3 p=Vector3.Lerp(points[i-1],points[i],(float)step/steps);p.y=GroundHeight(p);result.Add(p);}
        }
        return result.ToArray();
    }
    public Vector3[] WolfFlankPath(int route,int wave)=>CritterFlankPath(route,wave);
    public Vector3[] CritterFlankPath(int route,int wave)
    {
        // Caches per (wave, route) key, including empty results for failures.
        int key=wave*RouteCount+route;
        if(wolfRoutes.TryGetValue(key,out Vector3[] cached))return cached;
        // Only routes 0–3 have flanks, and only in waves where BattleSimulation allows critter
        // flanks.
        if(route<0||route>=4||!BattleSimulation.HasCritterFlanks(wave)){wolfRoutes[key]=new Vector3[0];return wolfRoutes[key];}
        // Advances from the wave's start segment to the first clear road point at z≥-28, but never
        // past Length-4.
        Vector3[] road=Routes[route];int start=StartSegment(route,wave),startIndex=start;
        while(startIndex<road.Length-4&&(road[startIndex].z<-28||!CreatureGroundClear(road[startIndex]))) startIndex++;
        // Begins the spine 6 units past the leave point, at z≥-20, rounded up to a multiple of 4.
        // For example, a road z of -17 gives -11, which rounds up to -8.
        float beginZ=Mathf.Ceil(Mathf.Max(-20,road[startIndex].z+6)/4)*4;
        // Tries rejoin rows at z 104, 100 and 96, nearest the far end first.
        for(float rejoinZ=104;rejoinZ>=96;rejoinZ-=4)
        {
            if(rejoinZ-beginZ<CritterMinimumLongitudinalTravel)continue;
            if(!TryCritterValleySpine(route,beginZ,rejoinZ,out Vector3[] spine)||!TryCreatureGroundPath(road[startIndex],spine[0],out Vector3[] first))continue;
            var rejoins=new List<int>();
            // Rejoin candidates are clear road points with z between 118 and 140, at least four
            // points after leaving the road.
            for(int i=startIndex+4;i<road.Length-2;i++)if(road[i].z>=118&&road[i].z<=140&&CreatureGroundClear(road[i]))rejoins.Add(i);
            Vector3 end=spine[spine.Length-1];
            // Ranks candidates by distance from the spine's end plus how far their z is from 122.
            rejoins.Sort((a,b)=>(FlatDistance(end,road[a])+Mathf.Abs(road[a].z-122)).CompareTo(FlatDistance(end,road[b])+Mathf.Abs(road[b].z-122)));
            // Probe a small deterministic shortlist of rejoin points.
            for(int candidate=0;candidate<Mathf.Min(8,rejoins.Count);candidate++)
            {
                int rejoin=rejoins[candidate];
                if(!TryCreatureGroundPath(end,road[rejoin],out Vector3[] second))continue;
                var flank=new List<Vector3>(first);AppendCritterLeg(flank,spine);AppendCritterLeg(flank,second);
                float sharedTravel=0;
                for(int i=1;i<flank.Count;i++)
                    if(CritterRoadDistance((flank[i-1]+flank[i])*.5f)>6)sharedTravel+=FlatDistance(flank[i-1],flank[i]);
                if(sharedTravel<CritterMinimumOffroadTravel)continue;
                // The result begins with the road from the start segment to the leave point.
                var result=new List<Vector3>();for(int i=start;i<=startIndex;i++)result.Add(road[i]);
                // Holds the index in the result of the first point after the road prefix.
                wolfHuntStarts[key]=result.Count;
                AppendCritterLeg(result,flank);critterRejoinSegments[key]=rejoin+1;
                wolfRoutes[key]=result.ToArray();return wolfRoutes[key];
            }
        }
        wolfRoutes[key]=new Vector3[0];return wolfRoutes[key];
    }
    bool TryCritterValleySpine(int route,float startZ,float endZ,out Vector3[] path)
    {
        path=null;var columns=new List<CritterValleyNode>();
        // Maps each route to a corridor between adjacent roads: route 0 uses roads 0–1, routes 1
        // and 2 use 1–2, and route 3 uses 2–3.
        int side=route==3?2:route==0?0:1,next=side+1;
        // Runs dynamic programming over rows every 4 units of z and candidates every 2 units of x.
        // The search fails as soon as any row has no reachable node.
        for(float z=startZ;z<=endZ+.01f;z+=4f)
        {
            // Keeps 6 units inside each bounding road at this z.
            float minX=CritterRoadXAtZ(side,z)+6f,maxX=CritterRoadXAtZ(next,z)-6f;
            float centre=(minX+maxX)*.5f;
            var layer=new List<CritterValleyNode>();
            for(float x=Mathf.Ceil(minX/2)*2;x<=maxX;x+=2)
            {
                Vector3 point=new Vector3(x,0,z);point.y=GroundHeight(point);
                if(!CreatureGroundClear(point))continue;
                float roadDistance=CritterRoadDistance(point);
                if(roadDistance<5.5f)continue;
                // Penalizes height, distance off the corridor centre, and closeness to a road
                // within 9 units. For example, y=1, 10 off centre and a road 7 away gives
                // 2.4+.35+3.2=5.95.
                float prior=point.y*2.4f+Mathf.Abs(x-centre)*.035f+Mathf.Max(0,9f-roadDistance)*1.6f;
                CritterValleyNode best=new CritterValleyNode{Point=point,Cost=float.MaxValue};
                // Only the first row starts from scratch; later nodes must link to a node in the
                // previous row.
                if(columns.Count==0&&z==startZ)best.Cost=prior;
                foreach(CritterValleyNode previous in columns)
                {
                    // Links are limited to 8 units sideways and must be walkable.
                    float lane=Mathf.Abs(previous.Point.x-x);if(lane>8||!CreatureGroundSegment(previous.Point,point))continue;
                    // Adds real distance, a squared sideways penalty and climb to the node's
                    // prior.
                    float cost=previous.Cost+Vector3.Distance(previous.Point,point)+lane*lane*.08f+
                        Mathf.Abs(previous.Point.y-point.y)*1.8f+prior;
                    if(cost<best.Cost){best.Cost=cost;best.Previous=previous;}
                }
                if(best.Cost<float.MaxValue)layer.Add(best);
            }
            if(layer.Count==0)return false;columns=layer;
        }
        // Picks the cheapest node in the last row and follows Previous links back.
        CritterValleyNode end=columns[0];foreach(CritterValleyNode node in columns)if(node.Cost<end.Cost)end=node;
        var reversed=new List<Vector3>();for(CritterValleyNode node=end;node!=null;node=node.Previous)reversed.Add(node.Point);
        reversed.Reverse();
        var sparse=new List<Vector3>{reversed[0]};
        // Greedily jumps up to 3 nodes ahead wherever a direct shortcut holds, thinning the path
        // before resampling.
        for(int index=0;index<reversed.Count-1;)
        {
            int chosen=index+1;
            for(int farther=Mathf.Min(index+3,reversed.Count-1);farther>index+1;farther--)
                if(CritterValleyShortcut(reversed[index],reversed[farther])){chosen=farther;break;}
            sparse.Add(reversed[chosen]);index=chosen;
        }
        path=SampleCreaturePath(sparse);return true;
    }
    bool CritterValleyShortcut(Vector3 from,Vector3 to)
    {
        if(!CreatureGroundSegment(from,to))return false;
        int steps=Mathf.Max(1,Mathf.CeilToInt(FlatDistance(from,to)/2));
        for(int step=1;step<steps;step++)
        {
            Vector3 point=Vector3.Lerp(from,to,(float)step/steps);
            // Rejects a shortcut that passes near a road or over ground more than 0.5 above the
            // straight line between the grounded endpoints.
            if(CritterRoadDistance(point)<5.5f||GroundHeight(point)>point.y+.5f)return false;
        }
        return true;
    }
    float CritterRoadXAtZ(int route,float z)
    {
        Vector3[] road=Routes[route];
        // Interpolates x on the first segment whose z rises through the given z. If none does, it
        // falls back to the last point's x.
        for(int i=1;i<road.Length;i++)if(road[i-1].z<=z&&road[i].z>=z)return Mathf.Lerp(road[i-1].x,road[i].x,Mathf.InverseLerp(road[i-1].z,road[i].z,z));
        return road[road.Length-1].x;
    }
    static void AppendCritterLeg(List<Vector3> path,IList<Vector3> leg)
    {for(int i=1;i<leg.Count;i++)path.Add(leg[i]);}
    float CritterRoadDistance(Vector3 point)
    {
        // Gives the flat distance to the nearest segment of any route; the .0001 floor guards
        // zero-length segments.
        float result=float.MaxValue;point.y=0;
        foreach(Vector3[] road in Routes)for(int i=1;i<road.Length;i++)
        {
            Vector3 a=road[i-1],b=road[i];a.y=b.y=0;Vector3 v=b-a;
            float amount=Mathf.Clamp01(Vector3.Dot(point-a,v)/Mathf.Max(.0001f,v.sqrMagnitude));
            result=Mathf.Min(result,(point-a-v*amount).sqrMagnitude);
        }
        return Mathf.Sqrt(result);
    }
    public int WolfFlankHuntStart(int route,int wave)=>CritterFlankHuntStart(route,wave);
    public int CritterFlankHuntStart(int route,int wave)
    {
        // Builds or fetches the flank first; int.MaxValue means the wave/route has no flank.
        CritterFlankPath(route,wave);
        return wolfHuntStarts.TryGetValue(wave*RouteCount+route,out int start)?start:int.MaxValue;
    }
    public int CritterFlankRejoinSegment(int route,int wave)
    {
        // Returns -1 when no flank exists; otherwise it gives the road index one past the rejoin
        // point.
        CritterFlankPath(route,wave);
        return critterRejoinSegments.TryGetValue(wave*RouteCount+route,out int rejoin)?rejoin:-1;
    }
    public Vector3 AirCorridorPoint(int route,int wave,float progress,float lane,float altitudeOffset=0)
    {
        Vector3 start=SpawnPosition(route,wave,EnemyKind.Harpy),goal=Routes[route][Routes[route].Length-1];goal.y=6;
        Vector3 forward=goal-start;forward.y=0;float length=forward.magnitude;forward.Normalize();
        Vector3 side=new Vector3(-forward.z,0,forward.x);
        // Stays 1 until the last 16 units of remaining distance, then fades to 0 at the goal. For
        // example, length 160 at progress .95 leaves 8 units, giving .5.
        float guidance=Mathf.Clamp01((1-Mathf.Clamp01(progress))*length/16);
        float along=Mathf.Clamp01(progress);
        // Routes 0 and 1 bow toward -x and routes 2 and 3 toward +x, by 92 for outer routes or 34
        // for inner ones. (wave+route)%3 adds 0, 8 or 16.
        float turn=route%4<2?-1:1;
        float amount=route%4==0||route%4==3?92:34;
        amount+=(wave+route)%3*8;
        // Bows in world x with a sine that is zero at both ends and peaks mid-flight. For example,
        // route 0 in wave 2 bows 108 units toward -x at progress .5.
        Vector3 point=Vector3.Lerp(start,goal,along)+Vector3.right*(turn*amount*Mathf.Sin(along*Mathf.PI))+
            side*(Mathf.Clamp(lane,-5.5f,5.5f)*guidance);
        point.x=Mathf.Clamp(point.x,-218,218);point.z=Mathf.Clamp(point.z,-310,155);
        // Keeps at least 3.2 above the ground directly under the bowed point.
        point.y=Mathf.Max(HarpyCruiseHeight(route,wave)+altitudeOffset*guidance,GroundHeight(point)+3.2f);
        return point;
    }
    public float HarpyCruiseHeight(int route,int wave)
    {
        int key=wave*RouteCount+route;if(harpyCruiseHeights.TryGetValue(key,out float value))return value;
        Vector3 from=Routes[route][StartSegment(route,wave)],to=Routes[route][Routes[route].Length-1];
        // Starts at 6 and raises the value to 4.2 above the highest ground sampled every ~2 units,
        // in three lanes 5.5 apart along the straight road line.
        Vector3 forward=(to-from).normalized,side=new Vector3(-forward.z,0,forward.x);value=6;
        int steps=Mathf.Max(2,Mathf.CeilToInt(FlatDistance(from,to)/2));
        for(int step=0;step<=steps;step++)foreach(float offset in new[]{-5.5f,0,5.5f})value=Mathf.Max(value,GroundHeight(Vector3.Lerp(from,to,(float)step/steps)+side*offset)+4.2f);
        return harpyCruiseHeights[key]=value;
    }
    public Vector3[] HarpyCorridorPath(int route,int wave,float lane)
    {
        float length=FlatDistance(SpawnPosition(route,wave,EnemyKind.Harpy),Routes[route][Routes[route].Length-1]);
        // Spaces points about 4 units apart, with both ends included at progress 0 and 1.
        int points=Mathf.Max(2,Mathf.CeilToInt(length/4)+1);
        var result=new Vector3[points];for(int i=0;i<points;i++)result[i]=AirCorridorPoint(route,wave,(float)i/(points-1),lane);
        return result;
    }
}
}
