// Stand-in for the host renderer's event arguments, results, error codes and connection states.
using System;

namespace Daldarix.Common.Base.Renderer
{
    public enum RenderResult
    {
        Success,
        Complete,
        Interrupted,
        Error
    }

    public enum RendererErrorCodeEnum
    {
        Unknown,
        ClusterConnectionFailed,
        ClusterAuthenticationFailed,
        ClusterConnectionTimeout,
        ClusterConnectionRefused
    }

    public class RendererException : Exception
    {
        public RendererException(string message, RendererErrorCodeEnum errorCode) : base(message)
        {
            ErrorCode = errorCode;
        }

        public RendererErrorCodeEnum ErrorCode { get; }
    }

    public class FrameReadyEventArgs : EventArgs
    {
        public FrameReadyEventArgs(RenderResult result)
        {
            Result = result;
        }

        public FrameReadyEventArgs(FrameReadyEventArgs other)
        {
            Result = other.Result;
            ImageUnchanged = other.ImageUnchanged;
            Exception = other.Exception;
        }

        public RenderResult Result { get; }
        public bool IsSuccessful => Result == RenderResult.Success || Result == RenderResult.Complete;
        public bool ImageUnchanged { get; set; }
        public RendererException Exception { get; set; }
    }

    public class ClusterStatusEventArgs : EventArgs
    {
        public ClusterStatusEventArgs(RendererErrorCodeEnum errorCode)
        {
            ErrorCode = errorCode;
        }

        public RendererErrorCodeEnum ErrorCode { get; }
    }

    public enum ConnectionStatus
    {
        None,
        Connecting,
        Connected,
        Uploading,
        Rendering,
        Error,
        Timeout,
        Refused
    }

    public class RenderProgressEventArgs : EventArgs
    {
        public enum ProgressEnum
        {
            BridgeUploadState,
            BridgeUploadTotalBytesToSend,
            BridgeUploadTotalBytesSent,
            Completed
        }

        public enum BridgeUploadStateEnum
        {
            None,
            Preparing,
            Uploading,
            Processing,
            Complete
        }

        public RenderProgressEventArgs(ProgressEnum kind, double value)
        {
            Kind = kind;
            Value = value;
        }

        public ProgressEnum Kind { get; }
        public double Value { get; }
    }

    public enum MessageLevel
    {
        Info,
        Error
    }

    // A log message of the renderer, raised through its RenderEvent.
    public class LogEventArgs : EventArgs
    {
        public LogEventArgs(MessageLevel level, string message)
        {
            Level = level;
            Message = message;
        }

        public MessageLevel Level { get; }
        public string Message { get; }
    }
}
