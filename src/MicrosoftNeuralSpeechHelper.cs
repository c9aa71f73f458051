/*
 * Speaks text with the online neural voice. PrepareMp3 blocks on a WebSocket exchange and writes
 * the collected audio to an MP3 file; Play opens that file under a unique MCI alias and polls
 * until it ends. A reader from Create renders a fresh temporary MP3 for every SpeakAsync and
 * deletes it afterwards, while one from CreatePrepared plays a file already made and leaves it in
 * place. Each SpeakAsync cancels the previous reading and runs on its own background thread. One
 * cancellation token stops both the download and the playback loop, and aliasCounter is the only
 * state shared across readers.
 */
using System;
using System.Globalization;
using System.IO;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Security;
using System.Text;
using System.Threading;

namespace RenvaTo
{
    /// <summary>
    /// The online neural voice: text is turned into MP3 by the read-aloud WebSocket service and
    /// played through the Windows MCI.
    /// </summary>
    internal static class MicrosoftNeuralSpeechHelper
    {
        /// <summary>
        /// This one 30-second limit covers the whole PrepareMp3 call, including connect, both sends
        /// and every receive, and it is linked with the caller's token.
        /// </summary>
        private const int TimeoutMs = 30000;
        /// <summary>
        /// Increased atomically, so playbacks running at the same time get distinct aliases such as
        /// renvato1 and renvato2.
        /// </summary>
        private static int aliasCounter;

        [DllImport("winmm.dll", EntryPoint = "mciSendStringW", CharSet = CharSet.Unicode)]
        private static extern int mciSendString(string command, StringBuilder returnValue, int returnLength, IntPtr callback);

        public static ISpeechReader Create(int volume, int rate, string voice)
        {
            return new NeuralReader(volume, rate, voice, null);
        }

        /// <summary>
        /// With a prepared file, Run never calls PrepareMp3. The text passed to SpeakAsync is then
        /// only checked for being non-blank, and voice and rate go unused.
        /// </summary>
        public static ISpeechReader CreatePrepared(int volume, int rate, string voice, string mp3File)
        {
            return new NeuralReader(volume, rate, voice, mp3File);
        }

