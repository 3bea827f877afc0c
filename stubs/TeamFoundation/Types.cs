// Stand-in for the Team Foundation version-control client: the enums and small types that src/
// uses, with only the members it calls. See ../../README.md and ServerState.cs.
using System;
using System.Collections.Generic;

namespace Microsoft.TeamFoundation.VersionControl.Client
{
    /// <summary>
    /// The numbers are this stub's own. The library's ChangeType has more members and other values
    /// (its None is not 0), so values should be compared by name, never stored or passed as
    /// numbers.
    /// </summary>
    [Flags]
    public enum ChangeType
    {
        None = 0,
        Add = 1,
        Edit = 2,
        Delete = 4,
        Rename = 8,
        SourceRename = 16,
        Lock = 32
    }

    public enum RecursionType
    {
        None,
        OneLevel,
        Full
    }

    public enum LockLevel
    {
        None,
        Checkin,
        Unchanged
    }

    public enum DeletedState
    {
        NonDeleted,
        Any
    }

    public enum ItemType
    {
        File,
        Folder
    }

    public enum GetOptions
    {
        None,
        Preview
    }

    /// <summary>
    /// Undone is the status of an undo that touches no file: an undone add or lock.
    /// </summary>
    public enum OperationStatus
    {
        Getting,
        Replacing,
        Deleting,
        Conflict,
        Undone
    }

    public enum Resolution
    {
        None,
        AcceptYours,
        AcceptTheirs,
        OverwriteLocal
    }

    public enum PendingSetType
    {
        Workspace,
        Shelveset
    }

    public enum WorkingFolderType
    {
        Map,
        Cloak
    }

    [Flags]
    public enum WorkspacePermissions
    {
        Read = 1,
        Use = 2,
        CheckIn = 4
    }

    public class ItemSpec
    {
        internal string mItem;
        internal RecursionType mRecursion;

        public ItemSpec(string item, RecursionType recursion)
        {
            mItem = item;
            mRecursion = recursion;
        }
    }

    /// <summary>
    /// Each kind names the changeset whose version of an item it means.
    /// </summary>
    public abstract class VersionSpec
    {
        internal abstract int changesetFor(string serverItem);
    }

    public class LatestVersionSpec : VersionSpec
    {
        public static readonly LatestVersionSpec Instance = new LatestVersionSpec();

        internal override int changesetFor(string serverItem)
        {
            return int.MaxValue;
        }
    }

    public class ChangesetVersionSpec : VersionSpec
    {
        private int mChangesetId;

        public ChangesetVersionSpec(int changesetId)
        {
            mChangesetId = changesetId;
        }

        internal override int changesetFor(string serverItem)
        {
            return mChangesetId;
        }
    }

    /// <summary>
    /// The version the workspace has of an item; 0 when it has none.
    /// </summary>
    public class WorkspaceVersionSpec : VersionSpec
    {
        internal Workspace mWorkspace;

        public WorkspaceVersionSpec(Workspace workspace)
        {
            mWorkspace = workspace;
        }

        internal override int changesetFor(string serverItem)
        {
            return mWorkspace.versionOf(serverItem);
        }
    }

    public class WorkingFolder
    {
        public WorkingFolder(string serverItem, string localItem, WorkingFolderType type)
        {
            ServerItem = serverItem;
            LocalItem = localItem;
            IsCloaked = type == WorkingFolderType.Cloak;
        }

        public string ServerItem { get; private set; }
        public string LocalItem { get; private set; }
        public bool IsCloaked { get; private set; }
    }

    /// <summary>
    /// What a profile grants to users other than the workspace's owner.
    /// </summary>
    public class WorkspacePermissionProfile
    {
        /// <summary>
        /// The stub offers one built-in profile, which grants other users nothing. The library's
        /// BuiltInProfiles holds more than one profile.
        /// </summary>
        public static readonly WorkspacePermissionProfile[] BuiltInProfiles = new WorkspacePermissionProfile[] { new WorkspacePermissionProfile((WorkspacePermissions)0) };

        internal WorkspacePermissions mOthers;

