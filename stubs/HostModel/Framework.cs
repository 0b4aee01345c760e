// Stand-in for the host framework interfaces: render layers, interactivity and selecting modes, the device context contract and the idle manager.
using System;
using System.Collections.Generic;
using System.Windows.Threading;

namespace Daldarix.Common.Interfaces.Framework
{
    public enum RenderLayers
    {
        Beauty,
        Diffuse,
        Glossy,
        Specular,
        Transmission,
        Emission,
        AmbientOcclusion,
        Irradiance,
        Shadow,
        Depth,
        Hilt
    }

    // Canvas kinds are render layers; Hilt is the toon edge canvas.
    public static class RenderCanvasTypes
    {
        public const RenderLayers Hilt = RenderLayers.Hilt;
    }

    public enum InteractivityAccelerationModes
    {
        VisualFeedBackAcceleration
    }

    public enum SelectingModes
    {
        Model,
        Part,
        Joint,
        Material
    }

    // What a click selects: whole models, parts, joints or materials.
    public interface ISelectingMode
    {
        SelectingModes CurrentMode { get; }
    }

    public class SelectingMode : ISelectingMode
    {
        public SelectingModes CurrentMode { get; set; }
    }

    public interface IDeviceContext
    {
        SlimDX.Direct3D11.Device Device { get; }
        SlimDX.Direct3D11.DeviceContext ImmediateContext { get; }
        Daldarix.UDrive.Drawing.Interfaces.IGlobalDrawingSettings GlobalDrawingSettings { get; }
        event EventHandler DeviceLostEvent;
        event EventHandler DeviceDisposingEvent;
        event EventHandler<Daldarix.UDrive.Drawing.Interfaces.CleaningVramEventArgs> CleaningVram;
    }

    public interface IIdleObserver
    {
        void OnIdle();
    }

    public interface IIdleManager
    {
        void RegisterIdleObserver(IIdleObserver observer, DispatcherPriority priority);
        void UnregisterIdleObserver(IIdleObserver observer, DispatcherPriority priority);
    }

    // Keeps the registered observers; the host calls NotifyIdle when the application is idle.
    public class IdleManager : IIdleManager
    {
        private readonly List<IIdleObserver> observers = new List<IIdleObserver>();

        public IList<IIdleObserver> Observers
        {
            get { return observers; }
        }

        public void RegisterIdleObserver(IIdleObserver observer, DispatcherPriority priority)
        {
            observers.Add(observer);
        }

        public void UnregisterIdleObserver(IIdleObserver observer, DispatcherPriority priority)
        {
            observers.Remove(observer);
        }

        public void NotifyIdle()
        {
            foreach (var observer in observers.ToArray())
            {
                observer.OnIdle();
            }
        }
    }
}
