// Stand-in for the host user settings service: IUserSettings, its enums and a plain UserSettings that saves to a file.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using Daldarix.Common.Interfaces.Framework;

namespace Daldarix.Common.Interfaces.System
{
    public enum RenderingMethodEnum
    {
        Interactive,
        Photoreal,
        IRT,
        Iray,
        MentalRay,
        Cluster,
        Denoiser
    }

    public enum DisplayMethodEnum
    {
        Progressive,
        Wait,
        Off,
        Rastering,
        AccumulatingOnly,
        Wireframe
    }

    public enum RenderEngine
    {
        Iray,
        ProRender
    }

    public interface IUserSettings : INotifyPropertyChanged
    {
        RenderingMethodEnum RendererSelection { get; set; }
        RenderEngine RenderEngine { get; set; }
        DisplayMethodEnum DisplayMethod { get; set; }
        RenderLayers RenderLayer { get; set; }
        InteractivityAccelerationModes InteractivityAccelerationMode { get; set; }
        int InteractiveFramerate { get; set; }
        float DisplayBlendStartTime { get; set; }
        float DisplayBlendEndTime { get; set; }
        bool IRTInteractiveMode { get; set; }
        int IRTSampleCount { get; set; }
        int IraySampleCount { get; set; }
        bool DenoiserInitialized { get; set; }
        bool DenoiserEnabled { get; set; }
        int DenoiserPassCount { get; set; }
        bool EnableProgressiveRenderingFiltering { get; set; }
        int ProgressiveRenderingFrames { get; set; }
        int DegrainRadius { get; set; }
        float DegrainBlurDifference { get; set; }
        bool InstancingEnabled { get; set; }
        bool ShadowTerminatorForceOn { get; set; }
        int SmallModeResolution { get; set; }
        string ClusterAddress { get; set; }
        string ClusterUsername { get; set; }
        string ClusterPassword { get; set; }
        bool IsVcaCluster { get; set; }
        int MaxClusterNodesToReserve { get; set; }
        float ClusterBitrate { get; set; }
        int ClusterFrameRate { get; set; }
        float ClusterLatency { get; set; }
        Daldarix.Common.Interfaces.Iray.ClusterTransmissionMode ClusterTransmissionMode { get; set; }
        Daldarix.Common.Interfaces.Iray.ClusterTransmissionFormat ClusterTransmissionFormat { get; set; }
        void Save();
    }

    public class UserSettings : IUserSettings
    {
        private readonly string filePath;
        private readonly Dictionary<string, object> values = new Dictionary<string, object>();

        public UserSettings(string filePath)
        {
            this.filePath = filePath;
            RendererSelection = RenderingMethodEnum.Iray;
            InteractivityAccelerationMode = InteractivityAccelerationModes.VisualFeedBackAcceleration;
            InteractiveFramerate = 20;
            DisplayBlendStartTime = 1f;
            DisplayBlendEndTime = 3f;
            IRTSampleCount = 1000;
            IraySampleCount = 1000;
            DenoiserPassCount = 20;
            ProgressiveRenderingFrames = 10;
            DegrainRadius = 2;
            DegrainBlurDifference = 0.1f;
            SmallModeResolution = 512;
            MaxClusterNodesToReserve = 1;
            ClusterBitrate = 20f;
            ClusterFrameRate = 30;
            ClusterLatency = 0.5f;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public string FilePath
        {
            get { return filePath; }
        }

        public RenderingMethodEnum RendererSelection { get { return Get<RenderingMethodEnum>(); } set { Set(value); } }
        public RenderEngine RenderEngine { get { return Get<RenderEngine>(); } set { Set(value); } }
        public DisplayMethodEnum DisplayMethod { get { return Get<DisplayMethodEnum>(); } set { Set(value); } }
        public RenderLayers RenderLayer { get { return Get<RenderLayers>(); } set { Set(value); } }
        public InteractivityAccelerationModes InteractivityAccelerationMode { get { return Get<InteractivityAccelerationModes>(); } set { Set(value); } }
        public int InteractiveFramerate { get { return Get<int>(); } set { Set(value); } }
        public float DisplayBlendStartTime { get { return Get<float>(); } set { Set(value); } }
        public float DisplayBlendEndTime { get { return Get<float>(); } set { Set(value); } }
        public bool IRTInteractiveMode { get { return Get<bool>(); } set { Set(value); } }
        public int IRTSampleCount { get { return Get<int>(); } set { Set(value); } }
        public int IraySampleCount { get { return Get<int>(); } set { Set(value); } }
        public bool DenoiserInitialized { get { return Get<bool>(); } set { Set(value); } }
        public bool DenoiserEnabled { get { return Get<bool>(); } set { Set(value); } }
        public int DenoiserPassCount { get { return Get<int>(); } set { Set(value); } }
        public bool EnableProgressiveRenderingFiltering { get { return Get<bool>(); } set { Set(value); } }
        public int ProgressiveRenderingFrames { get { return Get<int>(); } set { Set(value); } }
        public int DegrainRadius { get { return Get<int>(); } set { Set(value); } }
        public float DegrainBlurDifference { get { return Get<float>(); } set { Set(value); } }
        public bool InstancingEnabled { get { return Get<bool>(); } set { Set(value); } }
        public bool ShadowTerminatorForceOn { get { return Get<bool>(); } set { Set(value); } }
        public int SmallModeResolution { get { return Get<int>(); } set { Set(value); } }
        public string ClusterAddress { get { return Get<string>(); } set { Set(value); } }
        public string ClusterUsername { get { return Get<string>(); } set { Set(value); } }
        public string ClusterPassword { get { return Get<string>(); } set { Set(value); } }
        public bool IsVcaCluster { get { return Get<bool>(); } set { Set(value); } }
        public int MaxClusterNodesToReserve { get { return Get<int>(); } set { Set(value); } }
        public float ClusterBitrate { get { return Get<float>(); } set { Set(value); } }
        public int ClusterFrameRate { get { return Get<int>(); } set { Set(value); } }
        public float ClusterLatency { get { return Get<float>(); } set { Set(value); } }
        public Daldarix.Common.Interfaces.Iray.ClusterTransmissionMode ClusterTransmissionMode { get { return Get<Daldarix.Common.Interfaces.Iray.ClusterTransmissionMode>(); } set { Set(value); } }
        public Daldarix.Common.Interfaces.Iray.ClusterTransmissionFormat ClusterTransmissionFormat { get { return Get<Daldarix.Common.Interfaces.Iray.ClusterTransmissionFormat>(); } set { Set(value); } }

        // Writes one "Name=Value" line per setting of IUserSettings, sorted by name.
        public void Save()
        {
            var lines = new List<string>();
            foreach (var property in typeof(IUserSettings).GetProperties())
            {
                lines.Add(property.Name + "=" + Convert.ToString(property.GetValue(this), global::System.Globalization.CultureInfo.InvariantCulture));
            }
            lines.Sort(StringComparer.Ordinal);
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(filePath)));
            File.WriteAllLines(filePath, lines);
        }

        private T Get<T>([CallerMemberName] string name = null)
        {
            object value;
            return values.TryGetValue(name, out value) ? (T)value : default(T);
        }

        // Raises PropertyChanged only when the value actually changes.
        private void Set<T>(T value, [CallerMemberName] string name = null)
        {
            object old;
            if (values.TryGetValue(name, out old) && Equals(old, value))
            {
                return;
            }
            values[name] = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