        private WorkspacePermissionProfile(WorkspacePermissions others)
        {
            mOthers = others;
        }
    }

    public class WorkspaceInfo
    {
        internal WorkspaceData mData;

        internal WorkspaceInfo(WorkspaceData data)
        {
            mData = data;
        }
    }

    /// <summary>
    /// This machine's view of the workspaces on a server.
    /// </summary>
    public class Workstation
    {
        public static readonly Workstation Current = new Workstation();

        /// <summary>
        /// The stub finds the workspace by asking the server object for this machine's workspaces.
        /// The library reads this computer's local workspace cache instead.
        /// </summary>
        public WorkspaceInfo GetLocalWorkspaceInfo(VersionControlServer server, string workspaceName, string workspaceOwner)
        {
            foreach (Workspace workspace in server.QueryWorkspaces(workspaceName, workspaceOwner, Environment.MachineName))
            {
                if (workspace.Name == workspaceName)
                {
                    return new WorkspaceInfo(workspace.mData);
                }
            }
            return null;
        }
    }

    public class GetRequest
    {
        internal ItemSpec mItemSpec;
        internal VersionSpec mVersion;

        public GetRequest(string item, RecursionType recursionType, VersionSpec version)
        {
            mItemSpec = new ItemSpec(item, recursionType);
            mVersion = version;
        }
    }

    public class WorkspaceCheckInParameters
    {
        internal ItemSpec[] mItemSpecs;
        internal string mComment;

        public WorkspaceCheckInParameters(ItemSpec[] itemSpecs, string comment)
        {
            mItemSpecs = itemSpecs;
            mComment = comment;
        }
    }

    /// <summary>
    /// One file that Workspace.Get writes, replaces, removes or leaves in conflict.
    /// </summary>
    public interface ILocalUpdateOperation
    {
    }

    internal class LocalUpdateOperation : ILocalUpdateOperation
    {
    }

    public delegate void GetFilterCallback(Workspace workspace, ILocalUpdateOperation[] operations, object userData);

    public class Item
    {
        internal byte[] mContent;

        internal Item(string serverItem, ItemType itemType, ItemVersion version)
        {
            ServerItem = serverItem;
            ItemType = itemType;
            ChangesetId = version.mChangesetId;
            mContent = version.mContent;
            if (version.mDeleted == true)
            {
                DeletionId = version.mChangesetId;
            }
            if (mContent != null)
            {
                ContentLength = mContent.Length;
                HashValue = System.Security.Cryptography.MD5.HashData(mContent);
            }
        }

        public string ServerItem { get; private set; }
        public ItemType ItemType { get; private set; }
        public int ChangesetId { get; private set; }
        public long ContentLength { get; private set; }
        public byte[] HashValue { get; private set; }
        public int DeletionId { get; private set; }
    }

    public class ItemSet
    {
        internal ItemSet(Item[] items)
        {
            Items = items;
        }

        public Item[] Items { get; private set; }
    }

    public class TeamProject
    {
        internal TeamProject(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }
    }

    public class Change
    {
        internal Change(Item item, ChangeType changeType)
        {
            Item = item;
            ChangeType = changeType;
        }

        public Item Item { get; private set; }
        public ChangeType ChangeType { get; private set; }
    }

    public class Changeset
    {
        internal List<Change> mChanges = new List<Change>();

        public Change[] Changes
        {
            get { return mChanges.ToArray(); }
        }
    }

    /// <summary>
    /// An item as one workspace sees it. SourceServerItem is the committed path (for a pending add,
    /// the path it will have) and TargetServerItem the path in the workspace.
    /// </summary>
    public class ExtendedItem
    {
        public string SourceServerItem { get; internal set; }
        public string TargetServerItem { get; internal set; }
        public ChangeType ChangeType { get; internal set; }
        public int VersionLocal { get; internal set; }
        public int VersionLatest { get; internal set; }
        public string LocalItem { get; internal set; }
        public bool IsInWorkspace { get; internal set; }
        public string LockOwner { get; internal set; }
    }

