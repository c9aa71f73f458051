/*
 * Speaks text through the Windows SAPI voice COM object by late binding. Each reading runs on its
 * own background STA thread, which creates, configures and releases a fresh voice. A reading
 * number guarded by sync marks the newest request: SpeakAsync cancels first, then increments it.
 * Each worker compares its captured number before publishing its voice, before speaking and before
 * clearing the speaking flag, and the published voice lets SpeakAsyncCancelAll interrupt a reading
 * from another thread. Instances come only from CreatePreferredSynthesizer, which fails early when
 * the SAPI ProgID is not registered.
 */
using System;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;

namespace RenvaTo
{
    internal sealed class SpeechHelper : ISpeechReader, IDisposable
    {
        private readonly int volume;
        private readonly int rate;
        private readonly string language;
        private readonly object sync = new object();
        /// <summary>
        /// True from SpeakAsync until the newest reading's worker has released its voice.
        /// </summary>
        private volatile bool speaking;
        private volatile bool cancelled;
        private Thread worker;
        /// <summary>
        /// Incremented once per non-empty SpeakAsync call; only the worker holding the latest value
        /// may publish a voice, speak or clear speaking.
        /// </summary>
        private volatile int reading;
        /// <summary>
        /// Voice of the newest running reading, read under sync by SpeakAsyncCancelAll; null while
        /// none is published.
        /// </summary>
        private object activeVoice;
        private Type activeVoiceType;

        private SpeechHelper(int volume, int rate, string language)
        {
            // Clamped, e.g. volume 150 becomes 100 and -5 becomes 0; rate is held to -10..10, so
            // 15 becomes 10.
            this.volume = Math.Max(0, Math.Min(100, volume));
            this.rate = Math.Max(-10, Math.Min(10, rate));
            this.language = AppLanguage.Normalize(language);
        }

        public static SpeechHelper CreatePreferredSynthesizer(int volume, int rate, string language)
        {
            var voiceType = Type.GetTypeFromProgID("SAPI.SpVoice");
            if (voiceType == null)
            {
                throw new InvalidOperationException(AppLanguage.T(
                    "Brak syntezatora mowy Windows SAPI.",
                    "Windows SAPI speech synthesizer is not available."));
            }

            return new SpeechHelper(volume, rate, language);
        }

        public void SpeakAsync(string text)
        {
            // Null, empty or whitespace text is ignored and leaves any reading in progress
            // running.
            if (string.IsNullOrWhiteSpace(text)) return;
            SpeakAsyncCancelAll();
            // Reset only after cancelling the previous reading, otherwise the new worker could see
            // the old cancel request and skip speaking. A worker that has not stored its voice yet
            // cannot be purged, so it checks its reading number before speaking instead.
            int current;
            lock (sync)
            {
                // E.g. two quick calls make reading 1 then 2; if worker 1 has not stored its voice
                // yet, it fails current == reading and neither publishes nor speaks.
                current = ++reading;
                cancelled = false;
                speaking = true;
            }
            worker = new Thread(delegate()
            {
                object voice = null;
                Type voiceType = null;
                try
                {
                    voiceType = Type.GetTypeFromProgID("SAPI.SpVoice");
                    if (voiceType == null)
                    {
                        throw new InvalidOperationException(AppLanguage.T(
                            "Brak syntezatora mowy Windows SAPI.",
                            "Windows SAPI speech synthesizer is not available."));
                    }
                    voice = Activator.CreateInstance(voiceType);
                    lock (sync)
                    {
                        // A newer reading's voice already stored here must stay reachable for a purge.
                        if (current == reading)
                        {
                            activeVoice = voice;
                            activeVoiceType = voiceType;
                        }
                    }
                    SetProperty(voice, voiceType, "Volume", volume);
                    SetProperty(voice, voiceType, "Rate", rate);
                    TrySelectPreferredVoice(voice, voiceType, language);
                    // A cancel that arrives after this check reaches the running Speak call
                    // through the published voice instead.
                    if (!cancelled && current == reading) voiceType.InvokeMember("Speak", BindingFlags.InvokeMethod, null, voice, new object[] { text, 0 });
                }
                catch { }
                finally
                {
                    lock (sync)
                    {
                        // Reference comparison clears only this worker's own published voice, so a
                        // newer reading stays cancellable.
                        if (object.ReferenceEquals(activeVoice, voice))
                        {
                            activeVoice = null;
                            activeVoiceType = null;
                        }
                    }
                    // FinalReleaseComObject drops every runtime reference count at once, so the
                    // SAPI object is freed here on its own thread rather than by the finalizer.
                    if (voice != null && Marshal.IsComObject(voice))
                    {
                        try { Marshal.FinalReleaseComObject(voice); }
                        catch { }
                    }
                    // Cleared last so IsSpeaking stays true until the COM voice has been released,
                    // and only by the newest reading's worker.
                    lock (sync) { if (current == reading) speaking = false; }
                }
            });
            worker.IsBackground = true;
            worker.Name = "RenvaTo_WindowsSAPI";
            // SetApartmentState must come before Start; if it fails, the thread still starts in
            // its default apartment.
            try { worker.SetApartmentState(ApartmentState.STA); }
            catch { }
            worker.Start();
        }

