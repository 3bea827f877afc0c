// Stand-in for the Team Foundation version-control client: the server object. Each one is a new
// view of the shared ServerState of its URL and fires the events of the workspaces it hands out.
// See ../../README.md.
using System;
using System.Collections.Generic;

namespace Microsoft.TeamFoundation.VersionControl.Client
{
    public class VersionControlServer
    {
        internal ServerState mState;

        internal VersionControlServer(ServerState state)
        {
            mState = state;
        }

        public event GettingEventHandler Getting;
        public event PendingChangeEventHandler UndonePendingChange;
        public event ResolvedConflictEventHandler ResolvedConflict;

        public string AuthorizedUser
        {
            get { return Environment.UserName; }
        }

        /// <summary>
        /// Set by a cancel; a running Get sees it before its next item, clears it and stops.
        /// </summary>
        public bool Canceled
        {
            get { return mState.mCanceled; }
            set { mState.mCanceled = value; }
        }

        public Workspace CreateWorkspace(string name, string owner, string comment, WorkingFolder[] folders, string computer, WorkspacePermissionProfile permissionProfile, bool isLocal)
        {
            foreach (WorkspaceData existing in mState.mWorkspaces)
            {
                if (existing.mName == name && existing.mOwner == owner)
                {
                    throw new InvalidOperationException("The workspace " + name + ";" + owner + " already exists.");
                }
            }
            WorkspaceData data = new WorkspaceData();
            data.mName = name;
            data.mOwner = owner;
            data.mComment = comment;
            data.mFolders = folders;
            data.mComputer = string.IsNullOrEmpty(computer) == true ? Environment.MachineName : computer;
            data.mProfile = permissionProfile;
            data.mIsLocal = isLocal;
            mState.mWorkspaces.Add(data);
            return new Workspace(this, data);
        }

        /// <summary>
        /// A null or empty name matches every workspace of that owner on that computer.
        /// </summary>
        public Workspace[] QueryWorkspaces(string name, string owner, string computer)
        {
            List<Workspace> found = new List<Workspace>();
            foreach (WorkspaceData data in mState.mWorkspaces)
            {
                if ((string.IsNullOrEmpty(name) == true || data.mName == name) && data.mOwner == owner && data.mComputer == computer)
                {
                    found.Add(new Workspace(this, data));
                }
            }
            return found.ToArray();
        }

        public Workspace GetWorkspace(WorkspaceInfo workspaceInfo)
        {
            return new Workspace(this, workspaceInfo.mData);
        }

        /// <summary>
        /// Each spec is read through the workspace of this machine that maps its local path.
        /// </summary>
        public ExtendedItem[][] GetExtendedItems(ItemSpec[] itemSpecs, DeletedState deletedState, ItemType itemType)
        {
            ExtendedItem[][] result = new ExtendedItem[itemSpecs.Length][];
            for (int i = 0; i < itemSpecs.Length; ++i)
            {
                Workspace workspace = workspaceMapping(itemSpecs[i].mItem);
                result[i] = workspace == null ? new ExtendedItem[0] : workspace.GetExtendedItems(new ItemSpec[] { itemSpecs[i] }, deletedState, itemType)[0];
            }
            return result;
        }

        public Item GetItem(string path, VersionSpec versionSpec)
        {
            return GetItem(path, versionSpec, DeletedState.NonDeleted);
        }

        /// <summary>
        /// The item at the version the spec names. A local path is read through the spec's
        /// workspace, or else the workspace of this machine that maps it.
        /// </summary>
        public Item GetItem(string path, VersionSpec versionSpec, DeletedState deletedState)
        {
            string serverItem = path;
            if (path.StartsWith("$/") == false)
            {
                WorkspaceVersionSpec workspaceVersion = versionSpec as WorkspaceVersionSpec;
                Workspace workspace = workspaceVersion != null ? workspaceVersion.mWorkspace : workspaceMapping(path);
                serverItem = workspace == null ? null : workspace.committedItemFor(path);
            }
            ItemRecord record = serverItem == null ? null : mState.find(serverItem);
            ItemVersion version = record == null ? null : record.atChangeset(versionSpec.changesetFor(serverItem));
            if (version == null || (version.mDeleted == true && deletedState != DeletedState.Any))
            {
                throw new InvalidOperationException("No item " + path + " at the requested version.");
            }
            return record.toItem(version);
        }

