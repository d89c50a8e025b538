/*
 * Routes damage between enemies and defender soldiers and runs the timed hazards the battle
 * updates each frame. DamageSoldier is where a hit on one soldier is scaled, possibly parried,
 * reduced, soaked by shields and taken from health. EnemyArea and landing enemy projectiles both
 * deliver their damage through it. Enemy projectiles pass through two stages in one list: each
 * waits to be released, then flies until impact. Mines and queued areas hit enemies instead,
 * setting abilityEffects and abilitySourceKind for the duration and restoring both in finally
 * blocks.
 */
using UnityEngine;

namespace Pritanor
{
    public sealed partial class BattleSimulation
    {
        /// <summary>
        /// Damage is scaled first by wave pressure, then by melee reductions, then absorbed by
        /// shields; only the remainder reaches health. A parry cancels the hit entirely and returns
        /// before UpdateHealth runs.
        /// </summary>
        private void DamageSoldier(DefenderState d,MemberCombatState m,float damage,bool melee=false)
        {
            if(!m.Alive||(melee&&IsFriendlyFlying(d.Squad.Kind)))return;
            if(damage>0)InterruptScoutRecovery(d);
            damage*=EnemyPressureDamageMultiplier(WaveNumber,WavePlayers);
            if(damage>0&&melee&&d.Squad.Kind==UnitKind.Oathblade&&d.Squad.Star>=2&&!m.FrozenForWave&&m.StunnedUntil<=Elapsed)
            {
                // Star 3 parries 25% of qualifying melee hits and star 2 parries 20%; lower stars
                // never reach this point.
                double chance=d.Squad.Star==3?.25:.2;
                if(random.NextDouble()<chance)
                {
                    // AttackUntil is raised to at least the parry end, so the member cannot attack
                    // during the 0.32s parry.
                    m.ParryUntil=Elapsed+.32f;m.AttackUntil=Mathf.Max(m.AttackUntil,m.ParryUntil);
                    // Mana gain shares the DamageManaUntil gate with the health path, so a parry
                    // or a hit adds at most 5 mana per 0.25s.
                    if(Elapsed>=m.DamageManaUntil){m.Mana=Mathf.Min(m.MaxMana,m.Mana+5);m.DamageManaUntil=Elapsed+.25f;}
                    Vector3 deflect=m.Position+Quaternion.Euler(0,m.Facing,0)*new Vector3(0,1.1f,.65f);
                    AddEffect(deflect,deflect,new Color(.75f,.88f,1),.32f,.45f,3,false,-1,default,1,15);
                    return;
                }
            }
            // Shields are expired before absorption so a lapsed shield cannot soak this hit.
            ExpireShield(m);
            // Melee reductions multiply: a Clanspear with MeleeDamageReduction 0.1 takes
            // 10*0.7*0.9 = 6.3 from a 10 damage hit.
            if(melee&&d.Squad.Kind==UnitKind.Clanspear)damage*=.7f;
            if(melee&&d.Squad.Kind==UnitKind.Ironbound)damage*=.75f;
            if(melee&&d.Squad.Kind==UnitKind.DawnKnight)damage*=.85f;
            if(melee)damage*=(1f-d.Bonuses.MeleeDamageReduction);
            // ShieldHealth absorbs first, e.g. shield 4 against 6.3 absorbs 4 and leaves 2.3 for
            // health.
            float soldierAbsorbed=Mathf.Min(m.ShieldHealth,damage);m.ShieldHealth-=soldierAbsorbed;damage-=soldierAbsorbed;
            if(soldierAbsorbed>0f)WaveStats(d).ShieldAbsorbed+=soldierAbsorbed;
            // The absorbed amount is drained from ShieldwallHealth first, and any rest from
            // OverclockShield, floored at 0. DamageTaken counts damage only up to the remaining
            // health, so overkill is not recorded. A fully absorbed hit returns here and grants no
            // mana.
            float shieldwallAbsorbed=Mathf.Min(m.ShieldwallHealth,soldierAbsorbed);m.ShieldwallHealth-=shieldwallAbsorbed;m.OverclockShield=Mathf.Max(0,m.OverclockShield-(soldierAbsorbed-shieldwallAbsorbed));if(damage<=0)return;WaveStats(d).DamageTaken+=Mathf.Min(m.Health,damage);m.Health=Mathf.Max(0,m.Health-damage);if(!m.Alive)ObserveScoutCasualties(d);
            if(Elapsed>=m.DamageManaUntil){m.Mana=Mathf.Min(m.MaxMana,m.Mana+5);m.DamageManaUntil=Elapsed+.25f;}
            UpdateHealth(d);
        }
        /// <summary>
        /// Squads are filtered by radius plus MemberReach, then each member by radius alone; melee
        /// also requires height within 1.6. Stun is applied even when the hit was parried, and
        /// Mathf.Max means it never shortens an existing stun.
        /// </summary>
        private void EnemyArea(Vector3 center,float radius,float damage,bool melee,float stun=0f)
        { foreach(DefenderState d in Defenders)if(!(melee&&IsFriendlyFlying(d.Squad.Kind))&&d.Alive&&FlatSqr(d.Position,center)<=(radius+d.MemberReach)*(radius+d.MemberReach))foreach(MemberCombatState m in d.Members)if(m.Alive&&FlatSqr(m.Position,center)<=radius*radius&&(!melee||Mathf.Abs(m.Position.y-center.y)<=1.6f)){DamageSoldier(d,m,damage,melee);m.StunnedUntil=Mathf.Max(m.StunnedUntil,Elapsed+stun);} }
        /// <summary>
        /// New shots are dropped once 1024 are queued. Landing is stored now as a fallback in case
        /// the target dies before release. The default delay is 0.45s for BlightHurler and 0.3s
        /// otherwise.
        /// </summary>
        void QueueEnemyProjectile(EnemyState enemy,DefenderTarget target,float damage,float radius=0,float releaseDelay=-1)
        {if(target.Member==null||enemyProjectiles.Count>=1024)return;enemyProjectiles.Add(new EnemyProjectile{Source=enemy,Squad=target.Squad,Member=target.Member,Landing=target.Member.Position+Vector3.up,Damage=damage,Radius=radius,ReleaseAt=Elapsed+(releaseDelay>=0?releaseDelay:enemy.Kind==EnemyKind.BlightHurler?.45f:.3f)});}
        void TickEnemyProjectiles()
        {
            // Outside live combat on the authoritative side, every pending shot is discarded.
            if(replica||!Running||council.Phase!=Phase.Combat){enemyProjectiles.Clear();return;}
            // Reverse iteration keeps RemoveAt from skipping entries.
            for(int i=enemyProjectiles.Count-1;i>=0;i--)
            {
                EnemyProjectile p=enemyProjectiles[i];EnemyKind kind=p.Source.Kind;
                Color c=kind==EnemyKind.SkeletonArcher||kind==EnemyKind.FallenRanger?new Color(.8f,.76f,.62f):kind==EnemyKind.OrcShaman?new Color(.55f,.22f,.88f):kind==EnemyKind.BlightHurler?Corrosion:new Color(.95f,.48f,.21f);
                // Enemy effect kinds are offset past the council definition count so their values
                // follow those definitions.
                int effectKind=CouncilModel.Definitions.Length+(int)kind;
                if(!p.Released)
                {
                    // A shot is cancelled if its source died, is stunned without being enraged, or
                    // is an OrcShaman being knocked back.
                    if(!p.Source.Alive||(p.Source.StunnedUntil>Elapsed&&!p.Source.Enraged)||kind==EnemyKind.OrcShaman&&p.Source.KnockbackVelocity.sqrMagnitude>.05f){enemyProjectiles.RemoveAt(i);continue;}
                    if(Elapsed+1e-4f<p.ReleaseAt)continue;
                    // An OrcShaman shot waits, retrying each tick, until a creature effect slot
                    // can be reserved.
                    if(kind==EnemyKind.OrcShaman&&!ReserveCreatureEffect())continue;
                    p.From=p.Source.Position+Vector3.up*(kind==EnemyKind.Orc?1.3f:1.8f);
                    // Archer shots start from a side offset scaled by the source's visual size and
                    // contract scale.
                    if(kind==EnemyKind.SkeletonArcher||kind==EnemyKind.FallenRanger)p.From=p.Source.Position+Quaternion.Euler(0,p.Source.Facing,0)*new Vector3(-.52f,1.05f,.9f)*(.95f*EnemyVisualScale(p.Source.Star)*Mathf.Max(1,p.Source.ContractScale));
                    if(p.Member.Alive)p.Landing=p.Member.Position+Vector3.up;
                    // Flight time scales with distance and is clamped: an archer at distance 11
                    // flies 0.5s, and at 30 it would be 1.36s, clamped to 1.1s.
                    float distance=FlatDistance(p.From,p.Landing);float flightTime=kind==EnemyKind.SkeletonArcher||kind==EnemyKind.FallenRanger?Mathf.Clamp(distance/22f,.35f,1.1f):kind==EnemyKind.OrcShaman?Mathf.Clamp(distance/20f,.45f,1.35f):kind==EnemyKind.BlightHurler?Mathf.Clamp(distance/18f,.7f,1.15f):Mathf.Clamp(distance/20f,.35f,.75f);
                    p.Released=true;p.ImpactAt=Elapsed+flightTime;ObserveIncomingFire(p.Squad,p.Source);
                    // The effect just added is the last in Effects, and its Id is kept so the shot
                    // can steer it later. The projectile is a value copy and must be written back.
                    AddEffect(p.From,p.Landing,c,flightTime,kind==EnemyKind.BlightHurler?.55f:.25f,0,false,-1,default,1,effectKind,false,1,kind==EnemyKind.Orc?1:0);p.EffectId=Effects.Count>0?Effects[Effects.Count-1].Id:-1;enemyProjectiles[i]=p;
                    continue;
                }
                // OrcShaman shots home on living flying targets, moving both the landing point and
                // the visual endpoint each tick.
                if(kind==EnemyKind.OrcShaman&&IsFriendlyFlying(p.Squad.Squad.Kind)&&p.Member.Alive){p.Landing=p.Member.Position+Vector3.up;enemyProjectiles[i]=p;for(int e=Effects.Count-1;e>=0;e--)if(Effects[e].Id==p.EffectId){BattleEffect effect=Effects[e];effect.To=p.Landing;Effects[e]=effect;break;}}
                if(Elapsed+1e-4f<p.ImpactAt)continue;
                // Area shots hit whoever is inside the radius. Single shots land only if the
                // target stayed within 1.8 horizontally and 2 vertically of the landing point, so
                // moving away dodges them.
                if(p.Radius>0)
                {
                    ObserveIncomingAreaFire(p.Source,p.Landing,p.Radius);
                    EnemyArea(p.Landing,p.Radius,p.Damage,false);
                }
                else if(p.Member.Alive&&FlatSqr(p.Member.Position,p.Landing)<=1.8f*1.8f&&Mathf.Abs(p.Member.Position.y+1-p.Landing.y)<=2)DamageSoldier(p.Squad,p.Member,p.Damage,false);
                AddEffect(p.Landing,p.Landing,c,.45f,p.Radius>0?p.Radius:.45f,1,false,-1,default,1,effectKind,false,1,0);enemyProjectiles.RemoveAt(i);
            }
        }
        /// <summary>
        /// Only route vertices are checked, not the segments between them; with no routes, p itself
        /// is returned.
        /// </summary>
        private Vector3 ClosestRoadPoint(Vector3 p)
        { Vector3 best=p;float distance=float.MaxValue;foreach(Vector3[] route in map.Routes)foreach(Vector3 q in route){float d=FlatSqr(p,q);if(d<distance){best=q;distance=d;}}return best; }
        /// <summary>
        /// A mine detonates when any ground, unburrowed enemy is within 1.7. If its owner squad no
        /// longer exists, only the visual plays. Damage is credited to the owner's first member.
        /// </summary>
        private void TickMines()
        { for(int i=Mines.Count-1;i>=0;i--){BlastMine mine=Mines[i];Collect(mine.Position,1.7f,nearby);bool armed=false;foreach(EnemyState e in nearby)if(!e.Flying&&!e.Burrowed){armed=true;break;}if(armed){DefenderState source=Defenders.Find(d=>d.Squad.Id==mine.OwnerSquad);bool previous=abilityEffects;int previousKind=abilitySourceKind;abilityEffects=true;abilitySourceKind=14;try{if(source!=null)DamageArea(source,source.Members[0],mine.Position,mine.Radius,mine.Damage,false);else AddEffect(mine.Position,mine.Position,Amber,.65f,mine.Radius,1,true,-1,default,1,14);}finally{abilityEffects=previous;abilitySourceKind=previousKind;}Mines.RemoveAt(i);}} }
        /// <summary>
        /// Once 2048 areas exist, the oldest is dropped. ExpiresAt is the last pulse plus 0.6s:
        /// next 10, 3 pulses, interval 1 gives 12.6.
        /// </summary>
        private void QueueArea(DefenderState source,MemberCombatState member,Vector3 point,float radius,float damage,float stun,float next,float interval,int pulses,float slow=0,float slowFraction=.35f)
        {if(Areas.Count>=2048)Areas.RemoveAt(0);Areas.Add(new BattleArea{Id=nextMineId++,OwnerSquad=source.Squad.Id,OwnerMember=member.Id,SourceKind=(int)source.Squad.Kind,Position=point,Radius=radius,Damage=damage,Stun=stun,Slow=slow,SlowFraction=slowFraction,NextAt=next,Interval=interval,PulsesLeft=pulses,ExpiresAt=next+Mathf.Max(0,pulses-1)*interval+.6f});}
        /// <summary>
        /// An area is removed when expired, out of pulses, or when its owning member is gone. Kind
        /// 22 runs as a storm, kind 3 can also hit flying enemies, and kind 8 only records the
        /// strongest pending scorch per enemy. Pulse visuals are skipped for kind 8, and for kind 3
        /// when it repeats.
        /// </summary>
        private void TickAreas()
        {mortarScorchHits.Clear();for(int i=Areas.Count-1;i>=0;i--){BattleArea area=Areas[i];if(Elapsed>area.ExpiresAt||area.PulsesLeft<=0){Areas.RemoveAt(i);continue;}if(Elapsed+1e-4f<area.NextAt)continue;DefenderState source=Defenders.Find(d=>d.Squad.Id==area.OwnerSquad);MemberCombatState member=null;if(source!=null)foreach(MemberCombatState item in source.Members)if(item.Id==area.OwnerMember){member=item;break;}if(member==null){Areas.RemoveAt(i);continue;}bool previous=abilityEffects;int previousKind=abilitySourceKind;abilityEffects=true;abilitySourceKind=area.SourceKind;try{if(area.SourceKind==22)TickTempestStorm(area,source,member);else{Collect(area.Position,area.Radius,attackTargets);foreach(EnemyState enemy in attackTargets)if((!enemy.Flying||area.SourceKind==3)&&!enemy.Burrowed&&enemy.Alive){bool playWhistle=area.SourceKind==10;if(area.SourceKind==8){if(enemy.MortarScorchNextAt<=Elapsed+1e-4f&&(!mortarScorchHits.TryGetValue(enemy.Id,out MortarScorchHit pending)||area.Damage>pending.Damage))mortarScorchHits[enemy.Id]=new MortarScorchHit{Enemy=enemy,Source=source,Member=member,Damage=area.Damage};}else if(Hit(enemy,area.Damage,source,member,playWhistle,true,false,-1,area.Position)&&enemy.Alive&&(area.Stun>0||area.Slow>0))ApplyControlCore(enemy,area.Stun,area.Slow,area.SlowFraction>0?area.SlowFraction:.35f);}if(area.SourceKind!=3||area.Interval<=0)if(area.SourceKind!=8)AddEffect(area.Position,area.Position,area.SourceKind==7?Corrosion:area.SourceKind==3?Ice:Amber,.45f,area.Radius,1,area.SourceKind==10,-1,default,1,area.SourceKind);}}finally{abilityEffects=previous;abilitySourceKind=previousKind;}area.PulsesLeft--;area.NextAt+=area.Interval;if(area.PulsesLeft<=0)Areas.RemoveAt(i);else Areas[i]=area;}
            // Overlapping mortar areas hit each enemy at most once per tick, using the highest
            // damage, then put that enemy on a 0.5s scorch cooldown.
            if(mortarScorchHits.Count>0){bool previous=abilityEffects;int previousKind=abilitySourceKind;abilityEffects=true;abilitySourceKind=8;try{foreach(MortarScorchHit hit in mortarScorchHits.Values)if(hit.Enemy.Alive&&!hit.Enemy.Burrowed){hit.Enemy.MortarScorchNextAt=Elapsed+.5f;Hit(hit.Enemy,hit.Damage,hit.Source,hit.Member,false,true,false,-1,hit.Enemy.Position);}}finally{abilityEffects=previous;abilitySourceKind=previousKind;}}
        }
        /// <summary>
        /// 144 is the squared distance, so an enemy is frenzied within 12 units of any living
        /// warboss.
        /// </summary>
        private bool IsFrenzied(EnemyState e){ if(!(e.Kind==EnemyKind.Orc||e.Kind==EnemyKind.Phalanx||e.Kind==EnemyKind.OrcBrute||e.Kind==EnemyKind.OrcShaman))return false;foreach(EnemyState b in warbosses)if(b.Alive&&FlatSqr(e.Position,b.Position)<=144)return true;return false;}
        /// <summary>
        /// An enemy slowed by at least 99.9% is put back at its starting position after its update,
        /// unless it is enraged, flying or being knocked back.
        /// </summary>
        private void TickEnemy(EnemyState e,float dt) { Vector3 before=e.Position;bool boundary=!e.Enraged&&!e.Flying&&e.SlowUntil>Elapsed&&e.SlowFraction>=.999f&&e.KnockbackVelocity.sqrMagnitude<=.05f;TickEnemyCore(e,dt);if(boundary&&e.Alive&&e.KnockbackVelocity.sqrMagnitude<=.05f)e.Position=before; }
    }
}
