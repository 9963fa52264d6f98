using System;
using PhotonHostRuntimeInterfaces;

namespace PhotonHostRuntime
{
    /// <summary>
    /// The application domain manager of the host's domains; the host sets its members.
    /// </summary>
    public class PhotonDomainManager : AppDomainManager
    {
        public IConnectionCountManager photonConnectionCountManager;

        public bool PhotonIsRunning { get; set; }

        public string InstanceName { get; set; }

        public string SDKVersion { get; set; }
    }
}
