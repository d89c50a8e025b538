/*
 * Draws the player's field-army roster and drawer, the end-of-wave recap with its earnings panel,
 * and the range ring for a selected garrison cannon, and sends cannon orders. These methods share
 * view state through fields: active is the viewing player's slot, selected is the chosen squad,
 * recapOwner filters the recap to one commander or -1 for all, and clarityBlockFrame is set to the
 * next frame after UI clicks. DrawArmyDrawer wraps DrawArmyRoster, and DrawWaveRecap calls
 * DrawRecapEarnings between its commander cards and its squad list. SelectedCannonGarrison checks
 * the stored cannon selection before SendCannonOrder or DrawCannonCommandRange acts on it.
 */
using UnityEngine;
using UnityEngine.EventSystems;

namespace Pritanor {
public sealed partial class ValeguardGame : MonoBehaviour { GUIStyle currencyActionStyle, currencyAmountStyle; bool debugWindow; int debugCrestClicks, debugKind, debugOwner; float debugLastClick; Vector2 debugUnitScroll; GUIStyle debugInput;
float focusedForwardBaseUntil;
Rect garrisonUpgradeBounds; ForwardOutpostState hoveredGarrison; int hoveredGarrisonGuards; Vector2 garrisonHoverCursor;
/// <summary>
/// The lookout field of view is a public constant, so other code can read it without an instance.
/// </summary>
MenuLookoutAtmosphere menuAtmosphere; public const float MenuLookoutFieldOfView = 73.15f; bool menuCameraActive; float menuCameraBegan, menuCameraElapsed, menuSavedFieldOfView, menuSavedNearClip, menuSavedFarClip;
Vector2 menuSavedLensShift; bool menuSavedPhysicalCamera;
AudioSource teamPingAudio; AudioClip teamPingClip; int heardTeamPings; float nextPingSoundAt, nextLocalPingAt; GUIStyle pingLabel;
bool readyConfirmation; int readyWave, readyDeployed, readyCap, readyVersion; bool readyDeploymentChanged; CouncilModel readyCouncil; OnlineCoordinator readyOnline;
/// <summary>
/// Caps how many friendly shield bars are counted in friendlyShieldBarsShown.
/// </summary>
GUIStyle readyHeading, readyBody, readyNumber, readyCaption; int friendlyShieldBarsShown; const int MaxFriendlyShieldBars=24;
int stepSample, stepCount;
BattlePresentation presentation;
Camera view;
AudioSource audioSource;
BattleAudio battleAudio;
ValeguardMusic music;
FogOfWarPresentation fog;
ValeguardTimeOfDay timeOfDay;
GUIStyle waveHeading;
GUIStyle waveSubheading;
CommandZonePresentation commandZones;
WarBannerPresentation flagGhost;
bool placingFlag;
bool hasFlagPreview;
bool flagPreviewAllowed;
Vector3 flagPreviewPoint;
int friendlyHealthShown;
int enemyHealthShown;
AudioClip horn,thud;
LineRenderer rangeRing,bladeRing,outpostRing;
ForwardOutpostState[] planningOutposts;
/// <summary>
/// Allied units start faded; every other toggle on this line starts off.
/// </summary>
int active; bool help,stats,muted,soundSettings,claritySettings,fadeAlliedUnits=true,showAlliedTerritories,hideHud; bool recapOpen; int recapSeenWave; Vector2 recapScroll;
bool armyDrawer; Vector2 armyScroll;
UnitDetailsContent unitDetails; Vector2 detailsScroll; GUIStyle detailsBody,detailsCaption,detailsHeading,detailsName,detailsValue;
GUIStyle volumeTrack,volumeThumb;
GUIStyle lobbyInput,lobbyPlaceholder;
float accumulator,fps,messageTime,impactCooldown;
Vector3 placementPoint;
bool hasPlacement,placementAllowed;
Vector3 lastPlacementCursor,cachedPlacement;
float nextPlacementSearch;
int placementStar;
bool cachedPlacementAllowed;
string cachedPlacementReason;
Vector3 cameraFocus;
Vector2 reserveScroll;
Vector3 lastPanMouse; bool dragPanning;
GUIStyle text,small,title,heading,button,cardTitle,tiny,rankBadge,crest;
GUIStyle resultText,resultTitle;
Texture2D[] portraits; Texture2D[] traitIcons;
float traitRefresh;
LineRenderer formationRing;
GUIStyle benchLabel;
string roleTooltip, incomeTooltip, threatTooltip, displayTooltip;
FusionEmpowerment fusionEmpowerment;
int fusionActiveMask, latestFusionStar; bool latestRankRecruited; float latestFusionAt;
int fusionWave, queuedFusionStar; float fusionSoundAt;
WavePacket[] previewPackets;
int previewWave,previewPlayers;
Rect roleTooltipAnchor;

/// <summary>
/// Every enemy kind without its own case, including any added later, falls through to the default
/// name.
/// </summary>
static string EnemyDisplayName(EnemyKind kind){switch(kind){
case EnemyKind.Orc:return "Orc Raider";case EnemyKind.Wolf:return "Dire Wolf";case EnemyKind.Troll:return "Canyon Troll";
case EnemyKind.Ram:return "Grond Behemoth";case EnemyKind.Skitterer:return "Rot-Tooth Skitterer";case EnemyKind.Harpy:return "Venom-Wing Harpy";
case EnemyKind.HuskCarrier:return "Corpse-Husk Carrier";case EnemyKind.Parasite:return "Husk Parasite";case EnemyKind.Phalanx:return "Uruk Phalanx";
case EnemyKind.Charger:return "Gore-Horn Charger";case EnemyKind.Wurm:return "Earth-Borer Wurm";case EnemyKind.BlightHurler:return "Blight Hurler";
case EnemyKind.Warboss:return "War-Drum Warboss";case EnemyKind.FrostDrake:return "Gargantuan Frost-Drake";case EnemyKind.Skeleton:return "Crypt Legionary";
case EnemyKind.OrcBrute:return "Orc Brute";case EnemyKind.OrcShaman:return "Orc Shaman";case EnemyKind.TimberSiegeTank:return "Ironwood Dreadnought";
case EnemyKind.DeathKnight:return "Death Knight";case EnemyKind.SkeletonArcher:return "Crypt Archer";case EnemyKind.SkeletonGiant:return "Ossuary Giant";
case EnemyKind.OrcCatapult:return "Orc Catapult";case EnemyKind.OrcAirship:return "Orc Airship";case EnemyKind.BlackwakeThrall:return "Blackwake Thrall";
case EnemyKind.FallenVanguard:return "Fallen Vanguard";case EnemyKind.FallenRanger:return "Fallen Ranger";case EnemyKind.RiftHorror:return "Rift Horror";
case EnemyKind.OrcLightGunship:return "Orc Sky Raider";case EnemyKind.OrcWarAirship:return "The Iron Tempest";default:return "Shadow Assassin"; }}
/// <summary>
/// Compacts a number for display: 2,345,678 gives "2.35m" and 1,520 gives "1.5k". A value just
/// under a threshold can round up: 999.6 is below 1000, so RoundToInt shows "1000".
/// </summary>
static string Score(float value){return value>=1000000f ? (value/1000000f).ToString("0.00")+"m" : value>=1000f ? (value/1000f).ToString("0.0")+"k" : Mathf.RoundToInt(value).ToString();}
void DrawArmyRoster(Rect area,bool closeDrawer=false){
 // fieldRoster is a reused list that is cleared each call, so it holds only this frame's squads
 // with a field slot (Slot >= 0); reserve squads are left out.
 fieldRoster.Clear();
 foreach(SquadState squad in Council.Players[active].Squads) if(squad.Slot>=0) fieldRoster.Add(squad);
 // Sorting by Id keeps the row order stable between frames, whatever the order of the squad list.
 fieldRoster.Sort((a,b)=>a.Id.CompareTo(b.Id));
 // With no field squads, a hint is drawn and the scroll view is skipped.
 if(fieldRoster.Count==0){Label(new Rect(area.x+8,area.y+10,area.width-16,70),"No squads on the field yet.\nSelect a reserve to deploy it.",small,dim);return;}
 // The content is at least as tall as the area, at 45 px per row. The rows are 19 px narrower than
 // the area.
 float inner=area.width-19; armyScroll=GUI.BeginScrollView(area,armyScroll,new Rect(0,0,inner,Mathf.Max(area.height,fieldRoster.Count*45)));
 // Outside combat every row reads "At post". In combat, the row shows the matching defender's
 // health, and MaxHealth is floored at 1 so a zero never divides: 37.2 of 80 is 46.5%, which
 // CeilToInt shows as "47% HP". A left click on a row selects that squad, can close the drawer,
 // blocks clarity input on the next frame and consumes the event, so nothing behind the row sees
 // the click.
 for(int i=0;i<fieldRoster.Count;i++){SquadState squad=fieldRoster[i];Rect row=new Rect(0,i*45,inner,41);Fill(row,squad.Id==selected?new Color(.15f,.30f,.31f,.98f):new Color(.055f,.085f,.093f,.98f));Fill(new Rect(row.x,row.y,3,row.height),OwnerColors[active]);Texture2D icon=portraits[(int)squad.Kind];if(icon!=null)GUI.DrawTexture(new Rect(6,row.y+3,34,34),icon,ScaleMode.ScaleToFit);Label(new Rect(46,row.y+2,inner-51,23),CouncilModel.Definitions[(int)squad.Kind].Name,small,squad.Id==selected?white:dim);string status="At post";if(Council.Phase==Phase.Combat)foreach(DefenderState defender in Battle.Defenders)if(defender.Squad.Id==squad.Id){status=defender.Routed?"Routed":Mathf.CeilToInt(defender.Health/Mathf.Max(1,defender.MaxHealth)*100)+"% HP";break;}Label(new Rect(46,row.y+23,inner-51,16),new string('★',squad.Star)+"  ·  "+status,tiny,gold);if(UnityEngine.Event.current.type==EventType.MouseDown&&UnityEngine.Event.current.button==0&&row.Contains(UnityEngine.Event.current.mousePosition)){SelectFieldSquad(squad);if(closeDrawer)armyDrawer=false;clarityBlockFrame=Time.frameCount+1;UnityEngine.Event.current.Use();}}
 GUI.EndScrollView();
}
void DrawArmyDrawer(){
 Rect panel=new Rect(1140,60,446,650);
 // A mouse-down outside the panel closes the drawer and consumes the event. Clicks at y 54 or
 // above are left alone, so the strip at the top of the screen stays usable.
 if(UnityEngine.Event.current.type==EventType.MouseDown&&UnityEngine.Event.current.mousePosition.y>54&&!panel.Contains(UnityEngine.Event.current.mousePosition)){armyDrawer=false;clarityBlockFrame=Time.frameCount+1;UnityEngine.Event.current.Use();return;}
 Panel(panel);Fill(new Rect(panel.x,panel.y,panel.width,2),OwnerColors[active]);Label(new Rect(1160,77,363,29),"YOUR DEPLOYED ARMY",heading,OwnerColors[active]);
 if(Button(new Rect(1544,70,28,28),"",true)){armyDrawer=false;clarityBlockFrame=Time.frameCount+1;return;}
 Glyph(new Rect(1551,77,14,14),UiGlyphs.Get("close"),white);
 Label(new Rect(1160,115,405,43),"Click a squad to select it and center the camera. F2 cycles through your field army.",small,dim);
 // closeDrawer is true here, so picking a squad both centers on it and dismisses the drawer.
 DrawArmyRoster(new Rect(1158,166,410,522),true);
}
void DrawWaveRecap(){
 // If no recap exists, the recap is closed rather than drawn empty.
 BattleRecap recap=Battle.LastRecap;if(recap==null){recapOpen=false;return;}
 // All positions use a 1600×1000 layout, and a translucent fill dims the whole screen behind the
 // panel.
 Fill(new Rect(0,0,1600,1000),new Color(0,0,0,.58f));Rect panel=new Rect(245,85,1110,830);Panel(panel);Fill(new Rect(panel.x,panel.y,panel.width,3),gold);
 Label(new Rect(273,108,976,43),"WAVE "+recap.Wave+" · "+WaveCatalog.Name(recap.Wave).ToUpperInvariant(),heading,gold);
 if(Button(new Rect(1302,101,32,32),"",true)){CloseRecap();return;}Glyph(new Rect(1310,109,16,16),UiGlyphs.Get("close"),white);
 // The duration shows as minutes and zero-padded seconds, so 125.4 s gives "2:05". Gate health is
 // rounded up.
 Label(new Rect(275,152,1034,29),(recap.Won?"VALE DEFENDED":"THE GATES FELL")+"  ·  "+recap.Kills+" slain"+(recap.SelfDestructed>0?"  ·  "+recap.SelfDestructed+" self-destructed":"")+"  ·  "+recap.Leaks+" leaks  ·  "+Mathf.FloorToInt(recap.Duration/60f)+":"+Mathf.FloorToInt(recap.Duration%60f).ToString("00")+"  ·  Gate "+Mathf.CeilToInt(recap.GateHealth)+"%",text,white);
 // Each squad's stats are summed into its owner's slot among the four commanders. Survivability
 // counts damage taken plus shield absorption. maxDamage starts at 1, so the bar widths never
 // divide by zero. The leader must have positive damage, and on a tie the lower slot keeps the
 // lead; if every total is zero, no card gets LEAD.
 float[] damage=new float[4],healing=new float[4],survivability=new float[4];foreach(var s in recap.Squads){damage[s.Owner]+=s.Damage;healing[s.Owner]+=s.Healing;survivability[s.Owner]+=s.DamageTaken+s.ShieldAbsorbed;}float maxDamage=1;foreach(float d in damage)maxDamage=Mathf.Max(maxDamage,d);int leader=-1;for(int i=0;i<4;i++)if(damage[i]>0&&(leader<0||damage[i]>damage[leader]))leader=i;
 // A slot counts as present only when it has a commander name. Each damage bar is 229 × damage /
 // maxDamage wide. Clicking a present card toggles the filter between that commander and all
 // commanders, and resets the list scroll so a shorter list isn't left scrolled past its end.
 for(int i=0;i<4;i++){Rect card=new Rect(275+i*263,200,253,150);bool present=!string.IsNullOrEmpty(recap.CommanderNames[i]);Fill(card,i==recapOwner?new Color(.14f,.23f,.24f):new Color(.055f,.085f,.095f));Fill(new Rect(card.x,card.y,card.width,3),present?OwnerColors[i]:line);Label(new Rect(card.x+12,card.y+12,229,25),present?recap.CommanderNames[i]+(i==active?" · YOU":""):"No commander",small,present?OwnerColors[i]:dim);Label(new Rect(card.x+12,card.y+41,228,25),Score(damage[i])+" DAMAGE"+(leader==i?" · LEAD":""),small,white);Fill(new Rect(card.x+12,card.y+76,229,4),line);Fill(new Rect(card.x+12,card.y+76,229*damage[i]/maxDamage,4),OwnerColors[i]);Label(new Rect(card.x+12,card.y+87,229,20),Score(healing[i])+" healed · "+Score(survivability[i])+" absorbed",tiny,dim);var earnings=recap.Earnings[i];GoldAmount(new Rect(card.x+12,card.y+115,86,23),"+"+earnings.Gold,small,present?gold:dim,18);Label(new Rect(card.x+103,card.y+115,137,23),"+"+(earnings.Xp+earnings.BossXp)+" XP",small,present?white:dim);if(present&&UnityEngine.Event.current.type==EventType.MouseDown&&UnityEngine.Event.current.button==0&&card.Contains(UnityEngine.Event.current.mousePosition)){recapOwner=recapOwner==i?-1:i;recapScroll=Vector2.zero;UnityEngine.Event.current.Use();}}
 DrawRecapEarnings(recap);
 // The filter button clears recapOwner and rewinds the scroll, just as clicking the chosen card
 // again does.
 Label(new Rect(276,520,745,27),recapOwner<0?"SQUAD CONTRIBUTIONS · ALL COMMANDERS":"SQUAD CONTRIBUTIONS · "+recap.CommanderNames[recapOwner].ToUpperInvariant(),cardTitle,gold);if(Button(new Rect(1082,517,240,31),"ALL COMMANDERS",recapOwner>=0)){recapOwner=-1;recapScroll=Vector2.zero;}
 Label(new Rect(280,557,465,24),"SQUAD / COMMANDER",small,dim);Label(new Rect(745,557,147,24),"DAMAGE",small,dim);Label(new Rect(905,557,130,24),"HEALED",small,dim);Label(new Rect(1050,557,130,24),"TAKEN + SHIELDS",small,dim);Label(new Rect(1210,557,100,24),"KILLS",small,dim);
 // Visible rows are counted before drawing, so the scroll height matches the filtered list at 47
 // px per row.
 int visibleRows=0;foreach(var s in recapRows) if(recapOwner<0||s.Owner==recapOwner)visibleRows++;Rect rows=new Rect(273,590,1053,206);recapScroll=GUI.BeginScrollView(rows,recapScroll,new Rect(0,0,1033,Mathf.Max(rows.height,visibleRows*47)));int row=0;
 // row advances only for squads that pass the filter, so the filtered rows pack together with no
 // gaps.
 foreach(var s in recapRows){if(recapOwner>=0&&s.Owner!=recapOwner)continue;float y=(row++)*47;Fill(new Rect(0,y,1033,44),new Color(.055f,.085f,.095f));Fill(new Rect(0,y,3,44),OwnerColors[s.Owner]);Texture2D icon=portraits[(int)s.Kind];if(icon!=null)GUI.DrawTexture(new Rect(8,y+3,38,38),icon,ScaleMode.ScaleToFit);Label(new Rect(54,y+2,398,22),CouncilModel.Definitions[(int)s.Kind].Name+" · "+new string('★',s.Star),small,white);Label(new Rect(54,y+24,398,17),recap.CommanderNames[s.Owner]+(s.RestoredSoldiers>0?" · "+s.RestoredSoldiers+" soldiers restored":""),tiny,OwnerColors[s.Owner]);Label(new Rect(473,y+12,140,24),Score(s.Damage),small,gold);Label(new Rect(633,y+12,130,24),Score(s.Healing),small,teal);Label(new Rect(778,y+12,135,24),Score(s.DamageTaken+s.ShieldAbsorbed),small,white);Label(new Rect(938,y+12,90,24),s.Kills.ToString(),small,white);
  // Only the left 460 px of a row is clickable. The squad is looked up under the active player,
  // and selection and closing happen only for the viewer's own squads still on the field. The
  // click is consumed in every case.
  if(UnityEngine.Event.current.type==EventType.MouseDown&&UnityEngine.Event.current.button==0&&new Rect(0,y,460,47).Contains(UnityEngine.Event.current.mousePosition)){SquadState field=Council.FindSquad(active,s.SquadId);if(s.Owner==active&&field!=null&&field.Slot>=0){SelectFieldSquad(field);CloseRecap();}UnityEngine.Event.current.Use();}}
 GUI.EndScrollView();
 Label(new Rect(277,813,1037,37),"Actual damage after defenses; excess finishing damage and overhealing are excluded. Healing includes restored soldiers.\nClick a commander to filter; click one of your surviving field squads to find it. The recap does not pause your friends.",small,dim);
 if(Button(new Rect(1049,866,276,32),"BACK TO THE WAR COUNCIL",true,true))CloseRecap();
}
void DrawRecapEarnings(BattleRecap recap){
 // With no filter, the panel shows the viewer's own earnings.
 int displayed=recapOwner<0?active:recapOwner;var e=recap.Earnings[displayed];Fill(new Rect(275,365,1042,140),new Color(.065f,.12f,.13f));Glyph(new Rect(289,378,25,25),UiGlyphs.Get("flag"),teal);Label(new Rect(323,376,460,28),recap.ForwardBasesSecured+" / "+recap.ForwardBasesAvailable+" FORWARD BASES SECURED",cardTitle,teal);
 Label(new Rect(804,379,490,25),displayed==active?"YOUR EARNINGS":recap.CommanderNames[displayed].ToUpperInvariant()+" · EARNINGS",small,OwnerColors[displayed]);
 // Wave XP is total XP minus forward-base XP. For example, Xp 120 with OutpostXp 30 and BossXp 50
 // reads "+170", then "Wave +90", "Forward bases +30" and "Boss +50".
 GoldAmount(new Rect(289,416,83,26),"+"+e.Gold,small,gold,18);GoldIncome(new Rect(385,416,110,26),"Base",e.BaseGold);GoldIncome(new Rect(510,416,135,26),"Interest",e.Interest);GoldIncome(new Rect(660,416,193,26),"Shared bounty",e.BountyGold);GoldIncome(new Rect(868,416,156,26),"Flawless",e.FlawlessGold);GoldIncome(new Rect(1039,416,256,26),"Forward bases",e.OutpostGold);Label(new Rect(289,444,1006,24),"XP  +"+(e.Xp+e.BossXp)+"     Wave +"+(e.Xp-e.OutpostXp)+"  ·  Forward bases +"+e.OutpostXp+"  ·  Boss +"+e.BossXp,small,white);
 // The boss recruit message wins over the win and loss text. BossRecruit indexes
 // CouncilModel.Definitions, and -1 means no recruit.
 string bonus=e.BossRecruit>=0?"BOSS REWARD  ·  "+CouncilModel.Definitions[e.BossRecruit].Name+" recruit earned. Claim it from your reward queue.":recap.Won?"Forward-base rewards are shared with every participating commander. Bounty gold includes fractional coins carried from earlier waves.":"The gates fell: no wave-survival payment was awarded.";Label(new Rect(289,477,1006,22),bonus,tiny,dim);
}
/// <summary>
/// A selected squad clears any cannon selection. Every failed check resets selectedCannonGarrison
/// to -1 and returns null: wrong phase, no battle, an index out of range, or a garrison that is
/// unbuilt, untargetable or below upgrade level 2. Callers therefore never act on a stale index.
/// </summary>
ForwardOutpostState SelectedCannonGarrison(){if(selected>=0)selectedCannonGarrison=-1;if(Council==null||Council.Phase!=Phase.Combat||Battle==null||selectedCannonGarrison<0||selectedCannonGarrison>=Battle.Outposts.States.Length){selectedCannonGarrison=-1;return null;}ForwardOutpostState garrison=Battle.Outposts.States[selectedCannonGarrison];if(!garrison.Built||!garrison.Targetable||garrison.UpgradeLevel<2){selectedCannonGarrison=-1;return null;}return garrison;}
/// <summary>
/// Nothing is sent unless combat UI is available and a valid garrison is selected. After sending,
/// the online notice becomes the on-screen message, stamped with unscaled time.
/// </summary>
void SendCannonOrder(GarrisonCannonOrderKind kind,Vector3 point,int target=-1){var garrison=SelectedCannonGarrison();if(!CombatUiAvailable||garrison==null)return;Online.CannonOrder(garrison.Id,kind,point,target);message=Online.Notice;messageTime=Time.unscaledTime;}
/// <summary>
/// Returns false when no cannon is selected, so the caller can draw other rings instead. When
/// drawing, the blade and formation rings are hidden and the range ring is gold. Eighty points are
/// placed on a 40-unit circle around the garrison, each set 0.22 above the ground height. The loop
/// writes positions 0 to 79, so rangeRing needs at least 80 positions.
/// </summary>
bool DrawCannonCommandRange(){var garrison=SelectedCannonGarrison();if(garrison==null)return false;rangeRing.enabled=CombatUiAvailable;bladeRing.enabled=formationRing.enabled=false;rangeRing.material.color=gold;for(int i=0;i<80;i++){float angle=i*Mathf.PI*2f/80f;Vector3 p=garrison.Position+new Vector3(Mathf.Cos(angle),0,Mathf.Sin(angle))*40f;p.y=Map.GroundHeight(p)+.22f;rangeRing.SetPosition(i,p);}return true;}
}
}
