/*
 * Holds the NetworkSessionJoinResult passed to its constructor, which is then read-only through
 * JoinError.
 */
namespace Microsoft.Xna.Framework.Net {
    public class NetworkSessionJoinException {

        public NetworkSessionJoinResult JoinError {
            get;
            private set;
        }

        public NetworkSessionJoinException(NetworkSessionJoinResult error){
            JoinError = error;
        }
    }
}
