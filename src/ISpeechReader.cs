/*
 * Contract for a disposable reader that speaks text asynchronously, reports whether it is speaking
 * and cancels.
 */
using System;

namespace RenvaTo
{
    internal interface ISpeechReader : IDisposable
    {
        void SpeakAsync(string text);
        bool IsSpeaking();
        void SpeakAsyncCancelAll();
    }
}