        public bool IsSpeaking()
        {
            return speaking;
        }

        public void SpeakAsyncCancelAll()
        {
            // Set outside the lock and before the voice is read, so a worker that has not yet
            // reached its speak check sees it there.
            cancelled = true;
            object voice;
            Type voiceType;
            lock (sync)
            {
                voice = activeVoice;
                voiceType = activeVoiceType;
            }
            if (voice != null && voiceType != null)
            {
                // Speaking empty text with flag 3 is the purge named in the worker's comments; it
                // runs on the caller's thread, and any COM error is ignored.
                try { voiceType.InvokeMember("Speak", BindingFlags.InvokeMethod, null, voice, new object[] { "", 3 }); }
                catch { }
            }
        }

        public void Dispose()
        {
            // Dispose only cancels; it neither waits for the worker nor releases a voice itself.
            SpeakAsyncCancelAll();
        }

        private static void SetProperty(object voice, Type voiceType, string name, object value)
        {
            if (voice == null || voiceType == null) return;
            voiceType.InvokeMember(name, BindingFlags.SetProperty, null, voice, new object[] { value });
        }

        /// <summary>
        /// Selects a real installed SAPI voice with a matching language, when one is available. If a preferred pack is missing, SAPI keeps the default.
        /// </summary>
        private static void TrySelectPreferredVoice(object voice, Type voiceType, string language)
        {
            object voices = null;
            object item = null;
            try
            {
                // Normalized "en" selects "409"; any other language selects "415".
                string lcid = AppLanguage.Normalize(language) == "en" ? "409" : "415";
                voices = voiceType.InvokeMember("GetVoices", BindingFlags.InvokeMethod, null, voice, new object[] { "Language=" + lcid, "" });
                if (voices == null) return;
                Type collectionType = voices.GetType();
                int count = Convert.ToInt32(collectionType.InvokeMember("Count", BindingFlags.GetProperty, null, voices, null));
                // No match leaves the voice SAPI chose by default, and so does a failing call.
                if (count <= 0) return;
                item = collectionType.InvokeMember("Item", BindingFlags.InvokeMethod, null, voices, new object[] { 0 });
                if (item != null) voiceType.InvokeMember("Voice", BindingFlags.SetProperty, null, voice, new object[] { item });
            }
            catch { }
            finally
            {
                // The token and the collection are released whether or not selection succeeded;
                // the voice itself belongs to the caller.
                if (item != null && Marshal.IsComObject(item))
                {
                    try { Marshal.ReleaseComObject(item); }
                    catch { }
                }
                if (voices != null && Marshal.IsComObject(voices))
                {
                    try { Marshal.ReleaseComObject(voices); }
                    catch { }
                }
            }
        }
    }
}
