// Stand-in for the Team Foundation client's connection to a project collection: every URL gets
// its own in-memory server (ServerState), made empty on first use. See ../../README.md.
using System;
using Microsoft.TeamFoundation.VersionControl.Client;

namespace Microsoft.TeamFoundation.Client
{
    public class TfsTeamProjectCollection
    {
        private Uri mUri;

        public TfsTeamProjectCollection(Uri uri)
        {
            mUri = uri;
        }

        /// <summary>
        /// Hands back a new VersionControlServer on each call, bound to the URL's shared state, so
        /// event handlers attached to one do not pile up on the next.
        /// </summary>
        public T GetService<T>() where T : class
        {
            return new VersionControlServer(ServerState.forUri(mUri)) as T;
        }
    }
}
