/*
 * Holds the stopping rule for an output render: RefineUntil selects whether time, frame count or
 * the quality threshold decides completion. The TimeSpan, FrameCount and QualityConstraint setters
 * call the property-changed helper on every assignment. Changing RefineUntil raises no
 * notification.
 */
using System;
using System.ComponentModel;
using System.Reflection;
using Daldarix.Common.Base.General;
using Daldarix.Common.Interfaces.Offline;
using Daldarix.Raytrace.Drawing.Viewer.Interfaces;

namespace Daldarix.Raytrace.Drawing.Viewer.Render
{
   [Obfuscation(Exclude = true)]
   public class OutputSettings : IOutputSettingsWrite, IOutputSettings, INotifyPropertyChanged
   {
      /// <summary>
      /// Plain auto-property with no PropertyChanged call, unlike the other three.
      /// </summary>
      public RefineUntils RefineUntil { get; set; }

      TimeSpan timeSpan;
      public TimeSpan TimeSpan
      {
         get => timeSpan;
         set
         {
            // The helper is called with no equality check, so assigning the same value still goes
            // through it.
            timeSpan = value; PropertyChanged.RaiseThisPropertyChanged(this, "TimeSpan");
         }
      }

      double qualityConstraint;

      public double QualityConstraint
      {
         get => qualityConstraint;
         set
         {
            qualityConstraint = value; PropertyChanged.RaiseThisPropertyChanged(this, "QualityConstraint");
         }
      }

      int frameCount;

      public int FrameCount
      {
         get => frameCount;
         set
         {
            frameCount = value; PropertyChanged.RaiseThisPropertyChanged(this, "FrameCount");
         }
      }

      public event PropertyChangedEventHandler PropertyChanged;
   }
}
