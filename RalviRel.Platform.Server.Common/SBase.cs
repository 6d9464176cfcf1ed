/*
 * Provides empty virtual HostStart and HostStop hooks for subclasses, and a protected WriteLog
 * that passes a message to WriteLogEv handlers and does nothing when none are attached.
 */
using Common;
using RalviRel.Platform.Common;

namespace RalviRel.Platform.Server.Common
{
    public class SBase
    {
        public delegate void WriteLogHandler(string strMsg);

        public event WriteLogHandler WriteLogEv;

        public virtual void HostStart()
        {
        }

        public virtual void HostStop()
        {
        }

        protected void WriteLog(string strMsg)
        {
            WriteLogEv?.Invoke(strMsg);
        }
    }
}
