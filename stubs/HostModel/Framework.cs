// Stand-in for the host framework interfaces: render layers, interactivity and selecting modes, the device context contract and the idle manager.
using System;
using System.Collections.Generic;
using System.Threading;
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

    // Keeps the registered observers and, as the application's idle loop does, calls their OnIdle (NotifyIdle)
    // each time the WPF dispatcher of the thread that registered them has nothing more urgent than the
    // registered priority to run, for as long as any stays registered. A thread without a dispatcher gets no
    // idle calls.
    public class IdleManager : IIdleManager
    {
        private readonly List<IIdleObserver> observers = new List<IIdleObserver>();
        private Dispatcher dispatcher;
        private bool idlePosted;

        public IList<IIdleObserver> Observers
        {
            get { return observers; }
        }

        public void RegisterIdleObserver(IIdleObserver observer, DispatcherPriority priority)
        {
            lock (observers)
            {
                observers.Add(observer);
                dispatcher = dispatcher ?? Dispatcher.FromThread(Thread.CurrentThread);
                PostIdle(priority);
            }
        }

        public void UnregisterIdleObserver(IIdleObserver observer, DispatcherPriority priority)
        {
            lock (observers)
            {
                observers.Remove(observer);
            }
        }

        public void NotifyIdle()
        {
            IIdleObserver[] current;
            lock (observers)
            {
                current = observers.ToArray();
            }
            foreach (var observer in current)
            {
                observer.OnIdle();
            }
        }

        // One idle call is pending at a time; each call posts the next while observers remain.
        private void PostIdle(DispatcherPriority priority)
        {
            if (dispatcher == null || idlePosted || observers.Count == 0)
            {
                return;
            }
            idlePosted = true;
            dispatcher.BeginInvoke(priority, new Action(() =>
            {
                NotifyIdle();
                lock (observers)
                {
                    idlePosted = false;
                    PostIdle(priority);
                }
            }));
        }
    }
}
