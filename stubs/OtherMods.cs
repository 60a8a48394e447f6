// Stand-ins for the mods that the TestPack fix patches: FacilityMeltdown, Dawn (DawnLib), TheCabinet and Coroner.
// Only the members that the fix finds by name, with small working bodies.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using UnityEngine;

namespace FacilityMeltdown.MeltdownSequence.Behaviours
{
    public class MeltdownHandler
    {
        // The compiler names HandleEnemies' closure class after the method's ordinal among this type's members,
        // so these twenty stand for the real handler's members before it and give <>c__DisplayClass20_0.
        public int member00, member01, member02, member03, member04, member05, member06, member07, member08, member09,
            member10, member11, member12, member13, member14, member15, member16, member17, member18, member19;

        public List<SpawnableEnemyWithRarity> HandleEnemies(List<SpawnableEnemyWithRarity> enemies)
        {
            var minimumRarity = 1;
            return enemies.Where(enemy => enemy.rarity >= minimumRarity).ToList();
        }
    }
}

namespace FacilityMeltdown.MeltdownSequence
{
    public class MeltdownEffects
    {
        // As above: eight members before EmergencyLights give its iterator the name <EmergencyLights>d__8.
        public int member0, member1, member2, member3, member4, member5, member6, member7;

        public IEnumerator EmergencyLights()
        {
            var on = false;
            while (true)
            {
                on = !on;
                foreach (var animator in RoundManager.Instance.allPoweredLightsAnimators) animator.enabled = on;
                yield return null;
            }
        }
    }
}

namespace Dawn
{
    public sealed class DawnEnemyInfo { }

    public static class EnemyTypeExtensions
    {
        public static readonly Dictionary<EnemyType, DawnEnemyInfo> Registered = new Dictionary<EnemyType, DawnEnemyInfo>();

        public static DawnEnemyInfo GetDawnInfo(this EnemyType enemyType)
        {
            DawnEnemyInfo info;
            return Registered.TryGetValue(enemyType, out info) ? info : null;
        }
    }
}

namespace TheCabinet
{
    public abstract class CabinetState
    {
        protected EnemyAI owner;

        protected CabinetState(EnemyAI owner) { this.owner = owner; }

        public abstract void ExecuteSlow();
    }

    public class CabinetState_Following : CabinetState
    {
        public CabinetState_Following(EnemyAI owner) : base(owner) { }

        public string FollowedPlayer { get; private set; }

        public override void ExecuteSlow() { FollowedPlayer = owner.targetPlayer.playerUsername; }
    }
}

namespace Coroner.Patch
{
    public static class CauseOfDeathPatchState
    {
        private static readonly ManualLogSource Logger = new ManualLogSource("Coroner");

        public static bool PlayerIsDead;

        public static bool ValidateIsPlayerDead(bool verifyDeath)
        {
            if (verifyDeath && !PlayerIsDead) Logger.LogError("Giant Sapsucker cause of death set for a player who is not dead.");
            return PlayerIsDead;
        }
    }

    public static class GiantKiwiAIAnimationEventBPatch
    {
        public static void Postfix()
        {
            CauseOfDeathPatchState.ValidateIsPlayerDead(true);
        }
    }
}
