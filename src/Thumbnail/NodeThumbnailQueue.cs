/*
 * Keeps a FIFO of data models awaiting thumbnails and drains it from idle-manager callbacks. It
 * works either in 25 ms slices on the calling thread or, when background rendering is on, one item
 * per tick on a timer thread. Queuing first maps an animation model to its document model, so both
 * forms share one entry. The queue object doubles as the lock, and the instance registers as an
 * idle observer when the queue becomes non-empty and unregisters when it empties or is flushed.
 * Each result is posted to the application dispatcher, where it is stored and reported through the
 * complete or failed event.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Daldarix.Common.Base.Diagnostics;
using Daldarix.Common.DataModel;
using Daldarix.Common.DataModel.DataModels;
using Daldarix.Common.DataModel.Interfaces;
using Daldarix.Common.DataModel.Thumbnail;
using Daldarix.Common.Interfaces.Framework;
using Daldarix.Common.Interfaces.Progress;
using Daldarix.Common.Interfaces.Thumbnail;
using Daldarix.Presentation.BasicControls;
using Timer = System.Timers.Timer;
using Daldarix.Common.DataModel.DataProvider;
using Daldarix.Common.Base.Events;
using Daldarix.UDrive.Drawing;

namespace Daldarix.Raytrace.Drawing.Viewer.Thumbnail
{
    /// <summary>
    /// Used to queue thumbnails processing for the material library.  This queue
    /// needs to dispatch work when application is idle with a bit of processing.
    /// Here we will choose 25 milliseconds to work.  The downside of the rendering
    /// engine is that it does not build thumbnails incrementally -- when you call
    /// render it will take the full account of time to produce the best effort
    /// image possible.
    /// </summary>
    public class NodeThumbnailQueue : IThumbnailQueue<IBaseDataModel>, IIdleObserver
    {
        private static readonly ILog log = LogManager.GetLogger();

        /// <summary>
        /// Pending models in request order; this object is also the lock for every locked section
        /// in this class.
        /// </summary>
        private readonly Queue<IBaseDataModel> queue = new Queue<IBaseDataModel>();
        private readonly IThumbnailBuilder<IBaseDataModel> nodeThumbnailBuilder;
        private readonly IProjectPackageDataStoreProvider projectDataStoreProvider;
        private readonly IProgressManager progressManager;
        private readonly IIdleManager idleManager;
        private readonly IAnimationDataProvider animationDataProvider;
        private Timer timer;

        public NodeThumbnailQueue(IProgressManager progressManager,
                                  IIdleManager idleManager,
                                  IProjectPackageDataStoreProvider projectDataStoreProvider,
                                  IThumbnailBuilder<IBaseDataModel> nodeThumbnailBuilder,
                                  IAnimationDataProvider animationDataProvider)
        {
            this.idleManager = idleManager;
            this.animationDataProvider = animationDataProvider;
            this.projectDataStoreProvider = projectDataStoreProvider;
            this.nodeThumbnailBuilder = nodeThumbnailBuilder;
            this.progressManager = progressManager;
        }

        public event EventHandler<ItemEventArgs<IBaseDataModel>> ThumbnailBuildComplete;
        public event EventHandler<ItemEventArgs<IBaseDataModel>> ThumbnailBuildFailed;

        public bool IsQueued(IBaseDataModel baseDataModel)
        {
            // When no document mapping exists the model itself is used, which matches the key that
            // QueueThumbnail stores.
            var baseDataModelToUse = animationDataProvider.GetMappedDataModelAnimationToDocument<IBaseDataModel>(baseDataModel) ?? baseDataModel;

            lock (queue)
            {
                return queue.Contains(baseDataModelToUse);
            }
        }

        public bool QueueThumbnail(IBaseDataModel baseDataModel)
        {
            var baseDataModelToUse = animationDataProvider.GetMappedDataModelAnimationToDocument<IBaseDataModel>(baseDataModel) ?? baseDataModel;

            lock (queue)
            {
                // IsQueued maps the model again and re-enters the same lock, which Monitor allows
                // on the owning thread; a duplicate returns false without enqueuing anything.
                if (IsQueued(baseDataModelToUse)) return false;

                queue.Enqueue(baseDataModelToUse);

                // Registration happens only on the empty-to-one transition, so each run of queued
                // work registers once.
                if (queue.Count == 1)
                    idleManager.RegisterIdleObserver(this, DispatcherPriority.Background);

                return true;
            }
        }

        private void DoNextThumbnail()
        {
            // During a drag the item stays in the queue and the observer stays registered, so the
            // item is retried on a later call.
            if (DragDropController.Instance.DragDropInProgress)
            {
                return;
            }

            IBaseDataModel baseDataModel = null;

            lock (queue)
            {
                if (queue.Count > 0)
                {
                    baseDataModel = queue.Dequeue();

                    if (queue.Count == 0)
                        idleManager.UnregisterIdleObserver(this, DispatcherPriority.Background);
                }
            }

            if (baseDataModel == null)
                return;

            try
            {
                // The build runs outside the lock, so new requests can be queued while a render is
                // in progress.
                var result = BuildThumbnail(baseDataModel);

                if (result != null)
                {
                    // Completion is posted asynchronously to the UI dispatcher, so handlers run
                    // there whichever thread built the thumbnail.
                    System.Windows.Application.Current.Dispatcher.BeginInvoke(new Action<IBaseDataModel, BitmapSource>(DoThumbnailComplete), baseDataModel, result);
                }
                else
                {
                    System.Windows.Application.Current.Dispatcher.BeginInvoke(new Action<IBaseDataModel>(DoThumbnailFail), baseDataModel);
                }
            }
            catch (Exception)
            {
                // Any exception is reported the same way as a null result, through the failed
                // event.
                System.Windows.Application.Current.Dispatcher.BeginInvoke(new Action<IBaseDataModel>(DoThumbnailFail), baseDataModel);
            }
        }

        public bool UseBackgroundRender
        {
            get
            {
                return (timer != null);
            }
            set
            {
                if (value)
                {
                    if (timer != null)
                        return;

                    timer = new Timer();
                    timer.Elapsed += OnTimer;
                    // With AutoReset off, each Start produces one Elapsed call and then disables
                    // the timer; OnIdle starts it again while work remains.
                    timer.AutoReset = false;
                    timer.Interval = 1.0;
                }
                else
                {
                    if (timer == null)
                        return;

                    // The timer is stopped and disposed before the field is cleared, and clearing
                    // the field makes UseBackgroundRender report false.
                    timer.Stop();
                    timer.Dispose();
                    timer = null;
                }
            }
        }

        void OnTimer(object sender, EventArgs e)
        {
            log.DebugFormat("Generating thumbnail...");
            DoNextThumbnail();

            // The ticking timer is the sender; the field may have been cleared meanwhile by
            // switching background rendering off on another thread.
            if (queue.Count == 0)
                ((Timer)sender).Stop();
        }

        public void OnIdle()
        {
            if (queue.Count == 0)
                return;

            // Background mode hands work to the timer only when the timer is not already running;
            // foreground mode builds on this thread until 25 ms pass or the queue empties.
            if (UseBackgroundRender)
            {
                if (!timer.Enabled)
                {
                    log.DebugFormat("Beginning background thread");
                    timer.Interval = 1.0;
                    timer.Start();
                }
            }
            else
            {
                var startTime = DateTime.Now;
                // At least one build runs per call even if it alone takes longer than 25 ms. While
                // a drag is in progress nothing is dequeued, so the loop keeps checking until the
                // budget is used up.
                while ((DateTime.Now - startTime).TotalMilliseconds < 25.0 && queue.Count > 0)
                    DoNextThumbnail();
            }
        }

        public void Flush()
        {
            lock (queue)
            {
                // It unregisters only when something was queued, which matches the single
                // registration made on the first enqueue.
                if (queue.Count > 0)
                    idleManager.UnregisterIdleObserver(this, DispatcherPriority.Background);

                queue.Clear();
            }
        }

        private BitmapSource BuildThumbnail(IBaseDataModel dataModel)
        {
            using (IProgressState progressState = progressManager.CreateJob("Thumbnail"))
            {
                return nodeThumbnailBuilder.BuildThumbnail(dataModel, progressState);
            }
        }

        public void DoThumbnailComplete(IBaseDataModel baseDataModel, BitmapSource result)
        {
            // Without a thumbnail store the result is dropped and no completion event is raised.
            if (projectDataStoreProvider.ProjectDataStore.ThumbnailStore == null)
            {
                return;
            }

            projectDataStoreProvider.ProjectDataStore.ThumbnailStore.UpdateValue(baseDataModel, result);

            if (ThumbnailBuildComplete != null)
                ThumbnailBuildComplete(this, new ItemEventArgs<IBaseDataModel> { Item = baseDataModel });
        }

        public void DoThumbnailFail(IBaseDataModel baseDataModel)
        {
            if (ThumbnailBuildFailed != null)
                ThumbnailBuildFailed(this, new ItemEventArgs<IBaseDataModel> { Item = baseDataModel });
        }
    }
}