        /// <summary>
        /// Throws when no audio arrives, on timeout or on cancellation; outputFile is written only
        /// once the whole audio is there.
        /// </summary>
        public static void PrepareMp3(string text, string voice, int rate, int volume, string outputFile, CancellationToken token)
        {
            using (CancellationTokenSource timeout = new CancellationTokenSource(TimeoutMs))
            using (CancellationTokenSource linked = CancellationTokenSource.CreateLinkedTokenSource(token, timeout.Token))
            using (ClientWebSocket socket = new ClientWebSocket())
            {
                string url = AppInfo.SpeechServiceUrl;
                // The separator depends on whether the URL already has a query. With the default
                // URL, which has one, "&ConnectionId=..." is appended.
                url += (url.IndexOf('?') >= 0 ? "&" : "?") + "ConnectionId=" + Guid.NewGuid().ToString("N");
                socket.ConnectAsync(new Uri(url), linked.Token).GetAwaiter().GetResult();
                // The same stamp is reused in both messages of this request.
                string stamp = DateTime.UtcNow.ToString("ddd MMM dd yyyy HH:mm:ss 'GMT+0000 (Coordinated Universal Time)'", CultureInfo.InvariantCulture);
                // The configuration message must go first. It asks for 24 kHz, 48 kbit/s mono MP3
                // and turns off sentence and word boundary metadata.
                Send(socket, "X-Timestamp:" + stamp + "\r\nContent-Type:application/json; charset=utf-8\r\nPath:speech.config\r\n\r\n" +
                    "{\"context\":{\"synthesis\":{\"audio\":{\"metadataoptions\":{\"sentenceBoundaryEnabled\":\"false\",\"wordBoundaryEnabled\":\"false\"},\"outputFormat\":\"audio-24khz-48kbitrate-mono-mp3\"}}}}", linked.Token);
                // A null voice falls back to the same default as AppSettings. The voice and text
                // are escaped so quotes and angle brackets cannot break the SSML, and xml:lang is
                // always pl-PL.
                string ssml = "<speak version='1.0' xmlns='http://www.w3.org/2001/10/synthesis' xml:lang='pl-PL'><voice name='" + SecurityElement.Escape(voice ?? "pl-PL-ZofiaNeural") + "'>" +
                    "<prosody pitch='+0Hz' rate='" + (Math.Max(-10, Math.Min(10, rate)) * 10).ToString("+0;-0", CultureInfo.InvariantCulture) + "%' volume='" + Math.Max(0, Math.Min(100, volume)).ToString(CultureInfo.InvariantCulture) + "'>" +
                    SecurityElement.Escape(text ?? "") + "</prosody></voice></speak>";
                Send(socket, "X-RequestId:" + Guid.NewGuid().ToString("N") + "\r\nContent-Type:application/ssml+xml\r\nX-Timestamp:" + stamp + "Z\r\nPath:ssml\r\n\r\n" + ssml, linked.Token);

                // Collects only the audio payloads, across all binary messages, in arrival order.
                MemoryStream audio = new MemoryStream();
                byte[] chunk = new byte[16384];
                while (true)
                {
                    MemoryStream message = new MemoryStream();
                    WebSocketReceiveResult result;
                    // One logical message can arrive in several frames, so frames are appended
                    // until EndOfMessage. A Close frame throws, so an early close never leaves a
                    // partial file.
                    do
                    {
                        result = socket.ReceiveAsync(new ArraySegment<byte>(chunk), linked.Token).GetAwaiter().GetResult();
                        if (result.MessageType == WebSocketMessageType.Close) throw new IOException("Usługa głosu zamknęła połączenie przed końcem nagrania.");
                        message.Write(chunk, 0, result.Count);
                    } while (!result.EndOfMessage);
                    byte[] data = message.ToArray();
                    if (result.MessageType == WebSocketMessageType.Text)
                    {
                        // Only a text message containing turn.end ends the loop; other text
                        // messages are skipped. Without turn.end, the loop ends only through the
                        // timeout or cancellation.
                        if (Encoding.UTF8.GetString(data).IndexOf("Path:turn.end", StringComparison.Ordinal) >= 0) break;
                        continue;
                    }
                    // Binary frames: a 2-byte big-endian header length, the header, then audio.
                    if (data.Length < 2) continue;
                    // For example, leading bytes 0x00 0x4A give a 74-byte header, so the audio
                    // starts at offset 76.
                    int headerLength = (data[0] << 8) | data[1];
                    // A message too short for its stated header is skipped rather than treated as
                    // an error.
                    if (data.Length < 2 + headerLength) continue;
                    if (Encoding.UTF8.GetString(data, 2, headerLength).IndexOf("Path:audio", StringComparison.Ordinal) < 0) continue;
                    audio.Write(data, 2 + headerLength, data.Length - 2 - headerLength);
                }
                // Throwing here keeps an empty MP3 from being written for playback.
                if (audio.Length == 0) throw new InvalidDataException("Usługa głosu nie zwróciła dźwięku.");
                try { File.WriteAllBytes(outputFile, audio.ToArray()); }
                catch { try { File.Delete(outputFile); } catch { } throw; }
                // The audio is already saved, so the close handshake is waited for at most two
                // seconds and any error is ignored. CancellationToken.None lets it run even after
                // the caller cancelled.
                try { socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None).Wait(2000); } catch { }
            }
        }

