// Stand-in for the Team Foundation version-control client: a workspace, a view of one
// WorkspaceData of the in-memory server that reads and writes the real local files it maps.
// See ../../README.md.
using System;
using System.Collections.Generic;

namespace Microsoft.TeamFoundation.VersionControl.Client
{
    /// <summary>
    /// One item as this workspace sees it: a committed item, a pending add, or both.
    /// </summary>
    internal class ItemView
    {
        public string mServerItem;
        public string mWorkspaceItem;
        public string mLocalItem;
        public ItemRecord mRecord;
        public PendingChange mPendingChange;
    }

    public class Workspace
    {
        internal VersionControlServer mServer;
        internal WorkspaceData mData;

        internal Workspace(VersionControlServer server, WorkspaceData data)
        {
            mServer = server;
            mData = data;
        }

        public string Name
        {
            get { return mData.mName; }
        }

        public string OwnerName
        {
            get { return mData.mOwner; }
        }

        public string Computer
        {
            get { return mData.mComputer; }
        }

        public string Comment
        {
            get { return mData.mComment; }
        }

        public bool IsLocal
        {
            get { return mData.mIsLocal; }
        }

        public WorkingFolder[] Folders
        {
            get { return mData.mFolders; }
        }

        public VersionControlServer VersionControlServer
        {
            get { return mServer; }
        }

        public bool HasWorkspacePermission(WorkspacePermissions permissions)
        {
            return mData.mOwner == mServer.AuthorizedUser || (mData.mProfile.mOthers & permissions) == permissions;
        }

        public bool IsLocalPathMapped(string localPath)
        {
            return serverItemFor(localPath) != null;
        }

        public string TryGetServerItemForLocalItem(string localPath)
        {
            return serverItemFor(localPath);
        }

        public string TryGetLocalItemForServerItem(string serverItem)
        {
            return localItemFor(serverItem);
        }

        public string GetLocalItemForServerItem(string serverItem, bool throwIfUnmapped)
        {
            string localItem = localItemFor(serverItem);
            if (localItem == null && throwIfUnmapped == true)
            {
                throw new InvalidOperationException(serverItem + " is not mapped in workspace " + mData.mName + ".");
            }
            return localItem;
        }

        /// <summary>
        /// One array per spec: the items whose path in this workspace matches it.
        /// </summary>
        public ExtendedItem[][] GetExtendedItems(ItemSpec[] itemSpecs, DeletedState deletedState, ItemType itemType)
        {
            ExtendedItem[][] result = new ExtendedItem[itemSpecs.Length][];
            for (int i = 0; i < itemSpecs.Length; ++i)
            {
                List<ExtendedItem> items = new List<ExtendedItem>();
                foreach (ItemView view in match(itemSpecs[i], itemType, deletedState))
                {
                    ExtendedItem item = new ExtendedItem();
                    item.SourceServerItem = view.mServerItem;
                    item.TargetServerItem = view.mWorkspaceItem;
                    item.ChangeType = view.mPendingChange == null ? ChangeType.None : view.mPendingChange.ChangeType;
                    item.VersionLocal = versionOf(view.mServerItem);
                    item.VersionLatest = view.mRecord == null ? 0 : view.mRecord.latest().mChangesetId;
                    item.LocalItem = view.mLocalItem;
                    item.IsInWorkspace = item.VersionLocal != 0 || view.mPendingChange != null;
                    item.LockOwner = mServer.mState.lockOwner(view.mServerItem, null);
                    items.Add(item);
                }
                result[i] = items.ToArray();
            }
            return result;
        }

        /// <summary>
        /// Pends an add for each existing local file that is mapped and not on the server.
        /// </summary>
        public int PendAdd(string[] items)
        {
            int count = 0;
            foreach (string item in items)
            {
                string serverItem = serverItemFor(item);
                if (serverItem != null && System.IO.File.Exists(item) == true && mServer.mState.isLive(serverItem) == false &&
                    match(new ItemSpec(item, RecursionType.None), ItemType.File, DeletedState.NonDeleted).Count == 0)
                {
                    mData.mPendingChanges.Add(new PendingChange(serverItem, localItemFor(serverItem), ChangeType.Add));
                    ++count;
                }
            }
            return count;
        }