    /// <summary>
    /// A pending change of one workspace on one item. A lock is the Lock flag; a change left with
    /// no flags is dropped by the workspace.
    /// </summary>
    public class PendingChange
    {
        internal PendingChange(string sourceServerItem, string localItem, ChangeType changeType)
        {
            SourceServerItem = sourceServerItem;
            ServerItem = sourceServerItem;
            LocalItem = localItem;
            ChangeType = changeType;
        }

        public string ServerItem { get; internal set; }
        public string SourceServerItem { get; internal set; }
        public string LocalItem { get; internal set; }
        public ChangeType ChangeType { get; internal set; }

        public LockLevel LockLevel
        {
            // Every lock is reported as Checkin. The library can also report a CheckOut lock
            // level, which this stub's LockLevel lacks.
            get { return IsLock == true ? LockLevel.Checkin : LockLevel.None; }
        }

        public bool IsDelete
        {
            get { return (ChangeType & ChangeType.Delete) != 0; }
        }

        public bool IsRename
        {
            get { return (ChangeType & ChangeType.Rename) != 0; }
        }

        public bool IsLock
        {
            get { return (ChangeType & ChangeType.Lock) != 0; }
        }
    }

    public class PendingSet
    {
        internal PendingSet(WorkspaceData workspace, PendingChange[] pendingChanges)
        {
            Name = workspace.mName;
            OwnerName = workspace.mOwner;
            Computer = workspace.mComputer;
            PendingChanges = pendingChanges;
        }

        public string Name { get; private set; }
        public string OwnerName { get; private set; }
        public string Computer { get; private set; }
        public PendingSetType Type
        {
            // This is always Workspace in the stub, since pending sets here come only from
            // workspaces. The library reports Shelveset for a shelveset's pending changes.
            get { return PendingSetType.Workspace; }
        }
        public PendingChange[] PendingChanges { get; private set; }
    }

    /// <summary>
    /// A file that a Get could not update because of the workspace's own change or local file.
    /// </summary>
    public class Conflict
    {
        internal string mServerItem;

        internal Conflict(string serverItem, string workspaceItem, string localItem, int baseVersion, ChangeType yourChangeType)
        {
            mServerItem = serverItem;
            YourServerItemSource = workspaceItem;
            TargetLocalItem = localItem;
            SourceLocalItem = localItem;
            BaseVersion = baseVersion;
            YourChangeType = yourChangeType;
        }

        public int BaseVersion { get; private set; }
        public string TargetLocalItem { get; private set; }
        public string SourceLocalItem { get; private set; }
        public ChangeType YourChangeType { get; private set; }
        public string YourServerItemSource { get; private set; }
        public Resolution Resolution { get; set; }
        public bool IsResolved { get; internal set; }
    }

    public class GettingEventArgs : EventArgs
    {
        internal GettingEventArgs(OperationStatus status, string targetLocalItem, string sourceLocalItem)
        {
            Status = status;
            TargetLocalItem = targetLocalItem;
            SourceLocalItem = sourceLocalItem;
        }

        public OperationStatus Status { get; private set; }
        public string TargetLocalItem { get; private set; }
        public string SourceLocalItem { get; private set; }
    }

    public class PendingChangeEventArgs : EventArgs
    {
        internal PendingChangeEventArgs(PendingChange pendingChange, OperationStatus status, bool diskUpdateAttempted)
        {
            PendingChange = pendingChange;
            Status = status;
            DiskUpdateAttempted = diskUpdateAttempted;
        }

        public PendingChange PendingChange { get; private set; }
        public OperationStatus Status { get; private set; }
        public bool DiskUpdateAttempted { get; private set; }
    }

    public class ResolvedConflictEventArgs : EventArgs
    {
        internal ResolvedConflictEventArgs(Conflict conflict)
        {
            Conflict = conflict;
        }

        public Conflict Conflict { get; private set; }
    }

    public delegate void GettingEventHandler(object sender, GettingEventArgs e);
    public delegate void PendingChangeEventHandler(object sender, PendingChangeEventArgs e);
    public delegate void ResolvedConflictEventHandler(object sender, ResolvedConflictEventArgs e);
}
