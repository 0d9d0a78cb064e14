// Stand-in for Jotunn's SynchronizationManager: the config-sync event, raised by the host.
using System;

namespace Jotunn.Managers
{
    public class ConfigurationSynchronizationEventArgs : EventArgs
    {
        /// <summary>True for the first sync after connecting to a server.</summary>
        public bool InitialSynchronization { get; set; }
    }

    public class SynchronizationManager
    {
        public static SynchronizationManager Instance { get; } = new SynchronizationManager();

        public static event EventHandler<ConfigurationSynchronizationEventArgs> OnConfigurationSynchronized;

        /// <summary>Host hook: what Jotunn does after the server's admin-only values have arrived.</summary>
        public static void RaiseConfigurationSynchronized(bool initialSynchronization = true) =>
            OnConfigurationSynchronized?.Invoke(Instance, new ConfigurationSynchronizationEventArgs { InitialSynchronization = initialSynchronization });
    }
}