        public int PendEdit(string item)
        {
            return PendEdit(new string[] { item }, RecursionType.None);
        }

        /// <summary>
        /// Pends an edit on each committed file that the workspace has and does not add or delete.
        /// </summary>
        public int PendEdit(string[] items, RecursionType recursion)
        {
            int count = 0;
            foreach (string item in items)
            {
                foreach (ItemView view in match(new ItemSpec(item, recursion), ItemType.File, DeletedState.NonDeleted))
                {
                    if (versionOf(view.mServerItem) != 0 && (view.mPendingChange == null || (view.mPendingChange.ChangeType & (ChangeType.Add | ChangeType.Delete)) == 0))
                    {
                        pendingChangeOf(view).ChangeType |= ChangeType.Edit;
                        ++count;
                    }
                }
            }
            return count;
        }

        public int PendDelete(string[] items)
        {
            return PendDelete(items, RecursionType.None);
        }

        /// <summary>
        /// Pends a delete on each committed file that the workspace has and does not add, in place
        /// of its edit or rename, keeping its lock, and removes the local file.
        /// </summary>
        public int PendDelete(string[] items, RecursionType recursion)
        {
            int count = 0;
            foreach (string item in items)
            {
                foreach (ItemView view in match(new ItemSpec(item, recursion), ItemType.File, DeletedState.NonDeleted))
                {
                    if (versionOf(view.mServerItem) != 0 && (view.mPendingChange == null || (view.mPendingChange.ChangeType & ChangeType.Add) == 0))
                    {
                        PendingChange pendingChange = pendingChangeOf(view);
                        System.IO.File.Delete(pendingChange.LocalItem);
                        pendingChange.ServerItem = pendingChange.SourceServerItem;
                        pendingChange.LocalItem = localItemFor(pendingChange.ServerItem);
                        pendingChange.ChangeType = ChangeType.Delete | (pendingChange.ChangeType & ChangeType.Lock);
                        ++count;
                    }
                }
            }
            return count;
        }

        /// <summary>
        /// Pends a rename of a committed file that the workspace has; renaming it back to its
        /// committed path drops the rename. With refuseTakenTarget, a new path that holds an item
        /// is refused.
        /// </summary>
        public int PendRename(string oldPath, string newPath, LockLevel lockLevel, bool updateDisk, bool refuseTakenTarget)
        {
            string target = serverItemFor(newPath);
            List<ItemView> views = match(new ItemSpec(oldPath, RecursionType.None), ItemType.File, DeletedState.NonDeleted);
            if (target == null || views.Count != 1 || versionOf(views[0].mServerItem) == 0 ||
                (views[0].mPendingChange != null && (views[0].mPendingChange.ChangeType & (ChangeType.Add | ChangeType.Delete)) != 0) ||
                (refuseTakenTarget == true && target != views[0].mServerItem && (mServer.mState.isLive(target) == true || match(new ItemSpec(target, RecursionType.None), ItemType.File, DeletedState.NonDeleted).Count > 0)))
            {
                return 0;
            }
            PendingChange pendingChange = pendingChangeOf(views[0]);
            string localItem = localItemFor(target);
            if (updateDisk == true && System.IO.File.Exists(pendingChange.LocalItem) == true)
            {
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(localItem));
                System.IO.File.Move(pendingChange.LocalItem, localItem);
            }
            pendingChange.ServerItem = target;
            pendingChange.LocalItem = localItem;
            pendingChange.ChangeType = target == pendingChange.SourceServerItem ? pendingChange.ChangeType & ~ChangeType.Rename : pendingChange.ChangeType | ChangeType.Rename;
            setLock(views[0], lockLevel);
            return 1;
        }

        public int SetLock(string item, LockLevel lockLevel)
        {
            return SetLock(new string[] { item }, lockLevel);
        }

