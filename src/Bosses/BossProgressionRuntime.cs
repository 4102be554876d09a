using UnityEngine;
using WorldStageDirector.Config;
using WorldStageDirector.Core;
using WorldStageDirector.Networking;

namespace WorldStageDirector.Bosses;

// The server and clients without a server snapshot use the local configuration;
// other clients use the settings received from the server.
internal static class BossProgressionRuntime
{
    internal static GateSettings GetSettings()
    {
        ZNet net = ZNet.instance;
        // The server always uses its own configuration.
        if (net != null && net.IsServer())
        {
            return ModConfig.Snapshot();
        }
        // Until a snapshot arrives, a client follows its local configuration, so its behavior can
        // change once the server's settings are received.
        if (!ClientProgressionState.HasServerSnapshot)
        {
            return ModConfig.Snapshot();
        }
        return ClientProgressionState.GetSettings();
    }

    internal static bool IsEnabled()
    {
        GateSettings settings = GetSettings();
        return settings.Enabled && settings.BossProgressionEnabled;
    }

    // Resolves a boss by its defeat key first, then by its prefab name.
    internal static bool TryGetDefinition(Character? character, out BossDefinition? definition)
    {
        definition = null;
        if (character == null || !character.IsBoss())
        {
            return false;
        }
        // Callers that run after DelayedBossProgressionPatch has blanked the defeat key rely on
        // the prefab-name lookup below.
        if (BossDefinitionRegistry.TryFromDefeatKey(character.m_defeatSetGlobalKey, out definition))
        {
            return true;
        }
        return BossDefinitionRegistry.TryFromBossPrefab(Utils.GetPrefabName(character.gameObject), out definition);
    }

    /// <summary>
    /// Height is ignored. Example: (0,5,0) to (3,0,4) gives 5.
    /// </summary>
    internal static float HorizontalDistance(Vector3 first, Vector3 second)
    {
        float dx = first.x - second.x;
        float dz = first.z - second.z;
        return Mathf.Sqrt(dx * dx + dz * dz);
    }
}
