// Stand-in for the host progress service: progress manager, jobs (progress states), tasks and the do-nothing DummyProgressState.
using System;
using System.Collections.Generic;

namespace Daldarix.Common.Interfaces.Progress
{
    public enum ProgressCategories
    {
        Foreground,
        Background
    }

    public interface IProgressState : IDisposable
    {
        ProgressTask CreateTask(float weight);
        ProgressTask CreateTask(float weight, string description);
        ProgressTask CreateTask(float step, float stepCount);
    }

    public interface IProgressManager
    {
        IProgressState CreateJob(string name);
        IProgressState CreateJob(string name, ProgressCategories category);
    }

    public class ProgressTask : IDisposable
    {
        public ProgressTask(float weight, string description)
        {
            Weight = weight;
            Description = description;
        }

        public float Weight { get; private set; }
        public string Description { get; private set; }
        public float Progress { get; private set; }
        public bool SuppressSubtaskDescriptions { get; set; }
        public bool IsDisposed { get; private set; }

        public void SetProgress(float progress)
        {
            Progress = progress;
        }

        public void Dispose()
        {
            IsDisposed = true;
        }
    }

    public class ProgressState : IProgressState
    {
        private readonly List<ProgressTask> tasks = new List<ProgressTask>();

        public ProgressState(string name, ProgressCategories category)
        {
            Name = name;
            Category = category;
        }

        public string Name { get; private set; }
        public ProgressCategories Category { get; private set; }
        public bool IsDisposed { get; private set; }

        public IList<ProgressTask> Tasks
        {
            get { return tasks; }
        }

        public ProgressTask CreateTask(float weight)
        {
            return CreateTask(weight, null);
        }

        public ProgressTask CreateTask(float weight, string description)
        {
            var task = new ProgressTask(weight, description);
            tasks.Add(task);
            return task;
        }

        // A step of a counted sequence, e.g. step 3 of 17.
        public ProgressTask CreateTask(float step, float stepCount)
        {
            return CreateTask(step / stepCount, step + " / " + stepCount);
        }

        public void Dispose()
        {
            IsDisposed = true;
        }
    }

    // Keeps every job it hands out, so a run can see what was reported.
    public class ProgressManager : IProgressManager
    {
        private readonly List<ProgressState> jobs = new List<ProgressState>();

        public IList<ProgressState> Jobs
        {
            get { return jobs; }
        }

        public IProgressState CreateJob(string name)
        {
            return CreateJob(name, ProgressCategories.Foreground);
        }

        public IProgressState CreateJob(string name, ProgressCategories category)
        {
            var job = new ProgressState(name, category);
            jobs.Add(job);
            return job;
        }
    }

    // Reports nowhere: tasks are created and dropped.
    public class DummyProgressState : IProgressState
    {
        public ProgressTask CreateTask(float weight)
        {
            return new ProgressTask(weight, null);
        }

        public ProgressTask CreateTask(float weight, string description)
        {
            return new ProgressTask(weight, description);
        }

        public ProgressTask CreateTask(float step, float stepCount)
        {
            return new ProgressTask(step / stepCount, null);
        }

        public void Dispose()
        {
        }
    }
}
