/*
 * Defines event arguments for messages and timestamped log entries, and base classes that pair a
 * notifying view model with its model or an app model with its launch arguments. ModelBase routes
 * all its log calls through one static event, so a single handler hears every model.
 */
using System;

namespace Renlerex.App.Base
{

    public class MessageEventArgs : EventArgs
    {
        public string Message { get; }
        public object Source { get; }

        public MessageEventArgs(object source, string message)
        {
            Source = source;
            // A null message becomes empty, so handlers never see a null Message.
            Message = message ?? "";
        }
    }

    public class LogEventArgs: MessageEventArgs
    {

        public LogEventPriority Priority { get; }
        public DateTime When { get; }
        public LogEventArgs(object source, string message, LogEventPriority priority = LogEventPriority.Standard) : base(source, message)
        {
            // Stamped with local time at the moment the arguments are built.
            When = DateTime.Now;
            Priority = priority;
        }
    }

    public abstract class ModelBase: NotifyBase
    {
        /// <summary>
        /// Static, so one subscription receives log entries from every ModelBase instance until it
        /// is removed.
        /// </summary>
        public static event EventHandler<LogEventArgs> LogMessage;

        protected void InvokeLog(string message)
        {
            LogMessage?.Invoke(this, new LogEventArgs(this, message));
        }

        protected void InvokeLog(object obj)
        {
            LogMessage?.Invoke(this, new LogEventArgs(this, Convert.ToString(obj)));

        }

        protected void InvokeLog(Exception ex, string context="")
        {
            // A null exception with the default context gives a message of just a colon and a
            // space; every overload logs at Standard priority.
            LogMessage?.Invoke(this, new LogEventArgs(this, $"{context}: {ex?.Message}"));

        }

    }
    


    public abstract class AppModelBase<TArgs>: ModelBase
    {
        public TArgs LaunchArgs { get; }

        public AppModelBase(TArgs args)
        {
            LaunchArgs = args;

        }
    }

    public abstract class ViewModelBase<M>: NotifyBase
    {
        public M Model { get;  }
        public ViewModelBase(M model)
        {
            Model = model;
        }
    }

    public class ViewModelBase : NotifyBase
    {
        public object Model { get; }
        public ViewModelBase(object model)
        {
            Model = model;
        }
    }


}
