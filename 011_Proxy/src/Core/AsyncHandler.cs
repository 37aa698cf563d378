using System;
using ModuleBase;
using Proxy.Core.Connection;

namespace Proxy.Core
{
    /// <summary>
    /// Holds a success and an error callback for an asynchronous call, together with the user and
    /// connection context. Both callbacks are required.
    /// </summary>
    public class AsyncHandler<TR>
    {
        public readonly BaseUser BaseUser;
        public readonly IConnectionData ConnectionData;
        public readonly Action<TR> OnComplete;
        public readonly Action<Exception> OnError;

        public AsyncHandler(Action<TR> onComplete, Action<Exception> onError) : this(null, null, onComplete, onError)
        {
        }

        /// <summary>
        ///     Old repository compatible constructor. Should use the correct one.
        /// </summary>
        public AsyncHandler(BaseUser baseUser, Action<TR> onComplete, Action<Exception> onError)
            : this(baseUser, null, onComplete, onError)
        {   
        }

        /// <summary>
        ///     New repository compatible constructor, in case the connectionData from current classes are available.
        /// </summary>
        public AsyncHandler(IConnectionData connectionData, Action<TR> onComplete, Action<Exception> onError)
            : this(null, connectionData, onComplete, onError)
        {
        }

        /// <summary>
        ///     Correct constructor with all info available at the time constructing. (BaseUser available like original code in
        ///     Proxy prior to 2.4.2)
        /// </summary>
        public AsyncHandler(BaseUser baseUser, IConnectionData connectionData, Action<TR> onComplete, Action<Exception> onError)
        {
            if (onComplete == null) throw new ArgumentNullException(nameof(onComplete));
            if (onError == null) throw new ArgumentNullException(nameof(onError));

            BaseUser = baseUser;
            ConnectionData = connectionData;
            OnComplete = onComplete;
            OnError = onError;
        }

        /// <summary>
        /// The wrapper runs beforeOnComplete first and then the original OnComplete. If
        /// beforeOnComplete throws, OnComplete is skipped. The wrapper keeps ConnectionData and
        /// OnError but drops BaseUser.
        /// </summary>
        public AsyncHandler<TR> BeforeComplete(Action<TR> beforeOnComplete)
        {
            return new AsyncHandler<TR>(ConnectionData, tr =>
            {
                beforeOnComplete(tr);
                OnComplete(tr);
            }, OnError);
        }

        /// <summary>
        /// Adapts a handler expecting TR into one accepting TBr, converting with beforeOnComplete.
        /// BaseUser is not carried over.
        /// </summary>
        public AsyncHandler<TBr> BeforeComplete<TBr>(Func<TBr, TR> beforeOnComplete)
        {
            return new AsyncHandler<TBr>(ConnectionData, tbr =>
            {
                var tr = beforeOnComplete(tbr);
                OnComplete(tr);
            }, OnError);
        }

        /// <summary>
        /// Runs the action synchronously. An exception from the action or from OnComplete goes to
        /// OnError. If OnError throws as well, onFatalError gets that second exception, and a throw
        /// from onFatalError propagates to the caller.
        /// </summary>
        public void CallSync(Func<TR> action, Action<Exception> onFatalError)
        {
            try
            {
                OnComplete(action());
            }
            catch (Exception exception)
            {
                try
                {
                    OnError(exception);
                }
                catch (Exception onErrorException)
                {
                    onFatalError(onErrorException);
                }
            }
        }
    }

    /// <summary>
    /// The same as the generic handler, but for calls that produce no result value.
    /// </summary>
    public class AsyncHandler
    {
        public readonly BaseUser BaseUser;
        public readonly IConnectionData ConnectionData;
        public readonly Action OnComplete;
        public readonly Action<Exception> OnError;

        public AsyncHandler(Action onComplete, Action<Exception> onError) : this(null, null, onComplete, onError)
        {
        }

        /// <summary>
        ///     Old repository compatible constructor. Should use the correct one.
        /// </summary>
        public AsyncHandler(BaseUser baseUser, Action onComplete, Action<Exception> onError)
            : this(baseUser, null, onComplete, onError)
        {
        }

        /// <summary>
        ///     New repository compatible constructor, in case the connectionData from current classes are available.
        /// </summary>
        public AsyncHandler(IConnectionData connectionData, Action onComplete, Action<Exception> onError)
            : this(null, connectionData,  onComplete, onError)
        {
        }

        /// <summary>
        ///     Correct constructor with all info available at the time constructing. (BaseUser available like original code in
        ///     Proxy prior to 2.4.2)
        /// </summary>
        public AsyncHandler(BaseUser baseUser, IConnectionData connectionData, Action onComplete, Action<Exception> onError)
        {
            if (onComplete == null) throw new ArgumentNullException(nameof(onComplete));
            if (onError == null) throw new ArgumentNullException(nameof(onError));

            BaseUser = baseUser;
            ConnectionData = connectionData;
            OnComplete = onComplete;
            OnError = onError;
        }

        /// <summary>
        /// Builds a typed handler that runs beforeOnComplete on the value and then this
        /// parameterless OnComplete. BaseUser is dropped.
        /// </summary>
        public AsyncHandler<TR> BeforeComplete<TR>(Action<TR> beforeOnComplete)
        {
            return new AsyncHandler<TR>(ConnectionData, tr =>
            {
                beforeOnComplete(tr);
                OnComplete();
            }, OnError);
        }
    }
}
