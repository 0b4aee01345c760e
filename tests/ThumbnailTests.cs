using System;
using Daldarix.Common.Base.General;
using Daldarix.Common.DataModel.Currents;
using Daldarix.Common.DataModel.DataModels;
using Daldarix.Common.DataModel.DataProvider;
using Daldarix.Common.DataModel.Interfaces;
using Daldarix.Common.DataModel.Manage;
using Daldarix.Common.DataModel.Project;
using Daldarix.Common.DataModel.Selections;
using Daldarix.Common.Interfaces.Framework;
using Daldarix.Common.Interfaces.Progress;
using Daldarix.Common.Interfaces.UI;
using Daldarix.Raytrace.Drawing.Viewer.Drawing;
using Daldarix.Raytrace.Drawing.Viewer.Thumbnail;
using Daldarix.UDrive.Drawing.Interfaces;
using Daldarix.UDrive.Drawing.Manage;
using Xunit;

namespace Daldarix.Raytrace.Drawing.Viewer.Tests
{
    public class ThumbnailTests
    {
        // The container cannot build the queue under Mono: IThumbnailBuilder<T> and its builder
        // (DataModelThumbnailBuilder) return WPF BitmapSource and fail to load, so the queue gets
        // the context's own services and no builder; the paths below never reach the builder.
        private static NodeThumbnailQueue NewQueue(ModuleHost module)
        {
            return new NodeThumbnailQueue(module.Get<IProgressManager>(), module.Get<IIdleManager>(),
                module.Get<IProjectPackageDataStoreProvider>(), null, module.Get<IAnimationDataProvider>());
        }

        // Catches a queue that does not join the host's idle manager while it holds items, or a
        // Flush that keeps the items or leaves the queue registered for idle calls.
        [Fact]
        public void QueueRegistersForIdleWhileItHoldsItemsAndFlushEmptiesIt()
        {
            using (var module = new ModuleHost())
            {
                var idle = (IdleManager)module.Get<IIdleManager>();
                var queue = NewQueue(module);

                Assert.True(queue.QueueThumbnail(module.Material));
                Assert.True(queue.IsQueued(module.Material));
                Assert.Equal(new IIdleObserver[] { queue }, idle.Observers);

                queue.Flush();
                Assert.False(queue.IsQueued(module.Material));
                Assert.Empty(idle.Observers);
            }
        }

        // Catches a node queued twice, an animation node stored unmapped (so its document
        // counterpart is queued again), and idle registration repeated per item or lost after Flush.
        [Fact]
        public void QueueHoldsEachNodeOnceUnderItsDocumentCounterpart()
        {
            using (var module = new ModuleHost())
            {
                var idle = (IdleManager)module.Get<IIdleManager>();
                var animationPart = new InventoryPartDataModel { Name = "ball (animation)" };
                ((AnimationDataProvider)module.Get<IAnimationDataProvider>()).AddMapping(animationPart, module.Part);
                var queue = NewQueue(module);

                Assert.True(queue.QueueThumbnail(animationPart));
                Assert.True(queue.IsQueued(module.Part));
                Assert.False(queue.QueueThumbnail(module.Part));
                Assert.False(queue.QueueThumbnail(animationPart));
                Assert.True(queue.QueueThumbnail(module.Material));
                Assert.False(queue.QueueThumbnail(module.Material));
                Assert.Single(idle.Observers);

                queue.Flush();
                Assert.False(queue.IsQueued(animationPart));
                Assert.True(queue.QueueThumbnail(module.Part));
                Assert.Single(idle.Observers);
            }
        }

        // Catches a document change the raster-only view stops redrawing on, assets not acquired
        // (or acquired for a non-data reference) before the redraw, or a subscription that
        // OnTearingDown leaves behind.
        [Fact]
        public void RasterViewQueuesFramesOnDocumentChangesUntilTornDown()
        {
            using (var module = new ModuleHost())
            {
                var controller = module.Get<RasterProjectDrawingController>();
                var frames = (FrameQueueing)module.Get<IFrameQueueing>();
                var assets = (ProjectAssetAcquisitionManager)module.Get<IProjectAssetAcquisitionManager>();
                var changes = (Changes)module.Get<IChanges>();
                var animationChanges = (AnimationChanges)module.Get<IAnimationChanges>();
                var selections = (AnimationSelections)module.Get<IAnimationSelections>();
                var document = (ProjectDocument)module.Get<IProjectDocument>();
                var editing = (InterfaceEditingState)module.Get<IInterfaceEditingState>();
                var currents = module.Currents;
                Action raiseAll = () =>
                {
                    changes.RaiseReferenceAdded(module.Part, true);
                    changes.RaiseReferenceAdded(module.Material, false);
                    changes.RaiseReferenceRemoved(module.Part);
                    changes.RaisePropertyChanged(module.Part, "Name");
                    animationChanges.RaiseReferenceAdded(module.Part, true);
                    animationChanges.RaiseReferenceRemoved(module.Part);
                    animationChanges.RaisePropertyChanged(module.Part, "Name");
                    selections.Add(module.Part);
                    document.Initialize();
                    editing.IsEditing = !editing.IsEditing;
                    currents.CurrentCamera = new CameraDataModel();
                };

                raiseAll();
                Assert.Equal(new object[] { module.Part }, assets.Requests);
                Assert.Equal(11, frames.QueuedFrames.Count);
                Assert.All(frames.QueuedFrames, f => Assert.Same(controller, f.Controller));

                module.Context.TearDown();
                raiseAll();
                Assert.Equal(11, frames.QueuedFrames.Count);
                Assert.Single(assets.Requests);
            }
        }
    }
}
