/*
 * Declares a read-write profile for a rendering cluster: name, address and credentials, whether it
 * is a VCA cluster, render mode, transmission format and mode, requested node count, streaming
 * bitrate, maximum frame rate, latency, and client and server version strings.
 */
using Daldarix.Common.Interfaces.Iray;

namespace Daldarix.Raytrace.Drawing.Viewer.Interfaces
{
    public interface IClusterProfile
    {
        string ClusterName { get; set; }
        string Address { get; set; }
        string Username { get; set; }
        string Password { get; set; }

	    bool IsVcaCluster { get; set; }
	    ClusterRenderMode ClusterRenderMode { get; set;}
	    ClusterTransmissionFormat ClusterTransmissionFormat { get; set; }
	    ClusterTransmissionMode ClusterTransmissionMode { get; set; }
	    int RequestedNodes { get; set; }
	    float StreamingBitrate { get; set; }
	    int MaximumFrameRate { get; set;}
	    float Latency { get; set;}
	    string ClientVersionInfo{ get; set; }
	    string ServerVersionInfo{ get; set; }
    }
}
