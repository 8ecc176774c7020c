/*
 * Contract for a startable, stoppable, disposable LIS receiver that reports trace text, errors and
 * received LabMessage objects through events.
 */
using System;
using QcMain.Models;

namespace QcMain.Lis
{
    public interface ILisHost : IDisposable
    {
        event Action<string> Trace;
        event Action<string> Error;
        event Action<LabMessage> MessageReceived;
        void Start();
        void Stop();
    }
}
