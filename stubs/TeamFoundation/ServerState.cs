// Stand-in for the Team Foundation version-control server, kept in memory: one ServerState per
// collection URL holds the items with their versions, the changesets and the workspaces with their
// versions, pending changes and conflicts. See ../../README.md.
using System;
using System.Collections.Generic;

namespace Microsoft.TeamFoundation.VersionControl.Client
{
    internal class ItemVersion
    {
        public int mChangesetId;
        public byte[] mContent;
        public bool mDeleted;
    }

    internal class ItemRecord
    {
        public string mServerItem;
        public ItemType mType;
        public List<ItemVersion> mVersions = new List<ItemVersion>();

        public ItemVersion latest()
        {
            return mVersions[mVersions.Count - 1];
        }

        /// <summary>
        /// The newest version at or before the changeset, or null when the item was made later.
        /// </summary>
        public ItemVersion atChangeset(int changesetId)
        {
            ItemVersion found = null;
            foreach (ItemVersion version in mVersions)
            {
                if (version.mChangesetId <= changesetId)
                {
                    found = version;
                }
            }
            return found;
        }

        public Item toItem(ItemVersion version)
        {
            return new Item(mServerItem, mType, version);
        }
    }

    internal class WorkspaceData
    {
        public string mName;
        public string mOwner;
        public string mComputer;
        public string mComment;
        public bool mIsLocal;
        public WorkingFolder[] mFolders;
        public WorkspacePermissionProfile mProfile;
        /// <summary>
        /// The changeset of the version the workspace has, by committed server path.
        /// </summary>
        public Dictionary<string, int> mVersions = new Dictionary<string, int>();
        public List<PendingChange> mPendingChanges = new List<PendingChange>();
        public List<Conflict> mConflicts = new List<Conflict>();
    }

    internal class ServerState
    {
        private static Dictionary<string, ServerState> mServers = new Dictionary<string, ServerState>();

        public SortedDictionary<string, ItemRecord> mItems = new SortedDictionary<string, ItemRecord>(StringComparer.Ordinal);
        public List<Changeset> mChangesets = new List<Changeset>();
        public List<WorkspaceData> mWorkspaces = new List<WorkspaceData>();
        public bool mCanceled;

        public static ServerState forUri(Uri uri)
        {
            lock (mServers)
            {
                ServerState state;
                if (mServers.TryGetValue(uri.AbsoluteUri, out state) == false)
                {
                    state = new ServerState();
                    mServers.Add(uri.AbsoluteUri, state);
                }
                return state;
            }
        }

        public ItemRecord find(string serverItem)
        {
            ItemRecord record;
            mItems.TryGetValue(serverItem, out record);
            return record;
        }

        /// <summary>
        /// True when the path holds an item whose newest version is not deleted.
        /// </summary>
        public bool isLive(string serverItem)
        {
            ItemRecord record = find(serverItem);
            return record != null && record.latest().mDeleted == false;
        }

        /// <summary>
        /// Adds a version to the item at the path, making the item when it is new, and records the
        /// change in the changeset.
        /// </summary>
        public void addVersion(Changeset changeset, string serverItem, ItemType type, byte[] content, bool deleted, ChangeType changeType)
        {
            ItemRecord record = find(serverItem);
            if (record == null)
            {
                record = new ItemRecord();
                record.mServerItem = serverItem;
                record.mType = type;
                mItems.Add(serverItem, record);
            }
            ItemVersion version = new ItemVersion();
            version.mChangesetId = mChangesets.Count + 1;
            version.mContent = content;
            version.mDeleted = deleted;
            record.mVersions.Add(version);
            changeset.mChanges.Add(new Change(record.toItem(version), changeType));
        }

        /// <summary>
        /// Gives every folder above the item that is not on the server yet its own Add.
        /// </summary>
        public void addParentFolders(Changeset changeset, string serverItem)
        {
            int slash = serverItem.LastIndexOf('/');
            if (slash > 1)
            {
                string parent = serverItem.Substring(0, slash);
                addParentFolders(changeset, parent);
                if (isLive(parent) == false)
                {
                    addVersion(changeset, parent, ItemType.Folder, null, false, ChangeType.Add);
                }
            }
        }

        /// <summary>
        /// The owner of the workspace holding a lock on the committed path, or null.
        /// </summary>
        public string lockOwner(string serverItem, WorkspaceData except)
        {
            foreach (WorkspaceData workspace in mWorkspaces)
            {
                foreach (PendingChange pendingChange in workspace.mPendingChanges)
                {
                    if (workspace != except && pendingChange.SourceServerItem == serverItem && pendingChange.IsLock == true)
                    {
                        return workspace.mOwner;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Path matching by recursion: None the path itself, OneLevel and its children, Full and
        /// everything beneath it.
        /// </summary>
        public static bool matches(string serverItem, string spec, RecursionType recursion)
        {
            string folder = spec.TrimEnd('/');
            if (serverItem == folder)
            {
                return true;
            }
            if (recursion == RecursionType.None || serverItem.StartsWith(folder + "/", StringComparison.Ordinal) == false)
            {
                return false;
            }
            return recursion == RecursionType.Full || serverItem.IndexOf('/', folder.Length + 1) < 0;
        }
    }
}
