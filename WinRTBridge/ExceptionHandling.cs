/*
 * Passes managed exceptions to the engine's native handler and turns native error codes into
 * managed exceptions. SetupExceptionHandler stores the native callback in static state and also
 * registers HandleException for MonoBehaviour's fast calls. Until it runs, HandleException does
 * nothing. Each report passes the exception as a new handle together with formatted text, and
 * native code can later ask for a description of it by that handle.
 */
using System;
using BridgeInterface;

namespace WinRTBridge
{
    public sealed class ExceptionHandling : IExceptionHandling
    {
        /// <summary>
        /// Static, so every instance shares it and the last SetupExceptionHandler call wins.
        /// </summary>
        private static ExceptionHandler _exceptionHandler;

        public void SetupExceptionHandler(ExceptionHandler handler)
        {
            _exceptionHandler = handler;
            UnityEngine.MonoBehaviour.SetupFastCallExceptionHandler(HandleException);
        }
        public void RaiseException(int exceptionType, string exceptionMessage)
        {
            // Only code 0 throws; any other code returns normally and does nothing.
            switch (exceptionType)
            {
                case 0:
                    throw new UnityEngine.UnityException(exceptionMessage);
                default:
                    break;
            }
        }
        public ExceptionDescription GetExceptionDescription(long handleId)
        {
            ExceptionDescription description;
            object handledObject = GCHandledObjects.GCHandleToObject(handleId);
            // Defaults are set first so that the struct is complete even if the cast below fails.
            // Every field except condition and stacktrace keeps its default.
            description.condition = "<Exception occured while getting exception description.";
            description.strippedStacktrace = "TODO";
            description.stacktrace = "TODO";
            description.errorNum = 0;
            description.file = "TODO";
            description.line = 0;
            try
            {
                // A handle whose object is not an Exception throws InvalidCastException here,
                // which is caught and reported.
                Exception exception = (Exception)handledObject;
                description.condition = exception.GetType().Name + ": " + exception.Message;
                description.stacktrace = exception.StackTrace != null ? exception.StackTrace : "";
            }
            catch (Exception ex)
            {
                ExceptionHandling.HandleException(ex, "GetExceptionDescription(" + handleId + ")");
            }
            return description;
        }

        internal static void HandleException(Exception ex)
        {
            HandleException(ex, null);
        }
        internal static void HandleException(Exception ex, string additionalInfo)
        {
            if (_exceptionHandler != null && ex != null)
            {
                // The handle is allocated without retain, so its count starts at 1, and
                // FreeHandles reclaims it on the second pass unless its count rises first.
                _exceptionHandler(GCHandledObjects.ObjectToGCHandle(ex),
                    String.Format("Exception: {0}\nType: {1}\nModule: {2}\nInnerException: {3}\nAdditionalInfo:{4}\n{5}",
                        ex.Message,
                        ex.GetType().FullName,
                        ex.Source,
                        ex.InnerException != null ? ex.InnerException.Message : ("<No Data>"),
                        additionalInfo != null ? additionalInfo : "<No Data>",
                        ex.StackTrace)
                );
            }
        }

        /// <summary>
        /// Runs the action and sends any exception to the handler instead of rethrowing it, so with
        /// no handler set the exception is lost.
        /// </summary>
        internal static void Invoke(Action action)
        {
            try
            {
                action();
            }
            catch (Exception ex)
            {
                HandleException(ex);
            }
        }
    }
}
