/*
 * Removes monsters already in the world that the spawn gate would now block. A Harmony postfix on
 * MonsterAI.Start checks each monster as it starts, and SweepLoaded rechecks every loaded AI
 * instance. The decision comes from RuntimeSpawnValidator.ShouldRemoveExisting.
 */
using HarmonyLib;

namespace WorldStageDirector.Spawning
{
    [HarmonyPatch(typeof(MonsterAI), "Start")]
    internal static class ExistingCreatureSafetyPatch
    {
        [HarmonyPostfix]
        private static void Postfix(MonsterAI __instance)
        {
            TryRemove(__instance);
        }

        internal static void SweepLoaded()
        {
            // Snapshotted to an array so destroying creatures cannot alter the collection being
            // enumerated.
            foreach (var instance in BaseAI.GetAllInstances().ToArray())
            {
                if (instance is MonsterAI monster) TryRemove(monster);
            }
        }

        private static void TryRemove(MonsterAI monster)
        {
            try
            {
                var networkView = monster?.GetComponent<ZNetView>();
                // Only the owner of a valid network view destroys, so other peers leave the
                // creature alone.
                if (networkView == null || !networkView.IsValid() || !networkView.IsOwner()) return;
                if (!RuntimeSpawnValidator.ShouldRemoveExisting(monster!)) return;

                Plugin.Log.LogWarning(
                    $"Removing out-of-progression existing creature '{monster!.gameObject.name}' at {monster.transform.position}.");
                networkView.Destroy();
            }
            catch (System.Exception ex)
            {
                // Errors are logged and swallowed so one failing creature cannot break
                // MonsterAI.Start or the sweep.
                Plugin.Log.LogError($"Existing-creature safety check failed: {ex}");
            }
        }
    }
}
