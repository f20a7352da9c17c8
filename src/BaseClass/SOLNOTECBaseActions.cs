using System;

namespace SOLNOTEC.BaseClass
{
    // Common callbacks and state of a SOLNOTEC cloud driver
    public abstract class SOLNOTECBaseActions
    {
        // Separates the fields of a persisted token
        public const string TOKEN_SEPARATOR = "|";

        public Action<string> onConsole;
        public Action<string, Exception> onException;
        public Action<string> onError;
        public Action onBegin;
        public Action onEnd;
        public Action onInvalidLogin;
        public Action<CPLLCHVACDevice> onAdd;
        public Action<CPLLCHVACDevice> onUpdate;

        public bool isLinked { get; set; }
        public bool isOnline { get; set; }

        public virtual int pollingSeconds { get; set; }

        public virtual void Dispose()
        {
        }
    }
}
