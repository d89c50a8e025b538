/*
 * Builds procedural geometry for a walled stronghold, cave mouths, cliffs and trees by adding
 * boxes, quads and triangles to material-named batches of a Group. Stronghold mirrors each wall
 * half with a sign of -1 or +1 and closes the middle with an arched gatehouse. DefineCaves fills
 * caveSpawnAnchors, which NearCave and BuildCaves then read, so it must run first. Cliff calls
 * HideCliff to leave open ground around the city, passes, caves and terraces. Trees add entries to
 * obstacles for later placement checks.
 */
using UnityEngine;
namespace Pritanor{public sealed partial class CanyonTerrain:MonoBehaviour{
void Stronghold(Group g){Box(g,"roadStone",new Vector3(0,.06f,30),new Vector3(14,.08f,12),0);
Box(g,"road",new Vector3(0,.06f,51),new Vector3(9,.08f,30),0);
// Each pass builds one half, with side -1 or +1; the front wall is 38 wide and centred at x=±27,
// so it spans 8 to 46 from the centre.
for(int s=-1;s<=1;s+=2){float side=s;
Box(g,"cityStoneShade",new Vector3(side*27,2.7f,27.5f),new Vector3(38,5.4f,3.4f),0);Box(g,"cityStone",new Vector3(side*27,3.05f,27.5f),new Vector3(38,4.55f,3.65f),0);Box(g,"cityTrim",new Vector3(side*27,5.48f,27.5f),new Vector3(38.4f,.4f,4.1f),0);
// 23 merlons on each face of the wall, from x=9 to 9+22*1.65=45.3.
for(int i=0;i<23;i++){float x=side*(9+i*1.65f);foreach(int f in new int[]{-1,1})Box(g,"cityTrim",new Vector3(x,6,27.5f+f*1.65f),new Vector3(.92f,1.05f,.85f),0);}
// Nine buttresses at x=11,15,…,43 on both faces, each with a dark slit set 1.65 further out.
for(int b=0;b<9;b++){float x=side*(11+b*4);foreach(int face in new int[]{-1,1}){Box(g,"cityStoneShade",new Vector3(x,2.5f,27.5f+face*2),new Vector3(.85f,5,.8f),0);Box(g,"cityTrim",new Vector3(x,5.08f,27.5f+face*2),new Vector3(1.1f,.25f,1),0);Box(g,"deep",new Vector3(x+side*1.65f,3.75f,27.5f+face*1.84f),new Vector3(.26f,1,.06f),0);}}
for(int b=1;b<=3;b++)Box(g,"cityStoneShade",new Vector3(side*27,b*1.28f,27.5f),new Vector3(38,.09f,3.75f),0);
// The roofed 9-high tower at ±7.15 flanks the gate, and the two lower towers stand mid-wall and at
// the corner.
Tower(g,new Vector3(side*7.15f,0,27.2f),9,true);Tower(g,new Vector3(side*26,0,27.5f),6.7f,false);Tower(g,new Vector3(side*46,0,28.1f),6.2f,false);
// The side wall runs along z from 29.5 to 60.5 at x=±46, joining the corner tower to the rear wall
// at z=62.
Box(g,"cityStone",new Vector3(side*46,2,45),new Vector3(2.8f,4,31),0);Box(g,"cityTrim",new Vector3(side*46,4.05f,45),new Vector3(3.2f,.25f,31.4f),0);for(int b=0;b<18;b++)Box(g,"cityTrim",new Vector3(side*46,4.55f,30+b*1.7f),new Vector3(3.15f,.8f,.85f),0);
// 3×3 houses per side at x=15,26,37 and z=36,46,56, with the middle column shifted 1.4. Heights
// cycle 2.6, 3.05, 3.5 by (b+i)%3, and the b+i variation alternates roof colours.
for(int b=0;b<3;b++)for(int i=0;i<3;i++){float x=side*(15+i*11),z=36+b*10+(i%2)*1.4f;CityHouse(g,new Vector3(x,0,z),new Vector3(7.4f+i%2,2.6f+((b+i)%3)*.45f,6.3f),b+i);}}
Box(g,"cityStoneShade",new Vector3(0,1.7f,62),new Vector3(95,3.4f,2.4f),0);Box(g,"cityTrim",new Vector3(0,3.48f,62),new Vector3(95.5f,.32f,2.8f),0);
// The arch has an opening 6.4 wide between x=±3.2. The jambs at ±3.75, each 1.1 wide, fill the
// ring band from 3.2 to 4.3.
GateArch(g,27.1f,3.2f,3.2f,4.3f,3.5f);
for(int b=-1;b<=1;b+=2)Box(g,"cityTrim",new Vector3(b*3.75f,1.6f,27.1f),new Vector3(1.1f,3.2f,3.5f),0);
// The arch crown reaches 3.2+4.3=7.5, so a lintel spanning about 7.36–8.41 caps it.
Box(g,"cityStone",new Vector3(0,7.88f,27.1f),new Vector3(10.1f,1.05f,4.1f),0);Box(g,"cityTrim",new Vector3(0,8.5f,27.1f),new Vector3(10.6f,.3f,4.55f),0);
for(int x=-3;x<=3;x++)for(int z=-1;z<=1;z+=2)Box(g,"cityTrim",new Vector3(x*1.45f,9.05f,27.1f+z*1.85f),new Vector3(.85f,.85f,.8f),0);
for(int u=-8;u<=8;u++){float y=u*.36f,top=3.2f+Mathf.Sqrt(Mathf.Max(0,10.240001f-y*y))-.13f;Box(g,u%2==0?"cityDoor":"cityDoorLight",new Vector3(y,top*.5f,27.1f),new Vector3(.325f,top,.38f),0);if(u%2==0)for(int f=-1;f<=1;f+=2)Box(g,"metal",new Vector3(y,top*.5f,27.1f+f*.26f),new Vector3(.095f,top,.1f),0);}
// For each face, this adds four iron bands, a dark centre seam between the leaves, gold handles,
// and flanking standards and a banner above the arch.
for(int f=-1;f<=1;f+=2){for(int b=1;b<=4;b++)Box(g,"metal",new Vector3(0,b*1.16f,27.1f+f*.3f),new Vector3(6,.14f,.12f),0);Box(g,"deep",new Vector3(0,3.1f,27.1f+f*.39f),new Vector3(.11f,6.2f,.06f),0);for(int side=-1;side<=1;side+=2){Box(g,"gold",new Vector3(side*.46f,2.2f,27.1f+f*.4f),new Vector3(.22f,.4f,.12f),0);Standard(g,new Vector3(side*5.05f,7.55f,27.1f+f*2.18f),1.2f,2.6f,f);}Box(g,"banner",new Vector3(0,7.85f,27.1f+f*2.12f),new Vector3(2,.8f,.08f),0);Box(g,"gold",new Vector3(0,7.85f,27.1f+f*2.18f),new Vector3(.23f,.65f,.06f),0);Box(g,"gold",new Vector3(0,7.92f,27.1f+f*2.2f),new Vector3(.8f,.18f,.06f),0);}
// Braziers stand outside the gate at z=24.4, each a pedestal, a bowl and a fire rock.
for(int s=-1;s<=1;s+=2){Cylinder(g,"cityStoneShade",new Vector3(s*4.1f,0,24.4f),.48f,1.3f,8);Cylinder(g,"metal",new Vector3(s*4.1f,1.3f,24.4f),.65f,.3f,8);Rock(g,"fire",new Vector3(s*4.1f,1.6f,24.4f),.35f,.8f,5);}
}
/// <summary>
/// Sweeps a half ring from angle 0 to π in 14 segments. a,b are inner corners and c,d outer ones on
/// the front face, and off extrudes them by depth. The quads form the front, back, soffit and
/// extrados, and their winding sets which way each faces. Every third segment uses cityStone as a
/// voussoir stripe. The spandrel quads fill from the outer ring up to y=spring+outer, so the arch
/// top is squared off under the lintel.
/// </summary>
static void GateArch(Group g,float z,float spring,float inner,float outer,float depth){const int s=14;for(int i=0;i<s;i++){float u=i*Mathf.PI/s,v=(i+1)*Mathf.PI/s;Vector3 a=new Vector3(Mathf.Cos(u)*inner,spring+Mathf.Sin(u)*inner,z-depth*.5f),b=new Vector3(Mathf.Cos(v)*inner,spring+Mathf.Sin(v)*inner,z-depth*.5f),c=new Vector3(Mathf.Cos(u)*outer,spring+Mathf.Sin(u)*outer,z-depth*.5f),d=new Vector3(Mathf.Cos(v)*outer,spring+Mathf.Sin(v)*outer,z-depth*.5f),off=Vector3.forward*depth;
Batch trim=g[i%3==0?"cityStone":"cityTrim"];trim.Quad(b,d,c,a,0);trim.Quad(a+off,c+off,d+off,b+off,0);trim.Quad(b,a,a+off,b+off,0);trim.Quad(c,d,d+off,c+off,0);
Vector3 hing=new Vector3(c.x,spring+outer,c.z),hing2=new Vector3(d.x,spring+outer,d.z);g["cityStoneShade"].Quad(d,hing2,hing,c,0);g["cityStoneShade"].Quad(c+off,hing+off,hing2+off,d+off,0);}}
/// <summary>
/// Builds a 5.3-square shaft on a plinth, with trim bands at 1/5 to 4/5 of the height.
/// </summary>
void Tower(Group g,Vector3 p,float height,bool roof){Box(g,"cityStone",p+Vector3.up*(height*.5f),new Vector3(5.3f,height,5.3f),0);Box(g,"cityStoneShade",p+Vector3.up*.4f,new Vector3(6,.8f,6),0);for(int b=1;b<5;b++)Box(g,"cityTrim",p+Vector3.up*(height*b/5),new Vector3(5.55f,.18f,5.55f),0);
for(int x=-1;x<=1;x+=2)for(int z=-1;z<=1;z+=2)Box(g,"cityTrim",p+new Vector3(x*2.5f,height*.5f,z*2.5f),new Vector3(.48f,height,.48f),0);
// On the front and back faces, each window pane sits at 2.73, just proud of its dark recess at
// 2.68.
for(int z=-1;z<=1;z+=2){for(int x=-1;x<=1;x+=2){Box(g,"deep",p+new Vector3(x*1.45f,height*.7f,z*2.68f),new Vector3(.42f,1.6f,.08f),0);Box(g,"window",p+new Vector3(x*1.45f,height*.7f,z*2.73f),new Vector3(.15f,.7f,.06f),0);}
Standard(g,p+new Vector3(0,height*.52f,z*2.77f),1.55f,2.8f,z);}
Box(g,"cityTrim",p+Vector3.up*(height+.05f),new Vector3(5.9f,.4f,5.9f),0);
// The front and back rows have five merlons. The side rows use only u=-1..1, which keeps them
// clear of the corner merlons at ±2.4.
for(int z=-1;z<=1;z+=2)for(int u=-2;u<=2;u++){Box(g,"cityTrim",p+new Vector3(u*1.2f,height+.7f,z*2.55f),new Vector3(.75f,1,.8f),0);if(u>-2&&u<2)Box(g,"cityTrim",p+new Vector3(z*2.55f,height+.7f,u*1.2f),new Vector3(.8f,1,.75f),0);}
// Six slabs step from 4.25 wide down to 4.25−5*.63=1.1, with alternating colours, under a gold
// finial.
if(roof){for(int b=0;b<6;b++){float w=4.25f-b*.63f;Box(g,b%2==0?"roof":"roofLight",p+Vector3.up*(height+.45f+b*.38f),new Vector3(w,.46f,w),0);}Box(g,"gold",p+Vector3.up*(height+2.65f),new Vector3(.15f,.8f,.15f),0);}}
/// <summary>
/// face pushes the gold rod, bar and cross toward ±z, so they sit in front of the banner plate.
/// </summary>
static void Standard(Group g,Vector3 p,float width,float height,int face){Box(g,"banner",p,new Vector3(width,height,.09f),0);Box(g,"gold",p+new Vector3(0,height*.5f,.02f*face),new Vector3(width+.18f,.12f,.13f),0);Box(g,"gold",p+new Vector3(0,0,.075f*face),new Vector3(.15f,height*.68f,.065f),0);Box(g,"gold",p+new Vector3(0,height*.1f,.08f*face),new Vector3(width*.62f,.16f,.065f),0);}
/// <summary>
/// The four corner posts are inset to 92% of the width and 96% of the depth.
/// </summary>
static void CityHouse(Group g,Vector3 p,Vector3 size,int variation){Box(g,"cityStoneShade",p+Vector3.up*.25f,new Vector3(size.x+.35f,.5f,size.z+.35f),0);Box(g,"cityPlaster",p+Vector3.up*(size.y*.5f),size,0);for(int x=-1;x<=1;x+=2)for(int z=-1;z<=1;z+=2)Box(g,"wood",p+new Vector3(x*size.x*.46f,size.y*.5f,z*size.z*.48f),new Vector3(.23f,size.y,.23f),0);
for(int z=-1;z<=1;z+=2)for(int x=-1;x<=1;x+=2){Box(g,"wood",p+new Vector3(x*size.x*.25f,size.y*.54f,z*(size.z*.5f+.03f)),new Vector3(.94f,1.2f,.12f),0);Box(g,"window",p+new Vector3(x*size.x*.25f,size.y*.54f,z*(size.z*.5f+.1f)),new Vector3(.57f,.78f,.06f),0);}
float ey=size.x*.56f,ez=size.z*.58f,roof=size.y+1.9f;Vector3 c0=p+new Vector3(-ey,size.y,-ez),c1=p+new Vector3(ey,size.y,-ez),c2=p+new Vector3(ey,size.y,ez),c3=p+new Vector3(-ey,size.y,ez),r0=p+new Vector3(0,roof,-ez),r1=p+new Vector3(0,roof,ez);
// The two slopes swap colours by parity, and the gable triangles close the −z and +z ends.
g[variation%2==0?"roof":"roofLight"].Quad(c0,c3,r1,r0,0);g[variation%2==0?"roofLight":"roof"].Quad(r0,r1,c2,c1,0);g["woodLight"].Tri(c0,r0,c1,0);g["woodLight"].Tri(c2,r1,c3,0);
Box(g,"goldStone",p+new Vector3(0,roof,0),new Vector3(.24f,.21f,ez*2+.2f),0);Box(g,"cityStone",p+new Vector3(size.x*.23f,size.y+1,size.z*.22f),new Vector3(.68f,2,.72f),0);}
/// <summary>
/// Entries 0 and 1 must be the mountain passes, because BuildCaves treats those indices as passes.
/// </summary>
void DefineCaves(){caveSpawnAnchors.Clear();
AddCave(RouteName(6),MountainPassControls(0)[0]);AddCave(RouteName(7),MountainPassControls(1)[0]);AddCave("Ashfang Den",new Vector3(-156,0,-166));AddCave("Blightscar Grotto",new Vector3(156,0,-176));}
/// <summary>
/// Snaps the anchor to the ground, then projects it in the XZ plane onto every segment of the first
/// min(6, Routes.Length) routes. t is clamped to [0,1], and near-zero segments use t=0. For
/// a=(0,0,0), b=(10,0,0) and a position of (4,·,3), t=0.4 and the connection point is (4,·,0). With
/// no routes, only Name and Position are set.
/// </summary>
void AddCave(string name,Vector3 position){position.y=GroundHeight(position);float best=float.MaxValue;CaveSpawnAnchor match=new CaveSpawnAnchor{Name=name,Position=position};for(int route=0;route<Mathf.Min(6,Routes.Length);route++)for(int seg=0;seg<Routes[route].Length-1;seg++){Vector3 a=Routes[route][seg],b=Routes[route][seg+1],d=b-a;d.y=0;Vector3 rel=position-a;rel.y=0;float t=d.sqrMagnitude<.001f?0:Mathf.Clamp01(Vector3.Dot(rel,d)/d.sqrMagnitude);Vector3 on=Vector3.Lerp(a,b,t);float distance=FlatDistance(position,on);if(distance<best){best=distance;match.Route=route;match.Segment=seg;match.RouteConnection=on;}}caveSpawnAnchors.Add(match);}
bool NearCave(Vector3 p,float radius){foreach(CaveSpawnAnchor anchor in caveSpawnAnchors)if(FlatDistance(p,anchor.Position)<radius)return true;return false;}
/// <summary>
/// The first two anchors are handed to BuildMountainPass, and the rest become cave mouths.
/// </summary>
void BuildCaves(Group g){for(int entranceIndex=0;entranceIndex<caveSpawnAnchors.Count;entranceIndex++){if(entranceIndex<2){BuildMountainPass(g,entranceIndex);continue;}Vector3 p=caveSpawnAnchors[entranceIndex].Position;
// outward points toward x=0 and slightly +z; for x=−156 it is (1,0,.35) normalised ≈
// (.944,0,.330). side is perpendicular to it, and yaw turns the boxes to match.
Vector3 outward=new Vector3(-Mathf.Sign(p.x),0,.35f).normalized,side=Vector3.Cross(Vector3.up,outward);float yaw=Mathf.Atan2(outward.x,outward.z)*Mathf.Rad2Deg;
// fill is the depth of the mouth into the hill.
Vector3 fill=-outward*5.2f;
Rock(g,"stoneDark",p-outward*15.5f,8,12.5f,8);
for(int s=-1;s<=1;s+=2){Rock(g,"stone",p+side*(s*6.3f)-outward*2.7f,2.6f,7.4f,7);Box(g,"stoneDark",p+side*(s*4.1f)-outward*2.6f+Vector3.up*1.45f,new Vector3(1.8f,2.9f,5.2f),yaw);Rock(g,"moss",p+side*(s*5.7f)+outward*.3f,1.4f,.5f,6);}
// recordingObstacles is off only while this overhead rock is built, and finally restores the
// earlier value even if Rock throws.
bool hidePass=recordingObstacles;recordingObstacles=false;try{Rock(g,"stone",p-outward*5.1f+Vector3.up*7.7f,5.3f,2.4f,8);}finally{recordingObstacles=hidePass;}
// South of z=−110 the cave takes the blighted palette.
string shade=p.z<-110?"caveBlight":"caveShadow";
g[shade].Quad(p-side*3.2f+fill,p+side*3.2f+fill,p+side*3.2f+fill+Vector3.up*2.9f,p-side*3.2f+fill+Vector3.up*2.9f,0);
// The floor runs from the back wall to 1.2 in front and sits 0.06 above p.
g["stoneDark"].Quad(p-side*3.2f+fill+Vector3.up*.06f,p-side*3.2f+outward*1.2f+Vector3.up*.06f,p+side*3.2f+outward*1.2f+Vector3.up*.06f,p+side*3.2f+fill+Vector3.up*.06f,0);
// Twelve segments form a ring from radius 3.2 to 5, sprung at 2.9. The soffit and outer face are
// extruded by fill into the hill, and shade triangles close the arched back wall.
for(int a=0;a<12;a++){float u=a*Mathf.PI/12,v=(a+1)*Mathf.PI/12;Vector3 a0=p+side*(Mathf.Cos(u)*3.2f)+Vector3.up*(2.9f+Mathf.Sin(u)*3.2f),a1=p+side*(Mathf.Cos(v)*3.2f)+Vector3.up*(2.9f+Mathf.Sin(v)*3.2f),b0=p+side*(Mathf.Cos(u)*5)+Vector3.up*(2.9f+Mathf.Sin(u)*5),b1=p+side*(Mathf.Cos(v)*5)+Vector3.up*(2.9f+Mathf.Sin(v)*5);g[a%3==0?"stoneLight":"stone"].Quad(a0,b0,b1,a1,0);g["stoneDark"].Quad(a0,a1,a1+fill,a0+fill,0);g["stone"].Quad(b1,b0,b0+fill,b1+fill,0);g[shade].Tri(p+fill+Vector3.up*2.9f,a0+fill,a1+fill,0);}
// Blighted caves get a dead tree on each flank, snapped to the ground and recorded as obstacles.
if(p.z<-110){foreach(int flank in new[]{-1,1}){Vector3 o=p+side*(flank*10.5f)+outward*3;o.y=GroundHeight(o);DeadTree(g,o,5.5f);obstacles.Add(new PlacementObstacle{Position=o,Radius=.9f,Top=o.y+5.5f,Tree=true});
Vector3 c=p+side*(flank*5)+outward*3;c.y=GroundHeight(c)+.07f;Ribbon(g["blightCrack"],new[]{c-side,c+outward*2,c+outward*4+side},.2f,.03f);}}}}
/// <summary>
/// Returns true where a cliff must be left out. This covers the outer pass strips, passes, the city
/// rectangle |x|&lt;77 and z −27..94, caves, recipe sites, the volcano, the garrison, the north
/// band z≥160 and terraces within 21.5. radius widens each margin.
/// </summary>
bool HideCliff(Vector3 p,float radius){
if(Mathf.Abs(p.x)>145&&p.z>-205-radius&&p.z<82+radius&&NearMountainPass(p,radius+16))return true;
if(NearMountainPass(p,radius*1.25f+7))return true;
if(p.z>-27-radius&&p.z<94+radius&&Mathf.Abs(p.x)<77+radius)return true;
if(NearCave(p,radius*1.15f+10)||NearRecipeSite(p,radius)||NearVolcanoFootprint(p,radius*1.3f)||NearGarrisonClearance(p,radius*1.2f))return true;
if(p.z>=160&&Mathf.Abs(p.x)<106+radius*1.3f)return true;
if(p.z<151&&Mathf.Abs(p.x)<151)foreach(Vector3 t in terraceCenters)if(FlatDistance(p,t)<21.5f+radius*1.1f)return true;return false;}
void Cliff(Group g,Vector3 p,float radius,float height,bool protectCityView=true){
// A hidden cliff still runs its full build, including its Range calls, into a fresh Group that is
// thrown away. It does so with recording off and protectCityView false, so the recursion stops
// there.
if(protectCityView&&HideCliff(p,radius)){bool wasRecording=recordingObstacles;recordingObstacles=false;try{Cliff(new Group(),p,radius,height,false);}finally{recordingObstacles=wasRecording;}return;}
// This shrinks the radius to stay clear of routes and slots, with a floor of 0.45. If routes are 8
// away and slots 20, the margin is 5.15 and the radius is at most 3.96.
float margin=Mathf.Min(DistanceToRoutes(p)-2.85f,DistanceToSlots(p)-2.4f);
radius=Mathf.Min(radius,Mathf.Max(.45f,margin/1.3f));
Rock(g,"stoneDark",p,radius*1.16f,height*.43f,7);Rock(g,"stone",p+Vector3.up*(height*.25f),radius,height*.56f,7);Rock(g,"stoneLight",p+new Vector3(-radius*.1f,height*.68f,.2f),radius*.8f,height*.24f,6);Rock(g,"stone",p+new Vector3(.25f,height*.85f,.1f),radius*.54f,height*.21f,6);
// Scattered boulders within 3 of a route or 2 of a slot are skipped.
for(int a=0;a<6;a++){Vector3 d=p+new Vector3(Range(-radius,radius),0,Range(-radius,radius));if(DistanceToRoutes(d)<3||DistanceToSlots(d)<2)continue;Box(g,a%3==0?"stoneLight":"stone",d+Vector3.up*(height*.18f),new Vector3(Range(.5f,1.2f),height*Range(.25f,.55f),Range(.5f,1.2f)),a*15);}
// Only cliffs taller than 4.5 get the gold-stone vein.
if(height>4.5f){Vector3 s=p+new Vector3(radius*.3f,height*.56f,-radius*.73f);Box(g,"goldStone",s,new Vector3(.16f,.9f,.12f),-15);Box(g,"goldStone",s+new Vector3(.23f,.5f,.05f),new Vector3(.12f,.5f,.13f),13);}}
/// <summary>
/// The obstacle is recorded before the choice, so corrupted spots above 0.73 get a dead tree with
/// the same footprint.
/// </summary>
void Pine(Group g,Vector3 p,float height){obstacles.Add(new PlacementObstacle{Position=p,Radius=.8f,Top=height,Tree=true});if(Corruption(p)>.73f){DeadTree(g,p,height);return;}Box(g,"wood",p+Vector3.up*(height*.4f),new Vector3(.19f,height*.8f,.19f),0);for(int a=0;a<4;a++)Cone(g,a%2==0?"pine":"pineLight",p+Vector3.up*(height*(.17f+a*.18f)),height*(.3f-a*.053f),height*.43f,6);}
/// <summary>
/// Style and yaw come from the position, so a given spot always yields the same tree. p=(10,0,2)
/// gives 232%3=1 and a yaw of 212°.
/// </summary>
void DeadTree(Group g,Vector3 p,float height){int style=Mathf.Abs(Mathf.RoundToInt(p.x*17+p.z*31))%3;float yaw=p.x*19+p.z*11;Quaternion r=Quaternion.Euler(0,yaw,0);Vector3 Rot(Vector3 v)=>p+r*v;Vector3 root=Rot(new Vector3(height*.065f,height*.51f,0));Branch(g,p,root,.36f);Branch(g,root,Rot(new Vector3(height*(style==1?.2f:-.06f),height*(style==2?.78f:.96f),.1f)),.23f);
// There are three or five side whips on alternating sides, each with a fork. Style 1 forks droop,
// and style 0 adds twigs on even whips.
int whips=style==2?3:5;for(int a=0;a<whips;a++){float side=a%2==0?-1:1;Vector3 from=Rot(new Vector3(.04f,height*(.29f+a*.1f),0)),to=Rot(new Vector3(side*height*(.19f+a%3*.025f),height*(.38f+a*.095f),height*(a%3-1)*.12f));Branch(g,from,to,.21f);Vector3 fork=to+r*new Vector3(side*height*.07f,height*(style==1?-.11f:.16f),height*.06f);Branch(g,to,fork,.12f);if(style==0&&a%2==0)Branch(g,to,to+r*new Vector3(-side*.13f,height*.13f,-.14f),.085f);}}
/// <summary>
/// Builds a square prism tapered to 55% at the end, in the char batch.
/// </summary>
static void Branch(Group g,Vector3 start,Vector3 end,float width){
Vector3 forward=(end-start).normalized,first=Vector3.Cross(forward,Vector3.forward).normalized*width*.5f;
// A branch parallel to z makes the cross product zero, so right is used as the first axis instead.
if(first.sqrMagnitude<.00001f)first=Vector3.right*width*.5f;Vector3 second=Vector3.Cross(forward,first).normalized*width*.5f;
Vector3 a0=start-first-second,a1=start+first-second,a2=start+first+second,a3=start-first+second;
Vector3 b0=end-first*.55f-second*.55f,b1=end+first*.55f-second*.55f,b2=end+first*.55f+second*.55f,b3=end-first*.55f+second*.55f;
// Four side quads plus the end and start caps.
Batch w=g["char"];w.Quad(a0,b0,b1,a1);w.Quad(a1,b1,b2,a2);w.Quad(a2,b2,b3,a3);w.Quad(a3,b3,b0,a0);w.Quad(b0,b3,b2,b1);w.Quad(a0,a1,a2,a3);
}}}
