/*
 * Holds a snack message's text, a success flag and an optional action. The factory methods fix the
 * flag to true or false.
 */
namespace CalbeTor.Client.App.Domain
{
    public class SnackMessage
    {
        /// <summary>
        /// Message has a public setter, but IsSuccess and Action are set once in the constructor.
        /// </summary>
        public string Message { get; set; }
        public bool IsSuccess { get; }
        public SnackAction Action { get; }

        public SnackMessage(string message, bool isSuccess, SnackAction action)
        {
            Message = message;
            IsSuccess = isSuccess;
            Action = action;
        }

        /// <summary>
        /// Action defaults to null, so consumers must handle messages that have no action.
        /// </summary>
        public static SnackMessage BuildOK(string message, SnackAction action = null)
        {
            return new SnackMessage(message, true, action);
        }

        public static SnackMessage BuildFail(string message, SnackAction action = null)
        {
            return new SnackMessage(message, false, action);
        }

        public class SnackAction
        {
            public string Header { get; }

            private System.Action _action;

            public SnackAction(string header, System.Action action)
            {
                Header = header;
                _action = action;
            }

            /// <summary>
            /// Returns the stored delegate without running it, so the caller decides when to invoke
            /// it.
            /// </summary>
            public System.Action GetAction()
            {
                return _action;
            }
        }
    }
}