        private static void Send(ClientWebSocket socket, string text, CancellationToken token)
        {
            // Each string goes out as one complete text frame, and the call blocks until it is
            // sent.
            socket.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(text)), WebSocketMessageType.Text, true, token).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Plays the file through MCI until it ends or the token is cancelled.
        /// </summary>
        private static void Play(string file, int volume, CancellationToken token)
        {
            string alias = "renvato" + Interlocked.Increment(ref aliasCounter).ToString(CultureInfo.InvariantCulture);
            // The path is quoted so spaces survive, and mpegvideo lets MCI open an MP3. If opening
            // fails, this throws before the try block, so there is no alias to close.
            int error = mciSendString("open \"" + file + "\" type mpegvideo alias " + alias, null, 0, IntPtr.Zero);
            if (error != 0) throw new IOException("MCI nie otworzył pliku dźwięku (błąd " + error.ToString(CultureInfo.InvariantCulture) + ").");
            try
            {
                // MCI volume runs from 0 to 1000, so a setting of 80 becomes 800. The result of
                // this command is not checked.
                mciSendString("setaudio " + alias + " volume to " + (Math.Max(0, Math.Min(100, volume)) * 10).ToString(CultureInfo.InvariantCulture), null, 0, IntPtr.Zero);
                error = mciSendString("play " + alias, null, 0, IntPtr.Zero);
                if (error != 0) throw new IOException("MCI nie odtworzył pliku dźwięku (błąd " + error.ToString(CultureInfo.InvariantCulture) + ").");
                StringBuilder mode = new StringBuilder(64);
                // Polls every 100 ms. Waiting on the token's handle returns at once on
                // cancellation, and the loop also ends when the status query fails or the mode is
                // anything but "playing", such as at the end of the file.
                while (!token.IsCancellationRequested)
                {
                    mode.Length = 0;
                    if (mciSendString("status " + alias + " mode", mode, mode.Capacity, IntPtr.Zero) != 0 || mode.ToString() != "playing") break;
                    token.WaitHandle.WaitOne(100);
                }
            }
            finally
            {
                // Runs on normal end, on cancellation and on error alike, so the alias is always
                // stopped and released.
                mciSendString("stop " + alias, null, 0, IntPtr.Zero);
                mciSendString("close " + alias, null, 0, IntPtr.Zero);
            }
        }

        private sealed class NeuralReader : ISpeechReader
        {
            private readonly int volume;
            private readonly int rate;
            private readonly string voice;
            private readonly string preparedFile;
            private readonly object sync = new object();
            /// <summary>
            /// Holds the token source of the newest reading, or null. It is read and replaced only
            /// under sync.
            /// </summary>
            private CancellationTokenSource current;
            /// <summary>
            /// Volatile so that IsSpeaking can read it without taking the lock.
            /// </summary>
            private volatile bool speaking;

            public NeuralReader(int volume, int rate, string voice, string preparedFile)
            {
                this.volume = volume;
                this.rate = rate;
                this.voice = voice;
                this.preparedFile = preparedFile;
            }

            public void SpeakAsync(string text)
            {
                // Blank text is ignored, and any reading already playing continues.
                if (string.IsNullOrWhiteSpace(text)) return;
                SpeakAsyncCancelAll();
                CancellationTokenSource cancel = new CancellationTokenSource();
                // The source is published before the thread starts, so the worker's final check
                // compares against the right reading.
                lock (sync) current = cancel;
                speaking = true;
                Thread worker = new Thread(delegate() { Run(text, cancel); });
                worker.IsBackground = true;
                worker.Name = "RenvaTo_NeuralVoice";
                worker.Start();
            }

            private void Run(string text, CancellationTokenSource cancel)
            {
                string file = preparedFile;
                try
                {
                    if (preparedFile == null)
                    {
                        file = Path.Combine(Path.GetTempPath(), "RenvaTo_" + Guid.NewGuid().ToString("N") + ".mp3");
                        PrepareMp3(text, voice, rate, volume, file, cancel.Token);
                    }
                    Play(file, volume, cancel.Token);
                }
                catch (Exception ex)
                {
                    // A failure caused by cancellation is not logged. No exception ever leaves the
                    // worker thread.
                    if (!cancel.IsCancellationRequested) AppLog.Exception("Głos online", ex);
                }
                finally
                {
                    // Only temporary files made by this reader are deleted; a prepared file stays
                    // for its owner.
                    if (preparedFile == null && file != null) { try { File.Delete(file); } catch { } }
                    // Only the newest reading may clear the flag.
                    lock (sync) if (ReferenceEquals(current, cancel)) speaking = false;
                }
            }

            public bool IsSpeaking() { return speaking; }

            public void SpeakAsyncCancelAll()
            {
                CancellationTokenSource cancel;
                // Taking and clearing the source under the lock means only one caller cancels a
                // given reading. The flag drops at once, even while the worker may still be
                // stopping.
                lock (sync) { cancel = current; current = null; }
                speaking = false;
                if (cancel != null) { try { cancel.Cancel(); } catch { } }
            }

            public void Dispose() { SpeakAsyncCancelAll(); }
        }
    }
}