        /// <summary>
        /// Locks or unlocks each item that is on the server or pended for add here. An item locked
        /// in another workspace can't be locked.
        /// </summary>
        public int SetLock(string[] items, LockLevel lockLevel)
        {
            int count = 0;
            foreach (string item in items)
            {
                foreach (ItemView view in match(new ItemSpec(item, RecursionType.None), ItemType.File, DeletedState.NonDeleted))
                {
                    if (setLock(view, lockLevel) == true)
                    {
                        ++count;
                    }
                }
            }
            return count;
        }

        public void Undo(string[] items)
        {
            Undo(items, true);
        }

        public void Undo(string[] items, bool updateDisk)
        {
            Undo(itemSpecsOf(items), updateDisk);
        }

        /// <summary>
        /// Drops the pending changes on the specs. An undone edit, delete or rename is Replacing or
        /// Getting, and with updateDisk its local file is put back as the workspace version; an
        /// undone add or lock leaves the disk alone.
        /// </summary>
        public void Undo(ItemSpec[] itemSpecs, bool updateDisk)
        {
            PendingChange[] pendingChanges = GetPendingChanges(itemSpecs);
            foreach (PendingChange pendingChange in pendingChanges)
            {
                mData.mPendingChanges.Remove(pendingChange);
                OperationStatus status = OperationStatus.Undone;
                if ((pendingChange.ChangeType & ChangeType.Add) == 0 && (pendingChange.ChangeType & (ChangeType.Edit | ChangeType.Delete | ChangeType.Rename)) != 0)
                {
                    status = (pendingChange.ChangeType & (ChangeType.Delete | ChangeType.Rename)) != 0 ? OperationStatus.Getting : OperationStatus.Replacing;
                    if (updateDisk == true)
                    {
                        System.IO.File.Delete(pendingChange.LocalItem);
                        string serverItem = pendingChange.SourceServerItem;
                        putVersion(serverItem, localItemFor(serverItem), mServer.mState.find(serverItem).atChangeset(versionOf(serverItem)));
                    }
                }
                mServer.raiseUndonePendingChange(new PendingChangeEventArgs(pendingChange, status, updateDisk == true && status != OperationStatus.Undone));
            }
        }

        public PendingChange[] GetPendingChanges(string[] items)
        {
            return GetPendingChanges(itemSpecsOf(items));
        }

        public PendingChange[] GetPendingChanges(ItemSpec[] itemSpecs)
        {
            List<PendingChange> pendingChanges = new List<PendingChange>();
            foreach (ItemSpec itemSpec in itemSpecs)
            {
                foreach (ItemView view in match(itemSpec, ItemType.File, DeletedState.Any))
                {
                    if (view.mPendingChange != null && pendingChanges.Contains(view.mPendingChange) == false)
                    {
                        pendingChanges.Add(view.mPendingChange);
                    }
                }
            }
            return pendingChanges.ToArray();
        }

        public IEnumerable<PendingChange> GetPendingChangesEnumerable(ItemSpec[] itemSpecs)
        {
            return GetPendingChanges(itemSpecs);
        }

        /// <summary>
        /// Checks the pending changes on the specs in as one changeset, reading file content from
        /// the local files, and releases their locks. Throws, checking nothing in, while one of them
        /// has a conflict or is based on an older version than the newest.
        /// </summary>
        public void CheckIn(WorkspaceCheckInParameters checkInParameters)
        {
            ServerState state = mServer.mState;
            PendingChange[] pendingChanges = GetPendingChanges(checkInParameters.mItemSpecs);
            foreach (PendingChange pendingChange in pendingChanges)
            {
                ItemRecord record = state.find(pendingChange.SourceServerItem);
                bool outdated = (pendingChange.ChangeType & ChangeType.Add) != 0 ? state.isLive(pendingChange.SourceServerItem) :
                    record != null && (pendingChange.ChangeType & ~ChangeType.Lock) != ChangeType.None && versionOf(pendingChange.SourceServerItem) != record.latest().mChangesetId;
                if (outdated == true || findConflict(pendingChange.SourceServerItem) != null)
                {
                    throw new InvalidOperationException("Get the newest version of " + pendingChange.ServerItem + " and resolve its conflicts before checking it in.");
                }
            }

            Changeset changeset = new Changeset();
            foreach (PendingChange pendingChange in pendingChanges)
            {
                mData.mPendingChanges.Remove(pendingChange);
                ChangeType changeType = pendingChange.ChangeType & ~ChangeType.Lock;
                string sourceItem = pendingChange.SourceServerItem;
                if (pendingChange.IsDelete == true || pendingChange.IsRename == true)
                {
                    state.addVersion(changeset, sourceItem, ItemType.File, null, true, pendingChange.IsDelete == true ? ChangeType.Delete : ChangeType.SourceRename);
                    mData.mVersions.Remove(sourceItem);
                }
                if (changeType != ChangeType.None && pendingChange.IsDelete == false)
                {
                    state.addParentFolders(changeset, pendingChange.ServerItem);
                    state.addVersion(changeset, pendingChange.ServerItem, ItemType.File, System.IO.File.ReadAllBytes(pendingChange.LocalItem), false, changeType);
                    mData.mVersions[pendingChange.ServerItem] = state.mChangesets.Count + 1;
                }
            }
            if (changeset.mChanges.Count > 0)
            {
                state.mChangesets.Add(changeset);
            }
        }

