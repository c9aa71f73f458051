namespace RenvaTo
{
    internal static partial class JokeSharing
    {
        private sealed partial class ShareSession
        {
            /// <summary>
            /// Unsubscribes from the manager, so this session's payload never answers again.
            /// </summary>
            public void Detach()
            {
                if (manager != null) manager.DataRequested -= OnDataRequested;
                manager = null;
            }
        }
    }
}
