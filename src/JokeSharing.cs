/*
 * Prepares joke text for sharing by appending a fixed signature, then either puts it on the
 * clipboard or opens the Windows share panel for a given window. The share path uses a COM interop
 * interface taken from the DataTransferManager activation factory. ShareSession.Replace detaches
 * the previous session, gets the manager for the window and subscribes its DataRequested handler.
 * Only then does it ask for the panel, so the handler is in place when the panel requests data.
 * One static session is kept at a time.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading;
using System.Windows.Forms;
using Windows.ApplicationModel.DataTransfer;

namespace RenvaTo
{
    internal static partial class JokeSharing
    {
        private const string Signature = "Udostępniono z WO Dowcipy";

        public static string BuildPayload(string jokeText)
        {
            // Null becomes empty, so null or whitespace-only text yields the signature alone;
            // otherwise the signature follows one blank line, e.g. " ha " gives "ha", CRLF, CRLF,
            // signature.
            string text = (jokeText ?? "").Trim();
            return text.Length == 0 ? Signature : text + "\r\n\r\n" + Signature;
        }

        public static bool CopyToClipboard(string jokeText)
        {
            string payload = BuildPayload(jokeText);
            // Any exception counts as a failed attempt, for example while another process holds
            // the clipboard; the first two failures wait 45 ms, and the third returns false with
            // no wait.
            for (int attempt = 0; attempt < 3; attempt++)
            {
                try
                {
                    Clipboard.SetText(payload, TextDataFormat.UnicodeText);
                    return true;
                }
                catch
                {
                    if (attempt < 2) Thread.Sleep(45);
                }
            }
            return false;
        }

        public static bool TryShowWindowsShare(IntPtr ownerHandle, string jokeText)
        {
            try
            {
                // A zero handle is rejected before any WinRT call; failures are logged and
                // reported as false rather than thrown.
                if (ownerHandle == IntPtr.Zero) return false;
                ShareSession.Replace(ownerHandle, BuildPayload(jokeText));
                return true;
            }
            catch (Exception error)
            {
                AppLog.Exception("Panel udostępniania Windows", error);
                return false;
            }
        }

        public static string CapabilityText { get { return "dostępne"; } }

        private sealed partial class ShareSession
        {
            /// <summary>
            /// The session whose handler was subscribed last; Replace detaches it before creating
            /// the next one.
            /// </summary>
            private static ShareSession current;
            private readonly string payload;
            private DataTransferManager manager;

            private ShareSession(string payloadText)
            {
                payload = payloadText;
            }

            public static void Replace(IntPtr ownerHandle, string payloadText)
            {
                if (current != null) current.Detach();
                var session = new ShareSession(payloadText);
                session.manager = DataTransferManagerInterop.GetForWindow(ownerHandle);
                session.manager.DataRequested += session.OnDataRequested;
                current = session;
                DataTransferManagerInterop.ShowShareUIForWindow(ownerHandle);
            }

            private void OnDataRequested(DataTransferManager sender, DataRequestedEventArgs args)
            {
                DataPackage package = args.Request.Data;
                package.Properties.Title = "Dowcip z WO Dowcipy";
                package.Properties.Description = "Tekst udostępniony z aplikacji WO Dowcipy";
                package.SetText(payload);
            }
        }

        private static class DataTransferManagerInterop
        {
            private static readonly Guid DataTransferManagerId = new Guid("A5CAEE9B-8708-49D1-8D36-67D25A8DA00C");

            /// <summary>
            /// An IUnknown-based COM interop interface is bound by declaration order, so these
            /// methods must stay in the native interface's order.
            /// </summary>
            [ComImport, Guid("3A3DCD6C-3EAB-43DC-BCDE-45671CE800C8"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
            private interface IDataTransferManagerInterop
            {
                DataTransferManager GetForWindow([In] IntPtr appWindow, [In] ref Guid riid);
                void ShowShareUIForWindow(IntPtr appWindow);
            }

            private static IDataTransferManagerInterop Factory
            {
                get
                {
                    return (IDataTransferManagerInterop)WindowsRuntimeMarshal.GetActivationFactory(typeof(DataTransferManager));
                }
            }

            public static DataTransferManager GetForWindow(IntPtr ownerHandle)
            {
                // Copied to a local because a static readonly field cannot be passed by ref.
                Guid riid = DataTransferManagerId;
                return Factory.GetForWindow(ownerHandle, ref riid);
            }

            public static void ShowShareUIForWindow(IntPtr ownerHandle)
            {
                Factory.ShowShareUIForWindow(ownerHandle);
            }
        }
    }
}
