// Stand-in for the host renderer's cluster interfaces and a plain cluster manager that only connects to this machine.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using Daldarix.Common.Interfaces.Iray;

namespace Daldarix.Common.Interfaces.Iray
{
    public enum ClusterStatus
    {
        Inactive,
        Active,
        Failed,
        Disconnected
    }

    public enum ClusterRenderMode
    {
        Interactive,
        Batch
    }

    public enum ClusterTransmissionFormat
    {
        Jpg,
        Png
    }

    public enum ClusterTransmissionMode
    {
        Lossless,
        Lossy
    }

    public interface IClusterNode
    {
        string Name { get; }
        string Address { get; }
    }

    public interface ICluster
    {
        event EventHandler StatusChanged;
        ClusterStatus Status { get; }
        bool Connect(int maxNodesToReserve);
    }

    public interface IVcaCluster : ICluster
    {
        event EventHandler NodePoolChanged;
        IEnumerable<IClusterNode> GetReservedNodes();
    }

    public interface IClusterManager
    {
        IVcaCluster CreateVcaConnection(string address, string userName, string password);
        ICluster CreateBridgeConnection(string address, string sessionName);
    }
}

namespace Daldarix.Raytrace.RendererApi.Mapper.Render
{
    public class ClusterManager : IClusterManager
    {
        private readonly List<ClusterConnection> bridges = new List<ClusterConnection>();

        // True while a bridge connection made here is connected.
        public bool BridgeConnected
        {
            get
            {
                lock (bridges)
                {
                    return bridges.Any(bridge => bridge.Status == ClusterStatus.Active);
                }
            }
        }

        public IVcaCluster CreateVcaConnection(string address, string userName, string password)
        {
            return new VcaClusterConnection(address);
        }

        public ICluster CreateBridgeConnection(string address, string sessionName)
        {
            var bridge = new ClusterConnection(address);
            lock (bridges)
            {
                bridges.Add(bridge);
            }
            return bridge;
        }
    }

    public class ClusterNode : IClusterNode
    {
        public ClusterNode(string name, string address)
        {
            Name = name;
            Address = address;
        }

        public string Name { get; }
        public string Address { get; }
    }

    // Connecting sends nothing anywhere: it succeeds only when the address names this machine.
    public class ClusterConnection : ICluster, IDisposable
    {
        public ClusterConnection(string address)
        {
            Address = address;
        }

        public event EventHandler StatusChanged;

        public string Address { get; }

        public ClusterStatus Status { get; private set; } = ClusterStatus.Inactive;

        public virtual bool Connect(int maxNodesToReserve)
        {
            Status = ResolvesToThisMachine(HostOf(Address)) ? ClusterStatus.Active : ClusterStatus.Failed;
            StatusChanged?.Invoke(this, EventArgs.Empty);
            return Status == ClusterStatus.Active;
        }

        public virtual void Dispose()
        {
            Status = ClusterStatus.Disconnected;
            StatusChanged?.Invoke(this, EventArgs.Empty);
        }

        protected static string HostOf(string address)
        {
            Uri uri;
            if (Uri.TryCreate(address.Contains("://") ? address : "tcp://" + address, UriKind.Absolute, out uri))
            {
                return uri.Host.Trim('[', ']');
            }
            return address;
        }

        private static bool ResolvesToThisMachine(string host)
        {
            IPAddress ip;
            if (IPAddress.TryParse(host, out ip))
            {
                return IPAddress.IsLoopback(ip);
            }
            return string.Equals(host, "localhost", StringComparison.OrdinalIgnoreCase)
                || string.Equals(host, Dns.GetHostName(), StringComparison.OrdinalIgnoreCase)
                || string.Equals(host, Environment.MachineName, StringComparison.OrdinalIgnoreCase);
        }
    }

    public class VcaClusterConnection : ClusterConnection, IVcaCluster
    {
        private readonly List<IClusterNode> reservedNodes = new List<IClusterNode>();

        public VcaClusterConnection(string address) : base(address)
        {
        }

        public event EventHandler NodePoolChanged;

        public override bool Connect(int maxNodesToReserve)
        {
            bool connected = base.Connect(maxNodesToReserve);
            reservedNodes.Clear();
            if (connected)
            {
                // The pool is this machine alone.
                var pool = new List<IClusterNode> { new ClusterNode(Dns.GetHostName(), HostOf(Address)) };
                reservedNodes.AddRange(maxNodesToReserve > 0 ? pool.Take(maxNodesToReserve) : pool);
            }
            NodePoolChanged?.Invoke(this, EventArgs.Empty);
            return connected;
        }

        public IEnumerable<IClusterNode> GetReservedNodes()
        {
            return reservedNodes.ToList();
        }

        public override void Dispose()
        {
            reservedNodes.Clear();
            base.Dispose();
        }
    }
}