        /// <summary>
        /// Brings each file of the requests to the requested version, with one Getting event and
        /// one operation handed to the callback per file. A file with a pending change based on an
        /// older version, or a local file in the way of a new one, becomes a conflict and is left
        /// alone. With Preview nothing changes. A cancel stops it before the next file.
        /// </summary>
        public void Get(GetRequest[] requests, GetOptions options, GetFilterCallback filterCallback, object userData)
        {
            foreach (GetRequest request in requests)
            {
                foreach (ItemView view in match(request.mItemSpec, ItemType.File, DeletedState.Any))
                {
                    if (mServer.mState.mCanceled == true)
                    {
                        mServer.mState.mCanceled = false;
                        throw new OperationCanceledException("The get was canceled.");
                    }
                    int version = versionOf(view.mServerItem);
                    ItemVersion target = view.mRecord == null ? null : view.mRecord.atChangeset(request.mVersion.changesetFor(view.mServerItem));
                    if (target == null || target.mChangesetId == version || (target.mDeleted == true && version == 0))
                    {
                        continue;
                    }
                    ChangeType yourChange = view.mPendingChange == null ? ChangeType.None : view.mPendingChange.ChangeType & ~ChangeType.Lock;
                    OperationStatus status = target.mDeleted == true ? OperationStatus.Deleting : (version == 0 ? OperationStatus.Getting : OperationStatus.Replacing);
                    if (yourChange != ChangeType.None || (version == 0 && System.IO.File.Exists(view.mLocalItem) == true))
                    {
                        status = OperationStatus.Conflict;
                    }
                    filterCallback(this, new ILocalUpdateOperation[] { new LocalUpdateOperation() }, userData);
                    if (options != GetOptions.Preview && status != OperationStatus.Conflict)
                    {
                        putVersion(view.mServerItem, view.mLocalItem, target);
                    }
                    else if (options != GetOptions.Preview && findConflict(view.mServerItem) == null)
                    {
                        mData.mConflicts.Add(new Conflict(view.mServerItem, view.mWorkspaceItem, view.mLocalItem, version, yourChange));
                    }
                    mServer.raiseGetting(new GettingEventArgs(status, status == OperationStatus.Deleting ? null : view.mLocalItem, view.mLocalItem));
                }
            }
        }

        public Conflict[] QueryConflicts(string[] paths, bool recursive)
        {
            List<Conflict> conflicts = new List<Conflict>();
            foreach (string path in paths)
            {
                string serverItem = serverItemFor(path);
                foreach (Conflict conflict in mData.mConflicts)
                {
                    if (serverItem != null && ServerState.matches(conflict.YourServerItemSource, serverItem, recursive == true ? RecursionType.Full : RecursionType.None) == true && conflicts.Contains(conflict) == false)
                    {
                        conflicts.Add(conflict);
                    }
                }
            }
            return conflicts.ToArray();
        }

