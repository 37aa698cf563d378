/*
 * Wraps a callback so the given Measurement is ended just before it runs, letting an asynchronous
 * call's completion or error callback record that call's duration.
 */
using System;

namespace Scheduler.Communication.Util
{
    static class MeasureCallbackExtensions
    {
        public static Action With(this Action callback, Measurement measurement)
        {
            return () =>
            {
                measurement.End();
                callback();
            };
        }

        public static Action<T> With<T>(this Action<T> callback, Measurement measurement)
        {
            return (x) =>
            {
                measurement.End();
                callback(x);
            };
        }
    }
}