        /// <summary>
        /// The newest non-deleted items at and under the server path, the folder itself included.
        /// </summary>
        public ItemSet GetItems(string path, RecursionType recursion)
        {
            List<Item> items = new List<Item>();
            foreach (ItemRecord record in mState.mItems.Values)
            {
                if (record.latest().mDeleted == false && ServerState.matches(record.mServerItem, path, recursion) == true)
                {
                    items.Add(record.toItem(record.latest()));
                }
            }
            return new ItemSet(items.ToArray());
        }

        /// <summary>
        /// The folders right under $/.
        /// </summary>
        public TeamProject[] GetAllTeamProjects(bool refresh)
        {
            List<TeamProject> projects = new List<TeamProject>();
            foreach (Item item in GetItems("$/", RecursionType.OneLevel).Items)
            {
                if (item.ItemType == ItemType.Folder)
                {
                    projects.Add(new TeamProject(item.ServerItem.Substring(2)));
                }
            }
            return projects.ToArray();
        }

        public void DownloadFile(string serverPath, int deletionId, VersionSpec versionSpec, string localFileName)
        {
            Item item = GetItem(serverPath, versionSpec);
            System.IO.File.WriteAllBytes(localFileName, item.mContent);
        }

        public Changeset GetChangeset(int changesetId, bool includeChanges, bool includeDownloadInfo, bool includeSourceRenames)
        {
            if (changesetId < 1 || changesetId > mState.mChangesets.Count)
            {
                throw new InvalidOperationException("Changeset " + changesetId + " does not exist.");
            }
            return mState.mChangesets[changesetId - 1];
        }

        /// <summary>
        /// The pending changes of every workspace, of any owner or computer, on the paths. A local
        /// path is read through the workspace of this machine that maps it.
        /// </summary>
        public PendingSet[] QueryPendingSets(string[] paths, RecursionType recursion, string queryWorkspaceName, string queryUserName)
        {
            List<string> serverItems = new List<string>();
            foreach (string path in paths)
            {
                Workspace workspace = path.StartsWith("$/") == true ? null : workspaceMapping(path);
                serverItems.Add(workspace == null ? path : workspace.serverItemFor(path));
            }
            List<PendingSet> pendingSets = new List<PendingSet>();
            foreach (WorkspaceData data in mState.mWorkspaces)
            {
                List<PendingChange> found = new List<PendingChange>();
                foreach (string serverItem in serverItems)
                {
                    foreach (PendingChange pendingChange in data.mPendingChanges)
                    {
                        if (ServerState.matches(pendingChange.ServerItem, serverItem, recursion) == true && found.Contains(pendingChange) == false)
                        {
                            found.Add(pendingChange);
                        }
                    }
                }
                if (found.Count > 0 && (queryWorkspaceName == null || queryWorkspaceName == data.mName) && (queryUserName == null || queryUserName == data.mOwner))
                {
                    pendingSets.Add(new PendingSet(data, found.ToArray()));
                }
            }
            return pendingSets.ToArray();
        }

        /// <summary>
        /// The workspace of this machine whose mappings hold the local path, or null.
        /// </summary>
        private Workspace workspaceMapping(string localPath)
        {
            foreach (WorkspaceData data in mState.mWorkspaces)
            {
                Workspace workspace = new Workspace(this, data);
                if (data.mComputer == Environment.MachineName && workspace.serverItemFor(localPath) != null)
                {
                    return workspace;
                }
            }
            return null;
        }

        internal void raiseGetting(GettingEventArgs e)
        {
            if (Getting != null)
            {
                Getting(this, e);
            }
        }

        internal void raiseUndonePendingChange(PendingChangeEventArgs e)
        {
            if (UndonePendingChange != null)
            {
                UndonePendingChange(this, e);
            }
        }

        internal void raiseResolvedConflict(ResolvedConflictEventArgs e)
        {
            if (ResolvedConflict != null)
            {
                ResolvedConflict(this, e);
            }
        }
    }
}
