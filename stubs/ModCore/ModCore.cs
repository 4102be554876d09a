// Stand-in for the maker's core mod API (JG224.ModCore.API), written from the plug-in's calls.
// Real registries: a registration lasts until it is disposed, a second claim of a registered module,
// prefix or routed RPC name is refused, and module states are recorded.
using System;
using System.Collections.Generic;
using System.Globalization;

namespace JG224.ModCore.API
{
    public enum ModuleSide { Client, Server, Both }

    public enum ModuleRequirement { Optional, Required }

    public enum ModuleRuntimeState { Registered, Operational, Degraded, Disabled }

    public enum NamespaceKind { ConfigurationKeyPrefix, RpcMethod, ChatCommandName }

    public readonly struct ModuleId : IEquatable<ModuleId>
    {
        public ModuleId(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) throw new ArgumentException("A module id is required.", nameof(value));
            Value = value;
        }

        public string Value { get; }
        public bool Equals(ModuleId other) => string.Equals(Value, other.Value, StringComparison.Ordinal);
        public override bool Equals(object obj) => obj is ModuleId other && Equals(other);
        public override int GetHashCode() => Value == null ? 0 : Value.GetHashCode();
        public override string ToString() => Value;
    }

    public sealed class SemanticVersion
    {
        private SemanticVersion(int major, int minor, int patch)
        {
            Major = major;
            Minor = minor;
            Patch = patch;
        }

        public int Major { get; }
        public int Minor { get; }
        public int Patch { get; }

        public static bool TryParse(string text, out SemanticVersion version)
        {
            version = null;
            string[] parts = (text ?? string.Empty).Split('.');
            if (parts.Length != 3) return false;
            int[] numbers = new int[3];
            for (int i = 0; i < 3; i++)
            {
                if (!int.TryParse(parts[i], NumberStyles.None, CultureInfo.InvariantCulture, out numbers[i])) return false;
            }
            version = new SemanticVersion(numbers[0], numbers[1], numbers[2]);
            return true;
        }

        public override string ToString() => Major + "." + Minor + "." + Patch;
    }

    public sealed class ModuleDescriptor
    {
        public ModuleDescriptor(ModuleId id, string pluginGuid, string displayName, SemanticVersion version,
            int protocolVersion, ModuleSide side, ModuleRequirement requirement, ulong capabilities,
            int configurationSchema, int saveSchema)
        {
            Id = id;
            PluginGuid = pluginGuid;
            DisplayName = displayName;
            Version = version;
            ProtocolVersion = protocolVersion;
            Side = side;
            Requirement = requirement;
            Capabilities = capabilities;
            ConfigurationSchema = configurationSchema;
            SaveSchema = saveSchema;
        }

        public ModuleId Id { get; }
        public string PluginGuid { get; }
        public string DisplayName { get; }
        public SemanticVersion Version { get; }
        public int ProtocolVersion { get; }
        public ModuleSide Side { get; }
        public ModuleRequirement Requirement { get; }
        public ulong Capabilities { get; }
        public int ConfigurationSchema { get; }
        public int SaveSchema { get; }
    }

    internal sealed class Registration : IDisposable
    {
        private Action _release;
        internal Registration(Action release) { _release = release; }

        public void Dispose()
        {
            Action release = _release;
            _release = null;
            release?.Invoke();
        }
    }

    public sealed class ModuleRegistry
    {
        private readonly Dictionary<ModuleId, ModuleDescriptor> _modules = new Dictionary<ModuleId, ModuleDescriptor>();
        private readonly Dictionary<ModuleId, ModuleRuntimeState> _states = new Dictionary<ModuleId, ModuleRuntimeState>();

        public IDisposable Register(ModuleDescriptor descriptor)
        {
            if (descriptor == null) throw new ArgumentNullException(nameof(descriptor));
            if (_modules.ContainsKey(descriptor.Id)) throw new InvalidOperationException("Module '" + descriptor.Id + "' is already registered.");
            _modules.Add(descriptor.Id, descriptor);
            _states[descriptor.Id] = ModuleRuntimeState.Registered;
            return new Registration(() => _modules.Remove(descriptor.Id));
        }

        public bool IsRegistered(ModuleId id) => _modules.ContainsKey(id);

        public void SetState(ModuleId id, ModuleRuntimeState state, string reason)
        {
            _states[id] = state;
        }

        public ModuleRuntimeState? GetState(ModuleId id) =>
            _states.TryGetValue(id, out ModuleRuntimeState state) ? state : (ModuleRuntimeState?)null;
    }

    public sealed class NamespaceRegistry
    {
        private readonly Dictionary<string, ModuleId> _claims = new Dictionary<string, ModuleId>(StringComparer.Ordinal);

        public IDisposable Register(ModuleId owner, NamespaceKind kind, string prefix, int version, string[] aliases)
        {
            string key = kind + ":" + prefix;
            if (string.IsNullOrEmpty(prefix) || _claims.ContainsKey(key))
                throw new InvalidOperationException("Namespace " + key + " is already claimed.");
            _claims.Add(key, owner);
            return new Registration(() => _claims.Remove(key));
        }

        public bool IsClaimed(NamespaceKind kind, string prefix) => _claims.ContainsKey(kind + ":" + prefix);
    }

    public sealed class MetricRegistry
    {
        private readonly Dictionary<string, double> _values = new Dictionary<string, double>(StringComparer.Ordinal);

        public void Set(ModuleId owner, string name, double value) => _values[owner + "/" + name] = value;

        public bool Has(ModuleId owner, string name) => _values.ContainsKey(owner + "/" + name);

        public void RemoveOwner(ModuleId owner)
        {
            List<string> keys = new List<string>();
            foreach (string key in _values.Keys)
                if (key.StartsWith(owner + "/", StringComparison.Ordinal)) keys.Add(key);
            foreach (string key in keys) _values.Remove(key);
        }
    }

    public interface ICoreServices
    {
        ModuleRegistry Modules { get; }
        NamespaceRegistry Namespaces { get; }
        MetricRegistry Metrics { get; }
    }

    internal sealed class CoreServices : ICoreServices
    {
        public ModuleRegistry Modules { get; } = new ModuleRegistry();
        public NamespaceRegistry Namespaces { get; } = new NamespaceRegistry();
        public MetricRegistry Metrics { get; } = new MetricRegistry();
    }

    /// <summary>The core mod's entry point; Initialize is what loading the core mod does.</summary>
    public static class ModCoreApi
    {
        public static bool IsAvailable => Services != null;
        public static ICoreServices Services { get; private set; }

        public static void Initialize() => Services = new CoreServices();

        public static void Shutdown() => Services = null;
    }

    /// <summary>The routed RPC names each module may receive, claimed one owner per name.</summary>
    public static class RoutedRpcIngress
    {
        private static readonly Dictionary<string, ModuleId> Owners = new Dictionary<string, ModuleId>(StringComparer.Ordinal);

        public static IDisposable Register(ModuleId owner, string[] methodNames)
        {
            foreach (string name in methodNames)
            {
                if (string.IsNullOrEmpty(name) || Owners.ContainsKey(name))
                    throw new InvalidOperationException("Routed RPC '" + name + "' is already claimed.");
            }
            foreach (string name in methodNames) Owners.Add(name, owner);
            return new Registration(() => { foreach (string name in methodNames) Owners.Remove(name); });
        }

        public static bool IsRegistered(string methodName) => methodName != null && Owners.ContainsKey(methodName);
    }
}