        /// <summary>
        /// AcceptYours keeps the local file and pending change and takes the newest version as
        /// their base; AcceptTheirs puts the newest version in place of both; OverwriteLocal puts
        /// it in place of the local file.
        /// </summary>
        public void ResolveConflict(Conflict conflict)
        {
            if (conflict.Resolution == Resolution.None)
            {
                return;
            }
            ItemVersion latest = mServer.mState.find(conflict.mServerItem).latest();
            if (conflict.Resolution == Resolution.AcceptYours)
            {
                mData.mVersions[conflict.mServerItem] = latest.mChangesetId;
            }
            else
            {
                if (conflict.Resolution == Resolution.AcceptTheirs)
                {
                    mData.mPendingChanges.Remove(findPendingChange(conflict.mServerItem));
                }
                putVersion(conflict.mServerItem, conflict.TargetLocalItem, latest);
            }
            conflict.IsResolved = true;
            mData.mConflicts.Remove(conflict);
            mServer.raiseResolvedConflict(new ResolvedConflictEventArgs(conflict));
        }

        /// <summary>
        /// The path in this workspace of a local or server path, or null when it is not mapped or
        /// falls under a cloak. A server path is taken as it is.
        /// </summary>
        internal string serverItemFor(string path)
        {
            if (path.StartsWith("$/") == true)
            {
                return path;
            }
            string localItem = fullLocalPath(path);
            string found = null;
            int length = -1;
            foreach (WorkingFolder folder in mData.mFolders)
            {
                string localFolder = folder.IsCloaked == true ? null : fullLocalPath(folder.LocalItem);
                if (localFolder != null && localFolder.Length > length &&
                    (localItem == localFolder || localItem.StartsWith(localFolder + System.IO.Path.DirectorySeparatorChar, StringComparison.Ordinal) == true))
                {
                    found = folder.ServerItem.TrimEnd('/') + localItem.Substring(localFolder.Length).Replace(System.IO.Path.DirectorySeparatorChar, '/');
                    length = localFolder.Length;
                }
            }
            return found == null || isCloaked(found) == true ? null : found;
        }

        /// <summary>
        /// The local path of a server path through the longest mapping that holds it, or null.
        /// </summary>
        internal string localItemFor(string serverItem)
        {
            string found = null;
            int length = -1;
            foreach (WorkingFolder folder in mData.mFolders)
            {
                string serverFolder = folder.ServerItem.TrimEnd('/');
                if (folder.IsCloaked == false && serverFolder.Length > length && ServerState.matches(serverItem, serverFolder, RecursionType.Full) == true)
                {
                    found = fullLocalPath(folder.LocalItem) + serverItem.Substring(serverFolder.Length).Replace('/', System.IO.Path.DirectorySeparatorChar);
                    length = serverFolder.Length;
                }
            }
            return found == null || isCloaked(serverItem) == true ? null : found;
        }

        /// <summary>
        /// The committed server path of the item at a local or server path in this workspace.
        /// </summary>
        internal string committedItemFor(string path)
        {
            List<ItemView> views = match(new ItemSpec(path, RecursionType.None), ItemType.File, DeletedState.Any);
            return views.Count == 0 ? null : views[0].mServerItem;
        }

        internal int versionOf(string serverItem)
        {
            int version;
            mData.mVersions.TryGetValue(serverItem, out version);
            return version;
        }

        private bool isCloaked(string serverItem)
        {
            foreach (WorkingFolder folder in mData.mFolders)
            {
                if (folder.IsCloaked == true && ServerState.matches(serverItem, folder.ServerItem, RecursionType.Full) == true)
                {
                    return true;
                }
            }
            return false;
        }

        private static ItemSpec[] itemSpecsOf(string[] items)
        {
            ItemSpec[] itemSpecs = new ItemSpec[items.Length];
            for (int i = 0; i < items.Length; ++i)
            {
                itemSpecs[i] = new ItemSpec(items[i], RecursionType.None);
            }
            return itemSpecs;
        }

        private static string fullLocalPath(string path)
        {
            return System.IO.Path.GetFullPath(path).TrimEnd(System.IO.Path.DirectorySeparatorChar);
        }

