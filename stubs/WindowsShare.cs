// Stand-in for the Windows share panel (WinRT, Windows 10 and later), which this machine does not
// have. It holds only the types and members that JokeSharing uses, so the program builds; the
// activation factory refuses, and JokeSharing then falls back to copying the joke.
using System;

namespace Windows.Foundation
{
    public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);
}

namespace Windows.ApplicationModel.DataTransfer
{
    using Windows.Foundation;

    public sealed class DataTransferManager
    {
        public event TypedEventHandler<DataTransferManager, DataRequestedEventArgs> DataRequested;
    }

    public sealed class DataRequestedEventArgs
    {
        public DataRequest Request { get; } = new DataRequest();
    }

    public sealed class DataRequest
    {
        public DataPackage Data { get; } = new DataPackage();
    }

    public sealed class DataPackage
    {
        public DataPackagePropertySet Properties { get; } = new DataPackagePropertySet();
        public string Text { get; private set; }
        public void SetText(string value) { Text = value; }
    }

    public sealed class DataPackagePropertySet
    {
        public string Title { get; set; }
        public string Description { get; set; }
    }
}

namespace System.Runtime.InteropServices.WindowsRuntime
{
    // Mono's own version ends the whole process; this one says the Windows Runtime is missing.
    public static class WindowsRuntimeMarshal
    {
        public static object GetActivationFactory(Type type)
        {
            throw new PlatformNotSupportedException("Windows Runtime nie jest dostępny: brak panelu udostępniania dla " + type.FullName + ".");
        }
    }
}