        private PendingChange findPendingChange(string serverItem)
        {
            foreach (PendingChange pendingChange in mData.mPendingChanges)
            {
                if (pendingChange.SourceServerItem == serverItem)
                {
                    return pendingChange;
                }
            }
            return null;
        }

        /// <summary>
        /// The view's pending change, made with no flags when it has none.
        /// </summary>
        private PendingChange pendingChangeOf(ItemView view)
        {
            if (view.mPendingChange == null)
            {
                view.mPendingChange = new PendingChange(view.mServerItem, view.mLocalItem, ChangeType.None);
                mData.mPendingChanges.Add(view.mPendingChange);
            }
            return view.mPendingChange;
        }

        /// <summary>
        /// Sets the view's lock level; false when another workspace holds the lock.
        /// </summary>
        private bool setLock(ItemView view, LockLevel lockLevel)
        {
            if (lockLevel == LockLevel.Checkin)
            {
                if (mServer.mState.lockOwner(view.mServerItem, mData) != null)
                {
                    return false;
                }
                pendingChangeOf(view).ChangeType |= ChangeType.Lock;
            }
            else if (lockLevel == LockLevel.None && view.mPendingChange != null)
            {
                view.mPendingChange.ChangeType &= ~ChangeType.Lock;
            }
            if (view.mPendingChange != null && view.mPendingChange.ChangeType == ChangeType.None)
            {
                mData.mPendingChanges.Remove(view.mPendingChange);
            }
            return true;
        }

        /// <summary>
        /// Makes the local file and the workspace's version those of the item's version.
        /// </summary>
        private void putVersion(string serverItem, string localItem, ItemVersion version)
        {
            if (version.mDeleted == true)
            {
                System.IO.File.Delete(localItem);
                mData.mVersions.Remove(serverItem);
            }
            else
            {
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(localItem));
                System.IO.File.WriteAllBytes(localItem, version.mContent);
                mData.mVersions[serverItem] = version.mChangesetId;
            }
        }

        private Conflict findConflict(string serverItem)
        {
            foreach (Conflict conflict in mData.mConflicts)
            {
                if (conflict.mServerItem == serverItem)
                {
                    return conflict;
                }
            }
            return null;
        }

        /// <summary>
        /// The mapped items of this workspace of one type whose workspace path matches the spec,
        /// in path order. A deleted item is left out unless deletedState is Any or it has a
        /// pending change here.
        /// </summary>
        private List<ItemView> match(ItemSpec itemSpec, ItemType itemType, DeletedState deletedState)
        {
            List<ItemView> views = new List<ItemView>();
            string serverItem = serverItemFor(itemSpec.mItem);
            if (serverItem == null)
            {
                return views;
            }
            foreach (PendingChange pendingChange in mData.mPendingChanges)
            {
                addView(views, pendingChange.SourceServerItem, pendingChange);
            }
            foreach (string committedItem in mServer.mState.mItems.Keys)
            {
                if (findPendingChange(committedItem) == null)
                {
                    addView(views, committedItem, null);
                }
            }
            views.RemoveAll(delegate (ItemView view)
            {
                ItemType viewType = view.mRecord == null ? ItemType.File : view.mRecord.mType;
                bool deleted = view.mRecord != null && view.mRecord.latest().mDeleted == true && view.mPendingChange == null;
                return viewType != itemType || view.mLocalItem == null || (deleted == true && deletedState != DeletedState.Any) ||
                    ServerState.matches(view.mWorkspaceItem, serverItem, itemSpec.mRecursion) == false;
            });
            views.Sort(delegate (ItemView first, ItemView second) { return string.CompareOrdinal(first.mWorkspaceItem, second.mWorkspaceItem); });
            return views;
        }

        private void addView(List<ItemView> views, string serverItem, PendingChange pendingChange)
        {
            ItemView view = new ItemView();
            view.mServerItem = serverItem;
            view.mWorkspaceItem = pendingChange == null ? serverItem : pendingChange.ServerItem;
            view.mLocalItem = localItemFor(view.mWorkspaceItem);
            view.mRecord = mServer.mState.find(serverItem);
            view.mPendingChange = pendingChange;
            views.Add(view);
        }
    }
}
