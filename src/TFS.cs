/*
 * Exposes Team Foundation version control operations to COM callers. Each public method connects
 * using a server URL and a workspace name, then pends or applies adds, edits, deletes, renames,
 * gets, undos, check-ins, locks or conflict resolutions, and reports the resulting file state.
 * Results leave as enumerators over unmanaged pointers, holding either SourceControlFileStat
 * structures or ANSI path strings. The getSourceControlFileStat overloads build those structures
 * from extended items, moves, conflicts, head changesets and other workspaces' pending sets.
 * getFiles, undo and resolveConflicts fill member lists through server event handlers, and
 * cancelCurrentOperation sets the Canceled flag on the server object stored by
 * getVersionControlServerAndWorkspace.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Microsoft.TeamFoundation.Client;
using Microsoft.TeamFoundation.VersionControl.Client;

namespace tfsclient
{
    /// <summary>
    /// Exposed to COM under a fixed class GUID. Every public method reports through out parameters,
    /// and each public body wraps its work in a catch for Exception that writes the message into
    /// errorMessage.
    /// </summary>
    [Guid("EF1C2DCD-3E31-4B72-A716-6D5949E72A39")]
    [ComVisible(true)]
    public class TFS : ITFSInterface
    {
        /// <summary>
        /// These four lists hold paths reported by vcServer_Getting during getFiles, split by
        /// operation status. Getting goes to mFilesAdded, Replacing to mFilesUpdated, Deleting to
        /// mFilesDeleted, and any other status to mFilesUnhandled. getFiles clears all four first,
        /// so they only describe the latest call on this instance.
        /// </summary>
        private List<string> mFilesAdded = new List<string>();
        private List<string> mFilesUpdated = new List<string>();
        private List<string> mFilesDeleted = new List<string>();
        private List<string> mFilesUnhandled = new List<string>();
        /// <summary>
        /// Holds target paths of conflicts that vcServer_ResolvedConflict saw resolved. It is
        /// cleared at the start of each resolveConflicts call and turned into ANSI strings in that
        /// method's finally block.
        /// </summary>
        private List<string> mFilesConflictResolved = new List<string>();
        /// <summary>
        /// Filled by vcServer_UndonePendingChange during undo, split on whether a disk update was
        /// attempted for the file. Both lists are cleared at the start of each undo call.
        /// </summary>
        private List<string> mPendingChangesUndoneWithDiskUpdate = new List<string>();
        private List<string> mPendingChangesUndoneWithNoDiskUpdate = new List<string>();
        /// <summary>
        /// The server object of the latest workspace operation per server URL, whose Canceled flag
        /// that operation reads. Set by getVersionControlServerAndWorkspace.
        /// </summary>
        private Dictionary<string, VersionControlServer> mVersionControlServers = new Dictionary<string, VersionControlServer>();

        /// <summary>
        /// Public parameterless constructor so COM clients can create the object. All state is the
        /// member lists and the dictionary initialised above.
        /// </summary>
        public TFS() { }

        /// <summary>
        /// Pends adds for the given local paths and returns the status of those same paths. The
        /// status lookup is non-recursive and only yields records for items that GetExtendedItems
        /// returns, so a path that did not become a pending add may produce no record at all.
        /// </summary>
        public void addFiles(string fullServerURL, string workspaceName, string[] items, out IEnumerator array, out string errorMessage)
        {
            errorMessage = "";
            ArrayList tfsSourceControlFileStatArray = new ArrayList();

            try
            {
                // Queries the server for the named workspace. If none is found it throws, ending
                // in the catch with an empty result.
                Workspace workspace = getWorkspace(fullServerURL, workspaceName);
                workspace.PendAdd(items);

                List<SourceControlFileStat> list = getSourceControlFileStat(workspace, items);
                foreach (SourceControlFileStat fileStat in list)
                {
                    // Each status record is copied into its own block from AllocHGlobal, sized by
                    // Marshal.SizeOf. The false argument tells StructureToPtr not to free a
                    // previous structure, since the block is new. This class never frees these
                    // blocks, so whoever walks the enumerator holds them. The same pattern repeats
                    // in every method below.
                    IntPtr ptr = System.Runtime.InteropServices.Marshal.AllocHGlobal(System.Runtime.InteropServices.Marshal.SizeOf(fileStat));
                    System.Runtime.InteropServices.Marshal.StructureToPtr(fileStat, ptr, false);
                    tfsSourceControlFileStatArray.Add(ptr);
                }
            }
            catch (Exception e)
            {
                // The message is prefixed with the method name. Pointers added before the failure
                // are still returned through the finally block.
                errorMessage = "addFiles: " + e.Message;
            }
            finally
            {
                // Assigned in finally so the out enumerator is set on both success and failure, as
                // the language requires of out parameters.
                array = tfsSourceControlFileStatArray.GetEnumerator();
            }           
        }

        /// <summary>
        /// Turns the given paths into pending deletes even when they already carry other pending
        /// changes. Those changes are undone first without touching disk, then the delete is
        /// pended. Leftover files of the undone changes are removed from disk and their earlier
        /// lock levels reapplied. For files that had been renamed, each record is added twice: once
        /// under the original local path and once under the renamed one.
        /// </summary>
        public void deleteFiles(string fullServerURL, string workspaceName, string[] items, out IEnumerator array, out string errorMessage)
        {
            errorMessage = "";
            ArrayList tfsSourceControlFileStatArray = new ArrayList();

            try
            {
                Workspace workspace = getWorkspace(fullServerURL, workspaceName);
                List<string> pendingChangesToUndo = new List<string>();
                IDictionary<string, LockLevel> filesToRelock = new Dictionary<string, LockLevel>();
                IDictionary<string, string> filesToReadd = new Dictionary<string, string>();
                // Non-recursive lookup of the existing pending changes on exactly these paths.
                PendingChange[] pendingChanges = workspace.GetPendingChanges(items);

                foreach (PendingChange item in pendingChanges)
                {
                    // Any pending change other than a delete must be undone before PendDelete, so
                    // its lock level is saved here to be set again afterwards. LocalItem is the
                    // key, so two pending changes for the same local path would make
                    // Dictionary.Add throw and send the call to the catch.
                    if (item.IsDelete == false)
                    {
                        pendingChangesToUndo.Add(item.LocalItem);
                        filesToRelock.Add(item.LocalItem, item.LockLevel);
                    }

                    // For a rename, the rename's source (the name before the rename) is resolved
                    // to a local path, normalised, and mapped to the current local path. Unless
                    // the change is also a delete, it was already queued for undo above.
                    if (item.IsRename)
                    {
                        string deletedFileName = GetProperFilePathCapitalization(workspace.TryGetLocalItemForServerItem(item.SourceServerItem));
                        filesToReadd.Add(deletedFileName, item.LocalItem);
                    }
                }

                if (pendingChangesToUndo.Count > 0)
                {
                    // Passing false leaves files on disk as they are. Without this undo, the
                    // earlier changes would still sit on the paths being deleted.
                    workspace.Undo(pendingChangesToUndo.ToArray(), false);
                }
                // Pended only after the undo, so each path carries a plain delete.
                workspace.PendDelete(items);

                // Undoing with no disk update can leave local files behind for the undone changes.
                // They are deleted here, skipping any that no longer exist.
                foreach (string item in pendingChangesToUndo)
                {
                    if (System.IO.File.Exists(item) == true)
                    {
                        System.IO.File.Delete(item);
                    }
                }
                // Restores the lock level each undone change held, so the pending delete keeps the
                // lock the file had before.
                foreach (string item in filesToRelock.Keys)
                {
                    workspace.SetLock(item, filesToRelock[item]);
                }

                // Status of the requested paths after the delete, non-recursive.
                List<SourceControlFileStat> list = getSourceControlFileStat(workspace, items);
                foreach (SourceControlFileStat fileStat in list)
                {
                    IntPtr ptr = System.Runtime.InteropServices.Marshal.AllocHGlobal(System.Runtime.InteropServices.Marshal.SizeOf(fileStat));
                    System.Runtime.InteropServices.Marshal.StructureToPtr(fileStat, ptr, false);
                    tfsSourceControlFileStatArray.Add(ptr);
                }

                // Renamed files are queried by their original local path, and each record is
                // emitted twice: as returned, and with mClientFile swapped for the renamed path.
                // For example, a rename from a.txt to b.txt yields one record for a.txt and one
                // for b.txt. The swap looks up filesToReadd by mClientFile and relies on both
                // paths having passed through GetProperFilePathCapitalization. An unmatched path
                // would throw KeyNotFoundException into the catch.
                list = getSourceControlFileStat(workspace, (new List<string>(filesToReadd.Keys)).ToArray());
                foreach (SourceControlFileStat fileStat in list)
                {
                    IntPtr ptr = System.Runtime.InteropServices.Marshal.AllocHGlobal(System.Runtime.InteropServices.Marshal.SizeOf(fileStat));
                    System.Runtime.InteropServices.Marshal.StructureToPtr(fileStat, ptr, false);
                    tfsSourceControlFileStatArray.Add(ptr);

                    SourceControlFileStat tempFileStat = fileStat;
                    tempFileStat.mClientFile = filesToReadd[fileStat.mClientFile];
                    ptr = System.Runtime.InteropServices.Marshal.AllocHGlobal(System.Runtime.InteropServices.Marshal.SizeOf(tempFileStat));
                    System.Runtime.InteropServices.Marshal.StructureToPtr(tempFileStat, ptr, false);
                    tfsSourceControlFileStatArray.Add(ptr);
                }
            }
            catch (Exception e)
            {
                errorMessage = "deleteFiles: " + e.Message;
            }
            finally
            {
                array = tfsSourceControlFileStatArray.GetEnumerator();
            }
        }

        /// <summary>
        /// Checks out the given paths. With exclusive file types, only files with no pending action
        /// are checked out, only unlocked files of those types get a check-in lock, and the two
        /// steps succeed or are rolled back together. Without exclusive types, every path goes to
        /// PendEdit. If addIfNotInSourceControl is set, adds are then pended on the same paths.
        /// </summary>
        public void editFiles(string fullServerURL, string workspaceName, string[] items, string[] exclusiveCheckoutFileTypes, bool addIfNotInSourceControl, out IEnumerator array, out string errorMessage)
        {
            errorMessage = "";
            ArrayList tfsSourceControlFileStatArray = new ArrayList();

            try
            {
                Workspace workspace = getWorkspace(fullServerURL, workspaceName);

                // A null or empty type list takes the plain PendEdit branch below.
                if (exclusiveCheckoutFileTypes != null && exclusiveCheckoutFileTypes.Length > 0)
                {
                    List<string> itemsToLock = new List<string>();
                    List<string> itemsToCheckout = new List<string>();

                    // Only paths returned by GetExtendedItems produce a record, so files unknown
                    // to the server are neither checked out nor locked in this branch.
                    foreach (SourceControlFileStat fileStat in getSourceControlFileStat(workspace, items))
                    {
                        // Only files with no pending action are checked out. Files already added,
                        // edited or renamed are left as they are, but can still be locked below.
                        if (fileStat.mAction == SourceControlFileStat.Action.None)
                        {
                            itemsToCheckout.Add(fileStat.mClientFile);
                        }

                        // Locks only files not already locked by this workspace whose name ends
                        // with one of the exclusive types.
                        if (fileStat.mLocked == false && isFileOfType(fileStat.mClientFile, exclusiveCheckoutFileTypes) == true)
                        {
                            itemsToLock.Add(fileStat.mClientFile);
                        }
                    }

                    int pendEditReturnCode = 0;
                    int setLockReturnCode = 0;
                    // PendEdit and SetLock return how many items they changed. Both counters start
                    // at 0, so a skipped call matches an empty list.
                    if (itemsToCheckout.Count > 0)
                    {
                        pendEditReturnCode = workspace.PendEdit(itemsToCheckout.ToArray(), RecursionType.None);
                    }
                    if (itemsToLock.Count > 0)
                    {
                        setLockReturnCode = workspace.SetLock(itemsToLock.ToArray(), LockLevel.Checkin);
                    }

                    // If either call changed a different number of items than requested, both are
                    // rolled back. For example, with 3 files to check out and PendEdit returning
                    // 2, the locks on itemsToLock are cleared and all 3 checkouts are undone
                    // without disk update.
                    if (itemsToCheckout.Count != pendEditReturnCode ||
                        itemsToLock.Count != setLockReturnCode)
                    {
                        // Both rollbacks run on the full lists, including items the failed call
                        // did handle.
                        workspace.SetLock(itemsToLock.ToArray(), LockLevel.None);
                        workspace.Undo(itemsToCheckout.ToArray(), false);
                    }
                }
                else
                {
                    // Without exclusive types all paths are passed, including ones already being
                    // edited.
                    workspace.PendEdit(items, RecursionType.None);
                }

                // Runs after the edit step on the full list, so paths the server does not know can
                // still become pending adds.
                if (addIfNotInSourceControl == true)
                {
                    workspace.PendAdd(items);
                }

                // Status of the paths after the edit and the optional add.
                List<SourceControlFileStat> list = getSourceControlFileStat(workspace, items);
                foreach (SourceControlFileStat fileStat in list)
                {
                    IntPtr ptr = System.Runtime.InteropServices.Marshal.AllocHGlobal(System.Runtime.InteropServices.Marshal.SizeOf(fileStat));
                    System.Runtime.InteropServices.Marshal.StructureToPtr(fileStat, ptr, false);
                    tfsSourceControlFileStatArray.Add(ptr);
                }
            }
            catch (Exception e)
            {
                errorMessage = "editFiles: " + e.Message;
            }
            finally
            {
                array = tfsSourceControlFileStatArray.GetEnumerator();
            }
        }

        /// <summary>
        /// Renames a file as a pending change and reports both paths. A file that is only a pending
        /// add has its add moved instead: the add on oldPath is undone without disk update and a
        /// new add is pended on newPath. Other files go through PendRename, whose returned change
        /// count is used below to spot a rename that reverses an earlier move.
        /// </summary>
        public void renameFile(string fullServerURL, string workspaceName, string oldPath, string newPath, out IEnumerator array, out string errorMessage)
        {
            errorMessage = "";
            ArrayList tfsSourceControlFileStatArray = new ArrayList();

            try
            {
                int pendRenameChangeCount = 0;
                Workspace workspace = getWorkspace(fullServerURL, workspaceName);
                // Single-path status of oldPath, read before anything changes. Its action chooses
                // between the add and rename branches, and later decides whether a placeholder
                // record is needed.
                SourceControlFileStat oldFileStat = getSourceControlFileStat(workspace, oldPath);
                if (oldFileStat.mAction == SourceControlFileStat.Action.Add)
                {
                    workspace.Undo(new string[] { oldPath }, false);
                    workspace.PendAdd(new string[] { newPath });
                }
                else
                {
                    // LockLevel.Unchanged keeps any existing lock. The returned count is the
                    // number of changes PendRename pended.
                    pendRenameChangeCount = workspace.PendRename(oldPath, newPath, LockLevel.Unchanged, true, true);
                }

                string[] paths = new string[] { oldPath, newPath };
                bool foundOldPath = false;
                // Both paths go into one query. A moved file can also add a MovedFrom record for
                // its source path.
                List<SourceControlFileStat> list = getSourceControlFileStat(workspace, paths);
                foreach (SourceControlFileStat fileStat in list)
                {
                    SourceControlFileStat tempFileStat = fileStat;
                    // The comparison is exact, so oldPath is only recognised when given in the
                    // form GetProperFilePathCapitalization produces: forward slashes and on-disk
                    // casing.
                    if (tempFileStat.mClientFile == oldPath)
                    {
                        foundOldPath = true;
                    }
                    else if (pendRenameChangeCount == 1 && fileStat.mAction == SourceControlFileStat.Action.None)
                    {
                        // When PendRename made exactly one change but this path shows no pending
                        // action, the rename is taken to have reversed an earlier move, and the
                        // record is reported as MoveRevert.
                        tempFileStat.mAction = SourceControlFileStat.Action.MoveRevert;
                    }

                    IntPtr ptr = System.Runtime.InteropServices.Marshal.AllocHGlobal(System.Runtime.InteropServices.Marshal.SizeOf(tempFileStat));
                    System.Runtime.InteropServices.Marshal.StructureToPtr(tempFileStat, ptr, false);
                    tfsSourceControlFileStatArray.Add(ptr);
                }

                // If oldPath got no record of its own after a rename, a placeholder is added so
                // the caller still gets an entry for it. The placeholder has action MoveRevert,
                // zero revisions, is mapped and unlocked, and takes its depot path from the
                // workspace mapping.
                if (oldFileStat.mAction != SourceControlFileStat.Action.Add && foundOldPath == false)
                {
                    SourceControlFileStat tempFileStat = new SourceControlFileStat();
                    tempFileStat.mClientFile = oldPath;
                    tempFileStat.mDepotFile = workspace.TryGetServerItemForLocalItem(oldPath);
                    tempFileStat.mAction = SourceControlFileStat.Action.MoveRevert;
                    tempFileStat.mHaveRevision = 0;
                    tempFileStat.mHeadRevision = 0;
                    tempFileStat.mIsMapped = true;
                    tempFileStat.mLocked = false;
                    tempFileStat.mOtherUserStatListString = "";

                    IntPtr ptr = System.Runtime.InteropServices.Marshal.AllocHGlobal(System.Runtime.InteropServices.Marshal.SizeOf(tempFileStat));
                    System.Runtime.InteropServices.Marshal.StructureToPtr(tempFileStat, ptr, false);
                    tfsSourceControlFileStatArray.Add(ptr);
                }
            }
            catch (Exception e)
            {
                errorMessage = "renameFile: " + e.Message;
            }
            finally
            {
                array = tfsSourceControlFileStatArray.GetEnumerator();
            }
        }

        /// <summary>
        /// Callback handed to Workspace.Get that appends each batch of local update operations to
        /// the list passed as userData. userData must be a List&lt;ILocalUpdateOperation&gt;, since
        /// the as-cast gives null for anything else and Add would then throw. A null batch is
        /// ignored.
        /// </summary>
        internal void tfsGetFilter(Workspace workspace, ILocalUpdateOperation[] operations, object userData)
        {
            List<ILocalUpdateOperation> list = userData as List<ILocalUpdateOperation>;

            if (operations != null)
            {
                foreach (ILocalUpdateOperation operation in operations)
                    list.Add(operation);
            }
        }

        /// <summary>
        /// Gets, or previews, the latest version of the given paths recursively, then reports what
        /// happened. vcServer_Getting events raised during Get fill the four member lists. Each
        /// list is turned into status records with head actions and conflict flags, followed by
        /// records for every pending change under the paths. The lists are also returned as ANSI
        /// string pointers. Because each group is queried separately, a file that was both updated
        /// and is still pending appears twice in array.
        /// </summary>
        public void getFiles(string fullServerURL, string workspaceName, string[] items, string[] itemsToReadd, out IEnumerator array, out IEnumerator addedFiles, out IEnumerator updatedFiles, out IEnumerator deletedFiles, out IEnumerator unhandledFiles, bool previewOnly, out string errorMessage)
        {
            errorMessage = "";
            ArrayList tfsSourceControlFileStatArray = new ArrayList();
            ArrayList unmanagedAddedFilesArray = new ArrayList();
            ArrayList unmanagedUpdatedFilesArray = new ArrayList();
            ArrayList unmanagedDeletedFilesArray = new ArrayList();
            ArrayList unmanagedUnhandledFilesArray = new ArrayList();

            // Cleared before the server is contacted, so even a failed call returns only paths
            // from this call.
            mFilesAdded.Clear();
            mFilesUpdated.Clear();
            mFilesDeleted.Clear();
            mFilesUnhandled.Clear();

            try
            {
                VersionControlServer vcServer = null;
                Workspace workspace = null;
                // Resolves the workspace from the local cache and stores this server object, so
                // cancelCurrentOperation can reach the Get below.
                getVersionControlServerAndWorkspace(fullServerURL, workspaceName, out vcServer, out workspace);
                // Subscribed on the server object created for this call, before Get, so item
                // events during Get land in the member lists.
                vcServer.Getting += new GettingEventHandler(vcServer_Getting);

                // One request per path, with full recursion at the latest version.
                GetRequest[] getRequests = new GetRequest[items.Length];
                for (int i = 0; i < items.Length; ++i)
                {
                    getRequests[i] = new GetRequest(items[i], RecursionType.Full, LatestVersionSpec.Instance);
                }

                // Paths in itemsToReadd are checked out non-recursively before the Get.
                if (itemsToReadd != null && itemsToReadd.Length > 0)
                {
                    workspace.PendEdit(itemsToReadd, RecursionType.None);
                }

                List<ILocalUpdateOperation> localUpdateOperation = new List<ILocalUpdateOperation>();
                GetOptions getOption = previewOnly == true ? GetOptions.Preview : GetOptions.None;
                // Getting events raised during this call fill the member lists read next.
                // tfsGetFilter gathers the update operations into localUpdateOperation.
                workspace.Get(getRequests, getOption, tfsGetFilter, localUpdateOperation);

                // Non-recursive status with head actions and conflict flags for the paths reported
                // by the events. An empty list returns no records.
                List<SourceControlFileStat> addedFileStatList = getSourceControlFileStat(workspace, mFilesAdded.ToArray(), false, true, true);
                foreach (SourceControlFileStat fileStat in addedFileStatList)
                {
                    IntPtr ptr = System.Runtime.InteropServices.Marshal.AllocHGlobal(System.Runtime.InteropServices.Marshal.SizeOf(fileStat));
                    System.Runtime.InteropServices.Marshal.StructureToPtr(fileStat, ptr, false);
                    tfsSourceControlFileStatArray.Add(ptr);
                }

                List<SourceControlFileStat> updatedFileStatList = getSourceControlFileStat(workspace, mFilesUpdated.ToArray(), false, true, true);
                foreach (SourceControlFileStat fileStat in updatedFileStatList)
                {
                    IntPtr ptr = System.Runtime.InteropServices.Marshal.AllocHGlobal(System.Runtime.InteropServices.Marshal.SizeOf(fileStat));
                    System.Runtime.InteropServices.Marshal.StructureToPtr(fileStat, ptr, false);
                    tfsSourceControlFileStatArray.Add(ptr);
                }

                List<SourceControlFileStat> deletedFileStatList = getSourceControlFileStat(workspace, mFilesDeleted.ToArray(), false, true, true);
                foreach (SourceControlFileStat fileStat in deletedFileStatList)
                {
                    IntPtr ptr = System.Runtime.InteropServices.Marshal.AllocHGlobal(System.Runtime.InteropServices.Marshal.SizeOf(fileStat));
                    System.Runtime.InteropServices.Marshal.StructureToPtr(fileStat, ptr, false);
                    tfsSourceControlFileStatArray.Add(ptr);
                }

                List<SourceControlFileStat> unhandledFileStatList = getSourceControlFileStat(workspace, mFilesUnhandled.ToArray(), false, true, true);
                foreach (SourceControlFileStat fileStat in unhandledFileStatList)
                {
                    IntPtr ptr = System.Runtime.InteropServices.Marshal.AllocHGlobal(System.Runtime.InteropServices.Marshal.SizeOf(fileStat));
                    System.Runtime.InteropServices.Marshal.StructureToPtr(fileStat, ptr, false);
                    tfsSourceControlFileStatArray.Add(ptr);
                }

                // Every pending change under the requested paths is then added, recursively,
                // including ones the Get did not touch.
                List<ItemSpec> itemSpecList = new List<ItemSpec>();
                foreach (string itemSpec in items)
                {
                    itemSpecList.Add(new ItemSpec(itemSpec, RecursionType.Full));
                }
                List<string> pendingChanges = new List<string>();
                foreach (PendingChange pendingChange in workspace.GetPendingChangesEnumerable(itemSpecList.ToArray()))
                {
                    // LocalItem is normalised before the status lookup, matching the form used for
                    // other reported paths.
                    pendingChanges.Add(GetProperFilePathCapitalization(pendingChange.LocalItem));
                }
                List<SourceControlFileStat> pendingChangesStat = getSourceControlFileStat(workspace, pendingChanges.ToArray(), false, true, true);
                foreach (SourceControlFileStat fileStat in pendingChangesStat)
                {
                    IntPtr ptr = System.Runtime.InteropServices.Marshal.AllocHGlobal(System.Runtime.InteropServices.Marshal.SizeOf(fileStat));
                    System.Runtime.InteropServices.Marshal.StructureToPtr(fileStat, ptr, false);
                    tfsSourceControlFileStatArray.Add(ptr);
                }
            }
            catch (Exception e)
            {
                errorMessage = "getFiles: " + e.Message;
            }
            finally
            {
                // Runs in finally so paths recorded before a failure still reach the caller. Each
                // becomes an ANSI string from StringToHGlobalAnsi that this class does not free.
                foreach (string filename in mFilesAdded)
                {
                    IntPtr ptr = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(filename);
                    unmanagedAddedFilesArray.Add(ptr);
                }

                foreach (string filename in mFilesUpdated)
                {
                    IntPtr ptr = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(filename);
                    unmanagedUpdatedFilesArray.Add(ptr);
                }

                foreach (string filename in mFilesDeleted)
                {
                    IntPtr ptr = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(filename);
                    unmanagedDeletedFilesArray.Add(ptr);
                }

                foreach (string filename in mFilesUnhandled)
                {
                    IntPtr ptr = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(filename);
                    unmanagedUnhandledFilesArray.Add(ptr);
                }

                array = tfsSourceControlFileStatArray.GetEnumerator();
                addedFiles = unmanagedAddedFilesArray.GetEnumerator();
                updatedFiles = unmanagedUpdatedFilesArray.GetEnumerator();
                deletedFiles = unmanagedDeletedFilesArray.GetEnumerator();
                unhandledFiles = unmanagedUnhandledFilesArray.GetEnumerator();
            }
        }

        /// <summary>
        /// Undoes pending changes under the given paths, recursively. With undoIfUnchanged false,
        /// every pending change is undone using the caller's updateDisk choice. With true, only
        /// entries whose local bytes equal the workspace version are undone, without disk update,
        /// and changes carrying a lock are kept. Undo events split the affected paths into two
        /// lists, returned as ANSI strings along with a recursive status of the paths.
        /// </summary>
        public void undo(string fullServerURL, string workspaceName, string[] items, bool updateDisk, bool undoIfUnchanged, out IEnumerator array, out IEnumerator filesUndoneWithDiskUpdate, out IEnumerator filesUndoneWithoutDiskUpdate, out string errorMessage)
        {
            errorMessage = "";
            ArrayList tfsSourceControlFileStatArray = new ArrayList();
            ArrayList undoneWithDiskUpdateArray = new ArrayList();
            ArrayList undoneWithoutDiskUpdateArray = new ArrayList();

            mPendingChangesUndoneWithDiskUpdate.Clear();
            mPendingChangesUndoneWithNoDiskUpdate.Clear();
            try
            {
                VersionControlServer vcServer = null;
                Workspace workspace = null;
                getVersionControlServerAndWorkspace(fullServerURL, workspaceName, out vcServer, out workspace);
                // Subscribed before any undo, so vcServer_UndonePendingChange sees each undone
                // change.
                vcServer.UndonePendingChange += new PendingChangeEventHandler(vcServer_UndonePendingChange);

                List<ItemSpec> itemSpecList = new List<ItemSpec>();
                foreach (string itemSpec in items)
                {
                    itemSpecList.Add(new ItemSpec(itemSpec, RecursionType.Full));
                }

                // Plain undo of every pending change under the paths, recursively, with updateDisk
                // as given.
                if (undoIfUnchanged == false)
                {
                    workspace.Undo(itemSpecList.ToArray(), updateDisk);
                }
                else
                {
                    // The content check walks every pending change under the paths, recursively.
                    PendingChange[] pendingChanges = workspace.GetPendingChanges(itemSpecList.ToArray());
                    List<string> pendingChangesToUndo = new List<string>();
                    foreach (PendingChange pendingChange in pendingChanges)
                    {
                        System.Security.Cryptography.HashAlgorithm hashAlgorithm = new System.Security.Cryptography.MD5CryptoServiceProvider();
                        System.IO.FileInfo fileInfo = new System.IO.FileInfo(pendingChange.LocalItem);
                        SourceControlFileStat.Action fileAction = SourceControlFileStat.ActionFromChangeType(pendingChange.ChangeType);
                        // Changes with action None or Edit are compared with the server item at
                        // the workspace version: first by length, then, only when lengths match,
                        // by an MD5 digest of the whole local file against item.HashValue. A
                        // 100-byte file against a 100-byte item with equal digests counts as
                        // unchanged; a 101-byte file counts as modified without being read. Any
                        // other action keeps modified true, so adds, deletes and renames are never
                        // undone in this mode.
                        bool modified = true;
                        if (fileAction == SourceControlFileStat.Action.None || fileAction == SourceControlFileStat.Action.Edit)
                        {
                            Item item = vcServer.GetItem(pendingChange.LocalItem, new WorkspaceVersionSpec(workspace));
                            // FileInfo.Length throws if the local file is missing, which ends the
                            // whole call in the catch.
                            modified = fileInfo.Length != item.ContentLength;
                            if (modified == false)
                            {
                                byte[] fileLocal = System.IO.File.ReadAllBytes(pendingChange.LocalItem);
                                byte[] fileLocalHash = hashAlgorithm.ComputeHash(fileLocal);
                                // Digests of different lengths count as modified. Otherwise the
                                // loop stops at the first differing byte.
                                modified = fileLocalHash.Length != item.HashValue.Length;
                                for (int i = 0; i < fileLocalHash.Length && modified == false; ++i)
                                {
                                    modified = fileLocalHash[i] != item.HashValue[i];
                                }
                            }
                        }

                        // Pending changes that include a lock stay, so this mode never drops a
                        // lock.
                        if (modified == false && pendingChange.IsLock == false)
                        {
                            pendingChangesToUndo.Add(pendingChange.LocalItem);
                        }
                    }
                    // The unchanged entries are undone in one call without disk update, since
                    // their local bytes already equal the workspace version.
                    if (pendingChangesToUndo.Count > 0)
                    {
                        workspace.Undo(pendingChangesToUndo.ToArray(), false);
                    }
                }

                // Recursive status of the requested paths, without head actions or conflict
                // checks.
                List<SourceControlFileStat> fileStat = getSourceControlFileStat(workspace, items, true, false, false);
                foreach (SourceControlFileStat oneFileStat in fileStat)
                {
                    IntPtr ptr = System.Runtime.InteropServices.Marshal.AllocHGlobal(System.Runtime.InteropServices.Marshal.SizeOf(oneFileStat));
                    System.Runtime.InteropServices.Marshal.StructureToPtr(oneFileStat, ptr, false);
                    tfsSourceControlFileStatArray.Add(ptr);
                }
            }
            catch (Exception e)
            {
                errorMessage = "undo: " + e.Message;
            }
            finally
            {
                // Runs in finally so paths undone before a failure are still returned as ANSI
                // strings.
                foreach (string filename in mPendingChangesUndoneWithDiskUpdate)
                {
                    IntPtr ptr = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(filename);
                    undoneWithDiskUpdateArray.Add(ptr);
                }

                foreach (string filename in mPendingChangesUndoneWithNoDiskUpdate)
                {
                    IntPtr ptr = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(filename);
                    undoneWithoutDiskUpdateArray.Add(ptr);
                }

                array = tfsSourceControlFileStatArray.GetEnumerator();
                filesUndoneWithDiskUpdate = undoneWithDiskUpdateArray.GetEnumerator();
                filesUndoneWithoutDiskUpdate = undoneWithoutDiskUpdateArray.GetEnumerator();
            }
        }

        /// <summary>
        /// Checks in the pending changes on exactly the given paths with the given comment, then
        /// reports the status of those paths.
        /// </summary>
        public void checkinFiles(string fullServerURL, string workspaceName, string[] items, string comment, out IEnumerator array, out string errorMessage)
        {
            errorMessage = "";
            ArrayList tfsSourceControlFileStatArray = new ArrayList();

            try
            {
                Workspace workspace = getWorkspace(fullServerURL, workspaceName);

                List<ItemSpec> itemSpecList = new List<ItemSpec>();
                foreach (string itemSpec in items)
                {
                    itemSpecList.Add(new ItemSpec(itemSpec, RecursionType.None));
                }
                // Item specs are non-recursive, so pending changes inside a listed folder are not
                // included.
                WorkspaceCheckInParameters parameters = new WorkspaceCheckInParameters(itemSpecList.ToArray(), comment);
                workspace.CheckIn(parameters);

                List<SourceControlFileStat> fileStat = getSourceControlFileStat(workspace, items);
                foreach (SourceControlFileStat oneFileStat in fileStat)
                {
                    IntPtr ptr = System.Runtime.InteropServices.Marshal.AllocHGlobal(System.Runtime.InteropServices.Marshal.SizeOf(oneFileStat));
                    System.Runtime.InteropServices.Marshal.StructureToPtr(oneFileStat, ptr, false);
                    tfsSourceControlFileStatArray.Add(ptr);
                }
            }
            catch (Exception e)
            {
                errorMessage = "checkinFiles: " + e.Message;
            }
            finally
            {
                array = tfsSourceControlFileStatArray.GetEnumerator();
            }
        }

        /// <summary>
        /// Takes check-in locks on all paths, succeeding or rolling back as a whole. If any path is
        /// not locked by this workspace afterwards, the locks on every path are released. For
        /// example, with three paths where one is held by another user, two lock and one does not,
        /// and all three are unlocked again. The status is then read fresh for the return.
        /// </summary>
        public void lockFiles(string fullServerURL, string workspaceName, string[] items, out IEnumerator array, out string errorMessage)
        {
            errorMessage = "";
            ArrayList tfsSourceControlFileStatArray = new ArrayList();

            try
            {
                Workspace workspace = getWorkspace(fullServerURL, workspaceName);

                // A check-in lock stops other workspaces from checking the file in.
                workspace.SetLock(items, LockLevel.Checkin);

                bool success = true;
                List<SourceControlFileStat> fileStat = getSourceControlFileStat(workspace, items);
                foreach (SourceControlFileStat oneFileStat in fileStat)
                {
                    // mLocked reflects the Lock bit of this workspace's own pending change, not
                    // locks held by others.
                    if (oneFileStat.mLocked == false)
                    {
                        success = false;
                        break;
                    }
                }

                if (success == false)
                {
                    // The release covers every path, including ones that did lock.
                    workspace.SetLock(items, LockLevel.None);
                }

                // Read again so the returned records show the state after any rollback.
                fileStat = getSourceControlFileStat(workspace, items);
                foreach (SourceControlFileStat oneFileStat in fileStat)
                {
                    IntPtr ptr = System.Runtime.InteropServices.Marshal.AllocHGlobal(System.Runtime.InteropServices.Marshal.SizeOf(oneFileStat));
                    System.Runtime.InteropServices.Marshal.StructureToPtr(oneFileStat, ptr, false);
                    tfsSourceControlFileStatArray.Add(ptr);
                }
            }
            catch (Exception e)
            {
                errorMessage = "lockFiles: " + e.Message;
            }
            finally
            {
                array = tfsSourceControlFileStatArray.GetEnumerator();
            }
        }

        /// <summary>
        /// Releases locks on the given paths and reports their status. Success is not checked here;
        /// the caller can read mLocked in the returned records.
        /// </summary>
        public void unlockFiles(string fullServerURL, string workspaceName, string[] items, out IEnumerator array, out string errorMessage)
        {
            errorMessage = "";
            ArrayList tfsSourceControlFileStatArray = new ArrayList();

            try
            {
                Workspace workspace = getWorkspace(fullServerURL, workspaceName);

                workspace.SetLock(items, LockLevel.None);

                List<SourceControlFileStat> fileStat = getSourceControlFileStat(workspace, items);
                foreach (SourceControlFileStat oneFileStat in fileStat)
                {
                    IntPtr ptr = System.Runtime.InteropServices.Marshal.AllocHGlobal(System.Runtime.InteropServices.Marshal.SizeOf(oneFileStat));
                    System.Runtime.InteropServices.Marshal.StructureToPtr(oneFileStat, ptr, false);
                    tfsSourceControlFileStatArray.Add(ptr);
                }
            }
            catch (Exception e)
            {
                errorMessage = "unlockFiles: " + e.Message;
            }
            finally
            {
                array = tfsSourceControlFileStatArray.GetEnumerator();
            }
        }

        /// <summary>
        /// Brings the workspace in line with files changed while disconnected. It lists local files
        /// under the given paths, then sorts each server file mapped here. An item missing locally,
        /// outside the workspace, or with a pending action other than none or edit is pended for
        /// delete. Content that differs from the workspace version is checked out. Unchanged
        /// content whose lock owner is not this user is undone. Remaining local files are pended as
        /// adds, and checked-out or deleted files of exclusive types get check-in locks.
        /// </summary>
        public void reconcileOfflineWork(string fullServerURL, string workspaceName, string[] items, string[] exclusiveCheckoutFileTypes, out IEnumerator array, out string errorMessage)
        {
            errorMessage = "";
            ArrayList tfsSourceControlFileStatArray = new ArrayList();

            try
            {
                VersionControlServer vcServer = null;
                Workspace workspace = null;
                getVersionControlServerAndWorkspace(fullServerURL, workspaceName, out vcServer, out workspace);

                List<ItemSpec> itemSpecList = new List<ItemSpec>();
                foreach (string itemSpec in items)
                {
                    itemSpecList.Add(new ItemSpec(itemSpec, RecursionType.Full));
                }
                // Server-side query of non-deleted files under each path, recursively. Each inner
                // array holds the items for one item spec.
                ExtendedItem[][] extendedItems = vcServer.GetExtendedItems(itemSpecList.ToArray(), DeletedState.NonDeleted, ItemType.File);

                HashSet<string> localFiles = new HashSet<string>();
                // Each existing path is expanded into full local file names: a file directly, a
                // directory through Directory.GetFiles with AllDirectories. Normalising to
                // FileInfo.FullName lets server items remove entries from the set using the same
                // form.
                foreach (string path in items)
                {
                    // Paths that do not exist locally add nothing here. Their server items are
                    // still examined below.
                    if (System.IO.File.Exists(path) == true || System.IO.Directory.Exists(path) == true)
                    {
                        if ((System.IO.File.GetAttributes(path) & System.IO.FileAttributes.Directory) == 0)
                        {
                            System.IO.FileInfo fileInfo = new System.IO.FileInfo(path);
                            if (!localFiles.Contains(fileInfo.FullName))
                            {
                                localFiles.Add(fileInfo.FullName);
                            }
                        }
                        else
                        {
                            string[] listOfLocalFiles = System.IO.Directory.GetFiles(path, "", System.IO.SearchOption.AllDirectories);
                            foreach (string file in listOfLocalFiles)
                            {
                                System.IO.FileInfo fileInfo = new System.IO.FileInfo(file);
                                if (!localFiles.Contains(fileInfo.FullName))
                                {
                                    localFiles.Add(fileInfo.FullName);
                                }
                            }
                        }
                    }
                }
                List<string> filesToCheckout = new List<string>();
                List<string> filesToDelete = new List<string>();
                List<string> filesToUndo = new List<string>();
                // One MD5 instance is reused for every file compared below.
                System.Security.Cryptography.HashAlgorithm hashAlgorithm = new System.Security.Cryptography.MD5CryptoServiceProvider();

                foreach (ExtendedItem[] extendedItemArr in extendedItems)
                {
                    foreach (ExtendedItem extendedItem in extendedItemArr)
                    {
                        // An item with no local path is not mapped here, so there is nothing to
                        // reconcile.
                        if (string.IsNullOrEmpty(extendedItem.LocalItem) == true)
                        {
                            continue;
                        }
                        System.IO.FileInfo fileInfo = new System.IO.FileInfo(extendedItem.LocalItem);
                        SourceControlFileStat.Action fileAction = SourceControlFileStat.ActionFromChangeType(extendedItem.ChangeType);
                        // A missing local file, an item not in the workspace, or a pending action
                        // other than None or Edit sends the item to the delete list and removes it
                        // from the candidate adds.
                        if (fileInfo.Exists == false || extendedItem.IsInWorkspace == false || (fileAction != SourceControlFileStat.Action.None && fileAction != SourceControlFileStat.Action.Edit))
                        {
                            localFiles.Remove(fileInfo.FullName);
                            // Using the full name keeps the delete list in the same form as
                            // localFiles.
                            filesToDelete.Add(fileInfo.FullName);
                        }
                        else
                        {
                            // Uses the same length-then-MD5 comparison as undo, against the
                            // workspace version of the item.
                            Item item = vcServer.GetItem(extendedItem.LocalItem, new WorkspaceVersionSpec(workspace));
                            bool modified = item.ContentLength != fileInfo.Length;
                            if (modified == false)
                            {
                                byte[] fileLocal = System.IO.File.ReadAllBytes(extendedItem.LocalItem);
                                byte[] fileLocalHash = hashAlgorithm.ComputeHash(fileLocal);
                                modified = fileLocalHash.Length != item.HashValue.Length;
                                for (int i = 0; i < fileLocalHash.Length && modified == false; ++i)
                                {
                                    modified = fileLocalHash[i] != item.HashValue[i];
                                }
                            }
                            // Only items with DeletionId 0 are settled here. For any other
                            // DeletionId the local file stays in localFiles and is pended as an
                            // add below.
                            if (item.DeletionId == 0)
                            {
                                localFiles.Remove(fileInfo.FullName);
                                // Changed content becomes a checkout. Unchanged content is undone
                                // only when the lock owner differs from the authorised user, so a
                                // file this user has locked keeps its pending change.
                                if (modified == true)
                                {
                                    filesToCheckout.Add(fileInfo.FullName);
                                }
                                else if (extendedItem.LockOwner != vcServer.AuthorizedUser)
                                {
                                    filesToUndo.Add(fileInfo.FullName);
                                }                                
                            }
                        }
                    }
                }

                // The pend calls run in this order: adds for leftover local files, then edits,
                // then deletes, then undos. Locks for exclusive types are set right after the edit
                // or delete they belong to.
                if (localFiles.Count > 0)
                {
                    // Whatever is left in localFiles matched no server item that was settled
                    // above.
                    workspace.PendAdd(new List<string>(localFiles).ToArray());
                }
                if (filesToCheckout.Count > 0)
                {
                    // The type match runs before PendEdit. isFileOfType treats a first entry of
                    // '*.*' as matching every file.
                    List<string> fileTypes = filesOfFileType(filesToCheckout, exclusiveCheckoutFileTypes);
                    workspace.PendEdit(filesToCheckout.ToArray(), RecursionType.None);
                    if (fileTypes.Count > 0)
                    {
                        // Locks only the exclusive-type subset of the new checkouts.
                        workspace.SetLock(fileTypes.ToArray(), LockLevel.Checkin);
                    }
                }
                if (filesToDelete.Count > 0)
                {
                    List<string> fileTypes = filesOfFileType(filesToDelete, exclusiveCheckoutFileTypes);
                    workspace.PendDelete(filesToDelete.ToArray(), RecursionType.None);
                    if (fileTypes.Count > 0)
                    {
                        // Deleted files of exclusive types are locked as well.
                        workspace.SetLock(fileTypes.ToArray(), LockLevel.Checkin);
                    }
                }
                if (filesToUndo.Count > 0)
                {
                    workspace.Undo(filesToUndo.ToArray());
                }

                // Status for every path touched. getSourceControlFileStat keys records by server
                // path, so a path listed twice yields one record.
                List<string> allFiles = new List<string>();
                allFiles.AddRange(localFiles);
                allFiles.AddRange(filesToCheckout);
                allFiles.AddRange(filesToDelete);
                allFiles.AddRange(filesToUndo);
                List<SourceControlFileStat> fileStat = getSourceControlFileStat(workspace, allFiles.ToArray());
                foreach (SourceControlFileStat oneFileStat in fileStat)
                {
                    IntPtr ptr = System.Runtime.InteropServices.Marshal.AllocHGlobal(System.Runtime.InteropServices.Marshal.SizeOf(oneFileStat));
                    System.Runtime.InteropServices.Marshal.StructureToPtr(oneFileStat, ptr, false);
                    tfsSourceControlFileStatArray.Add(ptr);
                }
            }
            catch (Exception e)
            {
                errorMessage = "reconcileOfflineWork: " + e.Message;
            }
            finally
            {
                array = tfsSourceControlFileStatArray.GetEnumerator();
            }
        }

        /// <summary>
        /// Resolves conflicts for two path lists: acceptYours keeps the local content and
        /// acceptTheirs takes the server's. Conflicts are queried recursively for each list, yours
        /// first. Status records for each list are returned, while vcServer_ResolvedConflict
        /// collects the paths actually resolved.
        /// </summary>
        public void resolveConflicts(string fullServerURL, string workspaceName, string[] acceptYours, string[] acceptTheirs, out IEnumerator array, out IEnumerator filesResolved, out string errorMessage)
        {
            errorMessage = "";
            ArrayList tfsSourceControlFileStatArray = new ArrayList();
            ArrayList resolvedFilesArray = new ArrayList();

            mFilesConflictResolved.Clear();
            try
            {
                VersionControlServer vcServer = null;
                Workspace workspace = null;
                getVersionControlServerAndWorkspace(fullServerURL, workspaceName, out vcServer, out workspace);

                // Subscribed before any ResolveConflict call, so each resolution is recorded in
                // mFilesConflictResolved.
                vcServer.ResolvedConflict += new ResolvedConflictEventHandler(vcServer_ResolvedConflict);

                // If accept yours for a file, take it from the repository, check it out as is from the repository, resolve conflict to mark it as solved, then copy the local file over it
                if (acceptYours != null && acceptYours.Length > 0)
                {
                    // A recursive query, so a folder path covers conflicts for every file beneath
                    // it.
                    Conflict[] conflicts = workspace.QueryConflicts(acceptYours, true);
                    foreach (Conflict conflict in conflicts)
                    {
                        if (conflict.BaseVersion == 0)
                        {
                            // This is an add / add conflict, accept yours is causing the file to be overwritten
                            string fileName = GetProperFilePathCapitalization(conflict.TargetLocalItem);
                            // The .bak copy sits next to the file and replaces any existing file
                            // of that name.
                            System.IO.File.Copy(fileName, fileName + ".bak", true);

                            if (conflict.YourChangeType == ChangeType.None)
                            {
                                // If there was no change on our side, set it to overwrite local since we already backed up the file
                                conflict.Resolution = Resolution.OverwriteLocal;
                            }
                            else
                            {
                                // Otherwise set the resolution to accept theirs since we already backed up the file
                                conflict.Resolution = Resolution.AcceptTheirs;
                            }

                            // Resolve the conflict to set it as resolved
                            workspace.ResolveConflict(conflict);

                            // If the conflict is resolved, check it out to have the new version to overwrite the get version file with the backup
                            if (conflict.IsResolved == true)
                            {
                                // The file is checked out only when the resolution took. Either
                                // way, the backup is copied back and deleted below.
                                workspace.PendEdit(conflict.TargetLocalItem);
                            }

                            // Overwrite the get version file with the backup
                            System.IO.File.Copy(fileName + ".bak", fileName, true);
                            // If any step above throws, the .bak file is left in place and the
                            // loop stops in the catch.
                            System.IO.File.Delete(fileName + ".bak");
                        }
                        else
                        {
                            // Otherwise this is a regular 3 way conflict on an edit, modify the resolution to Accept Yours and resolve the conflict
                            conflict.Resolution = Resolution.AcceptYours;
                            workspace.ResolveConflict(conflict);
                        }
                    }
                }

                // If accept theirs for a file, take it from the repository
                if (acceptTheirs != null && acceptTheirs.Length > 0)
                {
                    // Accept theirs applies to every conflict under the paths, with no special
                    // case for add / add conflicts.
                    Conflict[] conflicts = workspace.QueryConflicts(acceptTheirs, true);
                    foreach (Conflict conflict in conflicts)
                    {
                        conflict.Resolution = Resolution.AcceptTheirs;
                        workspace.ResolveConflict(conflict);
                    }
                }

                // Status records are non-recursive, so they cover the listed paths themselves
                // rather than every file the recursive conflict query found.
                if (acceptYours != null && acceptYours.Length > 0)
                {
                    List<SourceControlFileStat> fileStat = getSourceControlFileStat(workspace, acceptYours);
                    foreach (SourceControlFileStat oneFileStat in fileStat)
                    {
                        IntPtr ptr = System.Runtime.InteropServices.Marshal.AllocHGlobal(System.Runtime.InteropServices.Marshal.SizeOf(oneFileStat));
                        System.Runtime.InteropServices.Marshal.StructureToPtr(oneFileStat, ptr, false);
                        tfsSourceControlFileStatArray.Add(ptr);
                    }
                }

                if (acceptTheirs != null && acceptTheirs.Length > 0)
                {
                    List<SourceControlFileStat> fileStat = getSourceControlFileStat(workspace, acceptTheirs);
                    foreach (SourceControlFileStat oneFileStat in fileStat)
                    {
                        IntPtr ptr = System.Runtime.InteropServices.Marshal.AllocHGlobal(System.Runtime.InteropServices.Marshal.SizeOf(oneFileStat));
                        System.Runtime.InteropServices.Marshal.StructureToPtr(oneFileStat, ptr, false);
                        tfsSourceControlFileStatArray.Add(ptr);
                    }
                }
            }
            catch (Exception e)
            {
                errorMessage = "resolveConflicts: " + e.Message;
            }
            finally
            {
                // Runs in finally so paths resolved before a failure are still returned as ANSI
                // strings.
                foreach (string filename in mFilesConflictResolved)
                {
                    IntPtr ptr = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(filename);
                    resolvedFilesArray.Add(ptr);
                }

                array = tfsSourceControlFileStatArray.GetEnumerator();
                filesResolved = resolvedFilesArray.GetEnumerator();
            }
        }

        /// <summary>
        /// Records only conflicts reported as resolved. It uses the target local path, falls back
        /// to the source path when the target is empty, and normalises the path like other reported
        /// paths.
        /// </summary>
        private void vcServer_ResolvedConflict(object sender, ResolvedConflictEventArgs e)
        {
            if (e.Conflict.IsResolved == true)
            {
                string filename = string.IsNullOrEmpty(e.Conflict.TargetLocalItem) == false ? e.Conflict.TargetLocalItem : e.Conflict.SourceLocalItem;
                filename = GetProperFilePathCapitalization(filename);
                mFilesConflictResolved.Add(filename);
            }
        }

        /// <summary>
        /// Creates a workspace for the authorised user from a serialized workspace form. Working
        /// folders arrive with full server URLs; replacing fullServerURL with '$' turns them into
        /// server paths, so '&lt;url&gt;/Proj/Main' becomes '$/Proj/Main'. Active folders are
        /// mapped and any other status is cloaked.
        /// </summary>
        public void createWorkspace(string fullServerURL, string workspaceFormString, out string errorMessage)
        {
            errorMessage = "";

            try
            {
                VersionControlServer vcServer = getVersionControlServer(fullServerURL);
                WorkspaceDescription workspaceDescription = WorkspaceDescription.fromWorkspaceFormString(workspaceFormString);
                List<WorkingFolder> workingFolders = new List<WorkingFolder>();
                
                // A form without working folders creates a workspace with no mappings.
                if (workspaceDescription.mWorkingFolders != null)
                {
                    foreach (WorkspaceDescription.WorkingFolder workingFolder in workspaceDescription.mWorkingFolders)
                    {
                        string serverPath = workingFolder.mSourceControlFolder.Replace(fullServerURL, "$");
                        workingFolders.Add(new WorkingFolder(serverPath, workingFolder.mLocalFolder, (workingFolder.mStatus == WorkspaceDescription.WorkingFolder.Status.Active ? WorkingFolderType.Map : WorkingFolderType.Cloak)));
                    }
                }

                // The owner is always the authorised user; the form's owner value is not read
                // here.
                Workspace workspace = vcServer.CreateWorkspace(workspaceDescription.mWorkspaceName, vcServer.AuthorizedUser, workspaceDescription.mComment, workingFolders.ToArray(), workspaceDescription.mComputerName, WorkspacePermissionProfile.BuiltInProfiles[0], false);
                // A null return is turned into an exception so the catch reports it.
                if (workspace == null)
                {
                    throw new Exception("Failed to create Workspace for url(" + fullServerURL + "), workspace(" + workspaceDescription.mWorkspaceName + ") and user(" + vcServer.AuthorizedUser + ").");
                }
            }
            catch (Exception e)
            {
                errorMessage = "createWorkspace: " + e.Message;
            }
        }

        /// <summary>
        /// Lists files under a path in one of two ways. With a workspace name, it asks the
        /// workspace for non-deleted files recursively and fills server path, local path, head and
        /// local versions, skipping items whose latest version is 0. Without one, it asks the
        /// server directly and fills only the server path, with the item's changeset as head
        /// revision. That branch applies no item-type filter.
        /// </summary>
        public void findFiles(string fullServerURL, string workspaceName, string path, out IEnumerator array, out string errorMessage)
        {
            errorMessage = "";
            ArrayList tfsSourceControlFileStatArray = new ArrayList();

            try
            {
                // A null or empty workspace name selects the server-only branch.
                if (workspaceName != null && workspaceName.Length > 0)
                {
                    Workspace workspace = getWorkspace(fullServerURL, workspaceName);

                    ItemSpec[] itemSpecArr = new ItemSpec[1];
                    itemSpecArr[0] = new ItemSpec(path, RecursionType.Full);
                    ExtendedItem[][] items = workspace.GetExtendedItems(itemSpecArr, DeletedState.NonDeleted, ItemType.File);
                    // Only the first inner array is read, because exactly one item spec was
                    // passed.
                    foreach (ExtendedItem item in items[0])
                    {
                        if (item.VersionLatest != 0)
                        {
                            SourceControlFileStat fileStat = new SourceControlFileStat();
                            fileStat.mDepotFile = item.SourceServerItem;
                            // The local path comes from the workspace mapping and is normalised
                            // like other reported paths.
                            fileStat.mClientFile = GetProperFilePathCapitalization(workspace.GetLocalItemForServerItem(item.SourceServerItem, true));
                            fileStat.mHeadRevision = item.VersionLatest;
                            fileStat.mHaveRevision = item.VersionLocal;

                            IntPtr ptr = System.Runtime.InteropServices.Marshal.AllocHGlobal(System.Runtime.InteropServices.Marshal.SizeOf(fileStat));
                            System.Runtime.InteropServices.Marshal.StructureToPtr(fileStat, ptr, false);
                            tfsSourceControlFileStatArray.Add(ptr);
                        }
                    }
                }
                else
                {
                    VersionControlServer vcServer = getVersionControlServer(fullServerURL);

                    // Server query with no workspace; mClientFile and mHaveRevision keep their
                    // defaults.
                    ItemSet items = vcServer.GetItems(path, RecursionType.Full);
                    foreach (Item subItem in items.Items)
                    {
                        SourceControlFileStat fileStat = new SourceControlFileStat();
                        fileStat.mDepotFile = subItem.ServerItem;
                        fileStat.mHeadRevision = subItem.ChangesetId;

                        IntPtr ptr = System.Runtime.InteropServices.Marshal.AllocHGlobal(System.Runtime.InteropServices.Marshal.SizeOf(fileStat));
                        System.Runtime.InteropServices.Marshal.StructureToPtr(fileStat, ptr, false);
                        tfsSourceControlFileStatArray.Add(ptr);
                    }
                }
            }
            catch (Exception e)
            {
                errorMessage = "findFiles: " + e.Message;
            }
            finally
            {
                array = tfsSourceControlFileStatArray.GetEnumerator();
            }
        }

        /// <summary>
        /// Lists folders for browsing. An empty path gives team projects as fullServerURL + '/' +
        /// name, the URL form that createWorkspace turns back into '$/name'. Any other path gives
        /// its immediate subfolders as server paths.
        /// </summary>
        public void listFolders(string fullServerURL, string path, out IEnumerator array, out string errorMessage)
        {
            errorMessage = "";
            ArrayList unmanagedArray = new ArrayList();

            try
            {
                VersionControlServer vcServer = getVersionControlServer(fullServerURL);
                if (string.IsNullOrEmpty(path))
                {
                    foreach (TeamProject teamProject in vcServer.GetAllTeamProjects(true))
                    {
                        IntPtr ptr = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(fullServerURL + "/" + teamProject.Name);
                        unmanagedArray.Add(ptr);
                    }
                }
                else
                {
                    ItemSet items = vcServer.GetItems(path, RecursionType.OneLevel);
                    foreach (Item subItem in items.Items)
                    {
                        // GetItems with OneLevel also returns the folder itself. It is excluded by
                        // an exact string compare, so path must match the server's spelling to be
                        // dropped.
                        if (subItem.ItemType == ItemType.Folder && subItem.ServerItem != path)
                        {
                            IntPtr ptr = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(subItem.ServerItem);
                            unmanagedArray.Add(ptr);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                errorMessage = "listFolders: " + e.Message;
            }
            finally
            {
                array = unmanagedArray.GetEnumerator();
            }
        }

        /// <summary>
        /// Reports, for each local path, whether this workspace maps it and, if so, its server
        /// path. mClientFile is returned as given, not normalised.
        /// </summary>
        public void getMapping(string fullServerURL, string workspaceName, string[] items, out IEnumerator array, out string errorMessage)
        {
            errorMessage = "";
            ArrayList tfsSourceControlFileStatArray = new ArrayList();

            try
            {
                Workspace workspace = getWorkspace(fullServerURL, workspaceName);

                foreach (string item in items)
                {
                    SourceControlFileStat fileStat = new SourceControlFileStat();
                    fileStat.mClientFile = item;
                    fileStat.mIsMapped = workspace.IsLocalPathMapped(item);
                    if (fileStat.mIsMapped == true)
                    {
                        fileStat.mDepotFile = workspace.TryGetServerItemForLocalItem(item);
                    }

                    IntPtr ptr = System.Runtime.InteropServices.Marshal.AllocHGlobal(System.Runtime.InteropServices.Marshal.SizeOf(fileStat));
                    System.Runtime.InteropServices.Marshal.StructureToPtr(fileStat, ptr, false);
                    tfsSourceControlFileStatArray.Add(ptr);
                }
            }
            catch (Exception e)
            {
                errorMessage = "getMapping: " + e.Message;
            }
            finally
            {
                array = tfsSourceControlFileStatArray.GetEnumerator();
            }
        }

        /// <summary>
        /// Returns, as ANSI strings, the names of workspaces owned by the authorised user on this
        /// machine for which HasWorkspacePermission passes with Read, Use and CheckIn combined.
        /// </summary>
        public void availableWorkspaces(string fullServerURL, out IEnumerator array, out string errorMessage)
        {
            errorMessage = "";
            ArrayList unmanagedArray = new ArrayList();

            try
            {
                VersionControlServer vcServer = getVersionControlServer(fullServerURL);
                string computerName = System.Environment.MachineName;
                // Passing null as the name asks for workspaces of any name.
                Workspace[] workspaceList = vcServer.QueryWorkspaces(null, vcServer.AuthorizedUser, computerName);
                foreach(Workspace workspace in workspaceList)
                {
                    if (workspace.HasWorkspacePermission(WorkspacePermissions.Read | WorkspacePermissions.Use | WorkspacePermissions.CheckIn))
                    {
                        IntPtr ptr = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(workspace.Name);
                        unmanagedArray.Add(ptr);
                    }
                }
            }
            catch (Exception e)
            {
                errorMessage = "availableWorkspaces: " + e.Message;
            }
            finally
            {
                array = unmanagedArray.GetEnumerator();
            }
        }

        /// <summary>
        /// Serializes a workspace into the form string that createWorkspace reads. Folder server
        /// paths stay in '$/' form, and passing them back through createWorkspace leaves them
        /// unchanged, since they contain no URL to replace. mWorkingFolders is only assigned when
        /// the workspace has at least one folder. On failure, workspaceFormString stays empty.
        /// </summary>
        public void getWorkspaceDescription(string fullServerURL, string workspaceName, out string workspaceFormString, out string errorMessage)
        {
            errorMessage = "";
            workspaceFormString = "";
            WorkspaceDescription workspaceDescription = new WorkspaceDescription();

            try
            {
                Workspace workspace = getWorkspace(fullServerURL, workspaceName);

                workspaceDescription.mWorkspaceName = workspace.Name;
                workspaceDescription.mOwner = workspace.OwnerName;
                workspaceDescription.mComputerName = workspace.Computer;
                workspaceDescription.mLocation = workspace.IsLocal == true ? WorkspaceDescription.Location.Local : WorkspaceDescription.Location.Server;
                workspaceDescription.mComment = workspace.Comment;

                if (workspace.Folders != null && workspace.Folders.Length > 0)
                {
                    // One entry per working folder. Cloaked folders are marked Cloaked and the
                    // rest Active, the reverse of the mapping in createWorkspace.
                    workspaceDescription.mWorkingFolders = new WorkspaceDescription.WorkingFolder[workspace.Folders.Length];
                    for (int i = 0; i < workspace.Folders.Length; ++i)
                    {
                        workspaceDescription.mWorkingFolders[i] = new WorkspaceDescription.WorkingFolder();
                        workspaceDescription.mWorkingFolders[i].mSourceControlFolder = workspace.Folders[i].ServerItem;
                        workspaceDescription.mWorkingFolders[i].mLocalFolder = workspace.Folders[i].LocalItem;
                        workspaceDescription.mWorkingFolders[i].mStatus = workspace.Folders[i].IsCloaked == true ? WorkspaceDescription.WorkingFolder.Status.Cloaked : WorkspaceDescription.WorkingFolder.Status.Active;
                    }
                }

                workspaceFormString = workspaceDescription.toWorkspaceFormString();
            }
            catch (Exception e)
            {
                errorMessage = "getWorkspaceDescription: " + e.Message;
            }
        }

        /// <summary>
        /// Downloads one file, as it was at a given changeset, to destinationFile. The item is
        /// fetched including deleted states. When it was deleted at that changeset, nothing is
        /// written and errorMessage stays empty.
        /// </summary>
        public void printFile(string fullServerURL, string fileToPrint, int changesetNumber, string destinationFile, out string errorMessage)
        {
            errorMessage = "";

            try
            {
                VersionControlServer vcServer = getVersionControlServer(fullServerURL);

                Item fileItem = vcServer.GetItem(fileToPrint, new ChangesetVersionSpec(changesetNumber), DeletedState.Any);
                if (fileItem.DeletionId == 0)
                {
                    // DeletionId is always 0 on this branch, so the download asks for the
                    // non-deleted item.
                    vcServer.DownloadFile(fileToPrint, fileItem.DeletionId, new ChangesetVersionSpec(changesetNumber), destinationFile);
                }
            }
            catch (Exception e)
            {
                errorMessage = "printFile:" + e.Message;
            }
        }

        /// <summary>
        /// Refreshes status for the given paths recursively, without head actions or conflict
        /// checks, and makes no changes.
        /// </summary>
        public void updateFileStat(string fullServerURL, string workspaceName, string[] items, out IEnumerator array, out string errorMessage)
        {
            errorMessage = "";
            ArrayList tfsSourceControlFileStatArray = new ArrayList();

            try
            {
                Workspace workspace = getWorkspace(fullServerURL, workspaceName);

                List<SourceControlFileStat> fileStat = getSourceControlFileStat(workspace, items, true, false, false);
                foreach (SourceControlFileStat oneFileStat in fileStat)
                {
                    IntPtr ptr = System.Runtime.InteropServices.Marshal.AllocHGlobal(System.Runtime.InteropServices.Marshal.SizeOf(oneFileStat));
                    System.Runtime.InteropServices.Marshal.StructureToPtr(oneFileStat, ptr, false);
                    tfsSourceControlFileStatArray.Add(ptr);
                }
            }
            catch (Exception e)
            {
                errorMessage = "updateFileStat: " + e.Message;
            }
            finally
            {
                array = tfsSourceControlFileStatArray.GetEnumerator();
            }
        }

        /// <summary>
        /// Lists this workspace's pending changes under the paths, recursively, as light records
        /// holding only server path, normalised local path and action. Revision, lock and mapping
        /// fields keep their defaults.
        /// </summary>
        public void getPendingChanges(string fullServerURL, string workspaceName, string[] items, out IEnumerator array, out string errorMessage)
        {
            errorMessage = "";
            ArrayList tfsSourceControlFileStatArray = new ArrayList();

            try
            {
                Workspace workspace = getWorkspace(fullServerURL, workspaceName);

                List<ItemSpec> itemSpecList = new List<ItemSpec>();
                foreach (string itemSpec in items)
                {
                    itemSpecList.Add(new ItemSpec(itemSpec, RecursionType.Full));
                }
                foreach (PendingChange pendingChange in workspace.GetPendingChangesEnumerable(itemSpecList.ToArray()))
                {
                    SourceControlFileStat fileStat = new SourceControlFileStat();
                    fileStat.mDepotFile = pendingChange.ServerItem;
                    fileStat.mClientFile = GetProperFilePathCapitalization(pendingChange.LocalItem);
                    fileStat.mAction = SourceControlFileStat.ActionFromChangeType(pendingChange.ChangeType);

                    IntPtr ptr = System.Runtime.InteropServices.Marshal.AllocHGlobal(System.Runtime.InteropServices.Marshal.SizeOf(fileStat));
                    System.Runtime.InteropServices.Marshal.StructureToPtr(fileStat, ptr, false);
                    tfsSourceControlFileStatArray.Add(ptr);
                }
            }
            catch (Exception e)
            {
                errorMessage = "getPendingChanges: " + e.Message;
            }
            finally
            {
                array = tfsSourceControlFileStatArray.GetEnumerator();
            }
        }

        /// <summary>
        /// Locks every pending change under the paths before a submit, except those in
        /// filesToIgnore, and also locks submitKeyFile when given. The key file acts as a gate:
        /// only a failure to lock it undoes all locks and sets the message, while other files that
        /// fail to lock are just reported. With no pending changes at all, nothing is locked, not
        /// even the key file.
        /// </summary>
        public void lockPendingChangesForSubmit(string fullServerURL, string workspaceName, string[] items, string[] filesToIgnore, string submitKeyFile, out IEnumerator array, out string errorMessage)
        {
            errorMessage = "";
            ArrayList tfsSourceControlFileStatArray = new ArrayList();

            try
            {
                Workspace workspace = getWorkspace(fullServerURL, workspaceName);

                List<ItemSpec> itemSpecList = new List<ItemSpec>();
                foreach (string itemSpec in items)
                {
                    itemSpecList.Add(new ItemSpec(itemSpec, RecursionType.Full));
                }
                List<string> filesToLock = new List<string>();
                HashSet<string> filesToSkip = new HashSet<string>();
                if (filesToIgnore != null && filesToIgnore.Length > 0)
                {
                    foreach (string fileToSkip in filesToIgnore)
                    {
                        // Entries are stored as given, while pending paths are normalised before
                        // the lookup. Ignore entries must therefore already be in the normalised
                        // form (forward slashes, on-disk casing) to match; unlockPendingChanges
                        // normalises its entries instead.
                        filesToSkip.Add(fileToSkip);
                    }
                }
                bool foundPendingFileToLock = false;
                foreach (PendingChange pendingChange in workspace.GetPendingChangesEnumerable(itemSpecList.ToArray()))
                {
                    // Set for any pending change, even an ignored one, so a submit where every
                    // pending file is ignored still locks the key file.
                    foundPendingFileToLock = true;
                    if (filesToSkip.Contains(GetProperFilePathCapitalization(pendingChange.LocalItem)) == false)
                    {
                        filesToLock.Add(pendingChange.LocalItem);
                    }
                }
                if (foundPendingFileToLock == true)
                {
                    if (string.IsNullOrEmpty(submitKeyFile) == false)
                    {
                        filesToLock.Add(submitKeyFile);
                    }
                    if (filesToLock.Count > 0)
                    {
                        // Locks are requested in one call; the result is checked per file below.
                        workspace.SetLock(filesToLock.ToArray(), LockLevel.Checkin);
                    }

                    bool lockStatSuccess = true;
                    List<SourceControlFileStat> lockStat = getSourceControlFileStat(workspace, filesToLock.ToArray());
                    foreach (SourceControlFileStat oneFileStat in lockStat)
                    {
                        // The key file must be given in the normalised form of mClientFile for
                        // this compare to see it. For example, with two pending files plus the key
                        // file, if the key file's record shows no lock, all three are unlocked and
                        // their fresh status is returned with the message.
                        if (oneFileStat.mLocked == false && string.IsNullOrEmpty(submitKeyFile) == false && oneFileStat.mClientFile == submitKeyFile)
                        {
                            lockStatSuccess = false;
                            errorMessage = "Another user has a lock on the project at the moment. Please try again in a few minutes.";
                            break;
                        }
                    }
                    if (lockStatSuccess == false)
                    {
                        lockStat.Clear();
                        // The rollback releases every file in filesToLock, the key file included.
                        workspace.SetLock(filesToLock.ToArray(), LockLevel.None);
                        lockStat = getSourceControlFileStat(workspace, filesToLock.ToArray());
                    }

                    foreach (SourceControlFileStat oneFileStat in lockStat)
                    {
                        IntPtr ptr = System.Runtime.InteropServices.Marshal.AllocHGlobal(System.Runtime.InteropServices.Marshal.SizeOf(oneFileStat));
                        System.Runtime.InteropServices.Marshal.StructureToPtr(oneFileStat, ptr, false);
                        tfsSourceControlFileStatArray.Add(ptr);
                    }
                }
                else
                {
                    errorMessage = "No pending changes";
                }
            }
            catch (Exception e)
            {
                errorMessage = "lockPendingChangesForSubmit: " + e.Message;
            }
            finally
            {
                array = tfsSourceControlFileStatArray.GetEnumerator();
            }
        }

        /// <summary>
        /// Counterpart of lockPendingChangesForSubmit: releases locks on pending changes under the
        /// paths, minus filesToIgnore, plus submitKeyFile. Each file still locked afterwards adds a
        /// 'Failed to unlock' line to errorMessage. Unlike the lock method, a key file alone is
        /// enough to proceed, and 'No pending changes' is set only when the list ends up empty.
        /// </summary>
        public void unlockPendingChanges(string fullServerURL, string workspaceName, string[] items, string[] filesToIgnore, string submitKeyFile, out IEnumerator array, out string errorMessage)
        {
            errorMessage = "";
            ArrayList tfsSourceControlFileStatArray = new ArrayList();

            try
            {
                Workspace workspace = getWorkspace(fullServerURL, workspaceName);

                List<ItemSpec> itemSpecList = new List<ItemSpec>();
                foreach (string itemSpec in items)
                {
                    itemSpecList.Add(new ItemSpec(itemSpec, RecursionType.Full));
                }
                List<string> filesToLock = new List<string>();
                HashSet<string> filesToSkip = new HashSet<string>();
                if (filesToIgnore != null && filesToIgnore.Length > 0)
                {
                    foreach (string fileToSkip in filesToIgnore)
                    {
                        filesToSkip.Add(GetProperFilePathCapitalization(fileToSkip));
                    }
                }
                foreach (PendingChange pendingChange in workspace.GetPendingChangesEnumerable(itemSpecList.ToArray()))
                {
                    if (filesToSkip.Contains(GetProperFilePathCapitalization(pendingChange.LocalItem)) == false)
                    {
                        filesToLock.Add(pendingChange.LocalItem);
                    }
                }
                if (string.IsNullOrEmpty(submitKeyFile) == false)
                {
                    filesToLock.Add(submitKeyFile);
                }
                if (filesToLock.Count > 0)
                {
                    // Unlocks in one call; each file's status then decides whether a failure line
                    // is added.
                    workspace.SetLock(filesToLock.ToArray(), LockLevel.None);
                    List<SourceControlFileStat> lockStat = getSourceControlFileStat(workspace, filesToLock.ToArray());
                    foreach (SourceControlFileStat oneFileStat in lockStat)
                    {
                        IntPtr ptr = System.Runtime.InteropServices.Marshal.AllocHGlobal(System.Runtime.InteropServices.Marshal.SizeOf(oneFileStat));
                        System.Runtime.InteropServices.Marshal.StructureToPtr(oneFileStat, ptr, false);
                        tfsSourceControlFileStatArray.Add(ptr);

                        if (oneFileStat.mLocked == true)
                        {
                            // Lines accumulate, so several failures give several lines; successes
                            // add nothing.
                            errorMessage += "Failed to unlock " + oneFileStat.mClientFile + ".\n";
                        }
                    }
                }
                else
                {
                    errorMessage = "No pending changes";
                }
            }
            catch (Exception e)
            {
                errorMessage = "unlockPendingChanges: " + e.Message;
            }
            finally
            {
                array = tfsSourceControlFileStatArray.GetEnumerator();
            }
        }

        /// <summary>
        /// Sets Canceled on the server object most recently stored for this URL by
        /// getVersionControlServerAndWorkspace, which getFiles, undo, reconcileOfflineWork and
        /// resolveConflicts use. With no stored entry, the flag lands on a new server object that
        /// no running operation holds. The new connection is created first in both cases, so an
        /// invalid URL ends here with an error.
        /// </summary>
        public void cancelCurrentOperation(string fullServerURL, out string errorMessage)
        {
            errorMessage = "";

            try
            {
                VersionControlServer vcServer = getVersionControlServer(fullServerURL);
                if (mVersionControlServers.ContainsKey(fullServerURL) == true)
                {
                    vcServer = mVersionControlServers[fullServerURL];
                }
                vcServer.Canceled = true;
            }
            catch (Exception e)
            {
                errorMessage = "cancelCurrentOperation: " + e.Message;
            }
        }

        /// <summary>
        /// Records undone changes whose status is Getting or Replacing, split on
        /// DiskUpdateAttempted. Any other status, such as Deleting, is not recorded.
        /// </summary>
        private void vcServer_UndonePendingChange(object sender, PendingChangeEventArgs e)
        {
            switch (e.Status)
            {
                case OperationStatus.Getting:
                case OperationStatus.Replacing:
                    if (e.DiskUpdateAttempted == true)
                    {
                        mPendingChangesUndoneWithDiskUpdate.Add(GetProperFilePathCapitalization(e.PendingChange.LocalItem));
                    }
                    else
                    {
                        mPendingChangesUndoneWithNoDiskUpdate.Add(GetProperFilePathCapitalization(e.PendingChange.LocalItem));
                    }
                    break;
            }
        }

        /// <summary>
        /// Sorts each get event by status: Getting as added, Replacing as updated, Deleting as
        /// deleted, anything else as unhandled. Deleted and unhandled entries fall back to the
        /// source local path when the target is empty.
        /// </summary>
        private void vcServer_Getting(object sender, GettingEventArgs e)
        {
            switch (e.Status)
            {
                case OperationStatus.Getting:
                    mFilesAdded.Add(GetProperFilePathCapitalization(e.TargetLocalItem));
                    break;

                case OperationStatus.Replacing:
                    mFilesUpdated.Add(GetProperFilePathCapitalization(e.TargetLocalItem));
                    break;

                case OperationStatus.Deleting:
                    mFilesDeleted.Add(GetProperFilePathCapitalization(string.IsNullOrEmpty(e.TargetLocalItem) == false ? e.TargetLocalItem : e.SourceLocalItem));
                    break;

                default:
                    mFilesUnhandled.Add(GetProperFilePathCapitalization(string.IsNullOrEmpty(e.TargetLocalItem) == false ? e.TargetLocalItem : e.SourceLocalItem));
                    break;
            }
        }

        /// <summary>
        /// Single-path status with no head action and no conflict check; renameFile uses it.
        /// </summary>
        private SourceControlFileStat getSourceControlFileStat(Workspace ws, string item)
        {
            return getSourceControlFileStat(ws, item, false, false);
        }

        /// <summary>
        /// Single-path version of the array overload below, following the same steps for one
        /// non-recursive item spec, with conflicts queried for that path alone. It returns the
        /// first record the dictionary enumerates, and for a moved file the dictionary can hold
        /// both a target and a MovedFrom record. For an empty path, or when no records are found,
        /// it returns a default record.
        /// </summary>
        private SourceControlFileStat getSourceControlFileStat(Workspace ws, string item, bool includeHeadAction, bool checkForConflict)
        {
            if (item != null && item.Length > 0)
            {
                IDictionary<string, SourceControlFileStat> fileStatDict = new Dictionary<string, SourceControlFileStat>();
                IDictionary<int, List<string>> fileHeadRevisions = new Dictionary<int, List<string>>();

                ItemSpec[] itemSpecArr = new ItemSpec[1];
                itemSpecArr[0] = new ItemSpec(item, RecursionType.None);
                // Files only, in any deleted state, for one non-recursive spec.
                ExtendedItem[][] items = ws.GetExtendedItems(itemSpecArr, DeletedState.Any, ItemType.File);
                foreach (ExtendedItem[] subItems in items)
                {
                    foreach (ExtendedItem extendedItem in subItems)
                    {
                        string localPath = ws.TryGetLocalItemForServerItem(extendedItem.TargetServerItem);
                        string movedFrom = string.IsNullOrEmpty(extendedItem.SourceServerItem) == false && extendedItem.TargetServerItem != extendedItem.SourceServerItem ? ws.TryGetLocalItemForServerItem(extendedItem.SourceServerItem) : "";

                        SourceControlFileStat fileStat = new SourceControlFileStat();
                        fileStat.mClientFile = GetProperFilePathCapitalization(localPath);
                        fileStat.mMovedFile = GetProperFilePathCapitalization(movedFrom);
                        fileStat.mDepotFile = extendedItem.TargetServerItem;
                        fileStat.mAction = SourceControlFileStat.ActionFromChangeType(extendedItem.ChangeType);
                        fileStat.mHaveRevision = extendedItem.VersionLocal;
                        fileStat.mHeadRevision = extendedItem.VersionLatest;
                        fileStat.mIsMapped = string.IsNullOrEmpty(localPath) == false && ws.IsLocalPathMapped(localPath);
                        fileStat.mLocked = (extendedItem.ChangeType & ChangeType.Lock) != 0;
                        fileStat.mOtherUserStatListString = "";

                        if (fileHeadRevisions.ContainsKey(extendedItem.VersionLatest) == false)
                        {
                            fileHeadRevisions.Add(extendedItem.VersionLatest, new List<string>());
                        }
                        fileHeadRevisions[extendedItem.VersionLatest].Add(extendedItem.TargetServerItem);
                        if (fileStatDict.ContainsKey(extendedItem.TargetServerItem) == false)
                        {
                            fileStatDict.Add(extendedItem.TargetServerItem, fileStat);
                        }

                        if (fileStat.mAction == SourceControlFileStat.Action.MovedTo || fileStat.mAction == SourceControlFileStat.Action.MoveEdit)
                        {
                            SourceControlFileStat movedFromFileStat = new SourceControlFileStat();
                            movedFromFileStat.mClientFile = GetProperFilePathCapitalization(ws.TryGetLocalItemForServerItem(extendedItem.SourceServerItem));
                            movedFromFileStat.mDepotFile = extendedItem.SourceServerItem;
                            movedFromFileStat.mAction = SourceControlFileStat.Action.MovedFrom;
                            movedFromFileStat.mHaveRevision = extendedItem.VersionLocal;
                            movedFromFileStat.mHeadRevision = extendedItem.VersionLatest;
                            movedFromFileStat.mIsMapped = true;
                            movedFromFileStat.mLocked = (extendedItem.ChangeType & ChangeType.Lock) != 0;
                            movedFromFileStat.mOtherUserStatListString = "";

                            if (fileHeadRevisions.ContainsKey(extendedItem.VersionLatest) == false)
                            {
                                fileHeadRevisions.Add(extendedItem.VersionLatest, new List<string>());
                            }
                            fileHeadRevisions[extendedItem.VersionLatest].Add(extendedItem.SourceServerItem);
                            if (fileStatDict.ContainsKey(extendedItem.SourceServerItem) == false)
                            {
                                fileStatDict.Add(extendedItem.SourceServerItem, movedFromFileStat);
                            }
                            else if (fileStatDict[extendedItem.SourceServerItem].mAction == SourceControlFileStat.Action.None)
                            {
                                // This is a nasty case, moving a file out of where we are looking for it, too late now :(
                                fileStatDict[extendedItem.SourceServerItem] = movedFromFileStat;
                            }
                        }
                    }
                }

                if (checkForConflict == true)
                {
                    // Conflicts are queried for this single path, non-recursively.
                    Conflict[] conflicts = ws.QueryConflicts(new string[] { item }, false);
                    if (conflicts != null)
                    {
                        foreach (Conflict conflict in conflicts)
                        {
                            if (fileStatDict.ContainsKey(conflict.YourServerItemSource))
                            {
                                SourceControlFileStat stat = fileStatDict[conflict.YourServerItemSource];
                                stat.mHasUnresolvedConflicts = true;
                                stat.mBaseRevision = conflict.BaseVersion;
                                fileStatDict[conflict.YourServerItemSource] = stat;
                            }
                        }
                    }
                }

                if (includeHeadAction == true)
                {
                    foreach (int beVersion in fileHeadRevisions.Keys)
                    {
                        if (beVersion != 0)
                        {
                            Changeset backendHeadChangeset = ws.VersionControlServer.GetChangeset(beVersion, true, false, true);
                            for (int i = 0; i < fileHeadRevisions[beVersion].Count; ++i)
                            {
                                string beItem = fileHeadRevisions[beVersion][i];
                                foreach (Change change in backendHeadChangeset.Changes)
                                {
                                    if (change.Item.ItemType != ItemType.Folder && change.Item.ServerItem == beItem)
                                    {
                                        SourceControlFileStat stat = fileStatDict[beItem];
                                        stat.mHeadAction = SourceControlFileStat.ActionFromChangeType(change.ChangeType);
                                        fileStatDict[beItem] = stat;
                                        break;
                                    }
                                }
                            }
                        }
                    }
                }

                List<SourceControlFileStat.OtherUserStat> otherUserList = new List<SourceControlFileStat.OtherUserStat>();
                // Other workspaces' changes on this path, formatted as in the array overload.
                PendingSet[] pendingSets = ws.VersionControlServer.QueryPendingSets(new string[] { item }, RecursionType.None, null, null);
                foreach (PendingSet pendingSet in pendingSets)
                {
                    if (pendingSet.Type != PendingSetType.Shelveset)
                    {
                        if (pendingSet.Name != ws.Name || pendingSet.OwnerName != ws.OwnerName || pendingSet.Computer != ws.Computer)
                        {
                            foreach (PendingChange pendingChange in pendingSet.PendingChanges)
                            {
                                if (fileStatDict.ContainsKey(pendingChange.ServerItem))
                                {
                                    SourceControlFileStat stat = fileStatDict[pendingChange.ServerItem];
                                    stat.mOtherUserStatListString += pendingSet.OwnerName + "," + (int)SourceControlFileStat.ActionFromChangeType(pendingChange.ChangeType) + "," + (pendingChange.IsLock ? "Locked" : "") + ";";
                                    fileStatDict[pendingChange.ServerItem] = stat;
                                }
                            }
                        }
                    }
                }

                if (fileStatDict.Count > 0)
                {
                    return new List<SourceControlFileStat>(fileStatDict.Values)[0];
                }
                else
                {
                    return new SourceControlFileStat();
                }
            }
            else
            {
                return new SourceControlFileStat();
            }
        }

        private List<SourceControlFileStat> getSourceControlFileStat(Workspace ws, string[] items)
        {
            return getSourceControlFileStat(ws, items, false, false, false);
        }

        /// <summary>
        /// Builds status records for the given paths, keyed by server path so each server item
        /// appears once. The steps run in order: extended items, deleted ones included, give the
        /// base record plus a MovedFrom record for moved files; then optional conflict flags; then
        /// an optional head action from each head changeset; and finally a summary of other
        /// workspaces' pending changes. Null or empty input gives an empty list.
        /// </summary>
        private List<SourceControlFileStat> getSourceControlFileStat(Workspace ws, string[] items, bool recursive, bool includeHeadAction, bool checkForConflict)
        {
            if (items != null && items.Length > 0)
            {
                IDictionary<string, SourceControlFileStat> fileStatDict = new Dictionary<string, SourceControlFileStat>();
                IDictionary<int, List<string>> fileHeadRevisions = new Dictionary<int, List<string>>();

                List<ItemSpec> itemSpecList = new List<ItemSpec>();
                foreach (string itemSpec in items)
                {
                    itemSpecList.Add(new ItemSpec(itemSpec, recursive == true ? RecursionType.Full : RecursionType.None));
                }
                // Files only, in any deleted state, so items deleted on the server still get
                // records.
                ExtendedItem[][] extendedItems = ws.GetExtendedItems(itemSpecList.ToArray(), DeletedState.Any, ItemType.File);
                foreach (ExtendedItem[] extendedItemArr in extendedItems)
                {
                    foreach (ExtendedItem extendedItem in extendedItemArr)
                    {
                        string localPath = ws.TryGetLocalItemForServerItem(extendedItem.TargetServerItem);
                        // mMovedFile is filled only when the source server path differs from the
                        // target, that is, when the item has been moved.
                        string movedFrom = string.IsNullOrEmpty(extendedItem.SourceServerItem) == false && extendedItem.TargetServerItem != extendedItem.SourceServerItem ? ws.TryGetLocalItemForServerItem(extendedItem.SourceServerItem) : "";

                        SourceControlFileStat fileStat = new SourceControlFileStat();
                        fileStat.mClientFile = GetProperFilePathCapitalization(localPath);
                        fileStat.mMovedFile = GetProperFilePathCapitalization(movedFrom);
                        fileStat.mDepotFile = extendedItem.TargetServerItem;
                        fileStat.mAction = SourceControlFileStat.ActionFromChangeType(extendedItem.ChangeType);
                        fileStat.mHaveRevision = extendedItem.VersionLocal;
                        fileStat.mHeadRevision = extendedItem.VersionLatest;
                        // mIsMapped requires a non-empty local path that IsLocalPathMapped
                        // accepts.
                        fileStat.mIsMapped = string.IsNullOrEmpty(localPath) == false && ws.IsLocalPathMapped(localPath);
                        // mLocked reads the Lock bit of this workspace's own change type. Locks
                        // held elsewhere show only in mOtherUserStatListString.
                        fileStat.mLocked = (extendedItem.ChangeType & ChangeType.Lock) != 0;
                        fileStat.mOtherUserStatListString = "";

                        // fileHeadRevisions groups server paths by head version so each changeset
                        // is fetched once. Three files at head 42 and one at 57 cost two
                        // GetChangeset calls.
                        if (fileHeadRevisions.ContainsKey(extendedItem.VersionLatest) == false)
                        {
                            fileHeadRevisions.Add(extendedItem.VersionLatest, new List<string>());
                        }
                        fileHeadRevisions[extendedItem.VersionLatest].Add(extendedItem.TargetServerItem);
                        // The first record for a server path wins; a later duplicate from
                        // overlapping item specs is ignored.
                        if (fileStatDict.ContainsKey(extendedItem.TargetServerItem) == false)
                        {
                            fileStatDict.Add(extendedItem.TargetServerItem, fileStat);
                        }

                        // A moved file also yields a MovedFrom record for its source path, sharing
                        // the target's versions and lock bit.
                        if (fileStat.mAction == SourceControlFileStat.Action.MovedTo || fileStat.mAction == SourceControlFileStat.Action.MoveEdit)
                        {
                            SourceControlFileStat movedFromFileStat = new SourceControlFileStat();
                            movedFromFileStat.mClientFile = GetProperFilePathCapitalization(ws.TryGetLocalItemForServerItem(extendedItem.SourceServerItem));
                            movedFromFileStat.mDepotFile = extendedItem.SourceServerItem;
                            movedFromFileStat.mAction = SourceControlFileStat.Action.MovedFrom;
                            movedFromFileStat.mHaveRevision = extendedItem.VersionLocal;
                            movedFromFileStat.mHeadRevision = extendedItem.VersionLatest;
                            movedFromFileStat.mIsMapped = true;
                            movedFromFileStat.mLocked = (extendedItem.ChangeType & ChangeType.Lock) != 0;
                            movedFromFileStat.mOtherUserStatListString = "";

                            if (fileHeadRevisions.ContainsKey(extendedItem.VersionLatest) == false)
                            {
                                fileHeadRevisions.Add(extendedItem.VersionLatest, new List<string>());
                            }
                            fileHeadRevisions[extendedItem.VersionLatest].Add(extendedItem.SourceServerItem);
                            if (fileStatDict.ContainsKey(extendedItem.SourceServerItem) == false)
                            {
                                fileStatDict.Add(extendedItem.SourceServerItem, movedFromFileStat);
                            }
                            else if (fileStatDict[extendedItem.SourceServerItem].mAction == SourceControlFileStat.Action.None)
                            {
                                // This is a nasty case, moving a file out of where we are looking for it, too late now :(
                                fileStatDict[extendedItem.SourceServerItem] = movedFromFileStat;
                            }
                        }
                    }
                }

                if (checkForConflict == true)
                {
                    // Conflicts use the same recursion as the item specs and are matched to
                    // records by YourServerItemSource. Conflicts on paths without a record are
                    // ignored.
                    Conflict[] conflicts = ws.QueryConflicts(items, recursive);
                    if (conflicts != null)
                    {
                        foreach (Conflict conflict in conflicts)
                        {
                            if (fileStatDict.ContainsKey(conflict.YourServerItemSource))
                            {
                                SourceControlFileStat stat = fileStatDict[conflict.YourServerItemSource];
                                stat.mHasUnresolvedConflicts = true;
                                stat.mBaseRevision = conflict.BaseVersion;
                                fileStatDict[conflict.YourServerItemSource] = stat;
                            }
                        }
                    }
                }

                if (includeHeadAction == true)
                {
                    foreach (int beVersion in fileHeadRevisions.Keys)
                    {
                        // A head version of 0 has no changeset to fetch and is skipped. For the
                        // others, the first non-folder change on the exact server path sets
                        // mHeadAction.
                        if (beVersion != 0)
                        {
                            Changeset backendHeadChangeset = ws.VersionControlServer.GetChangeset(beVersion, true, false, true);
                            for (int i = 0; i < fileHeadRevisions[beVersion].Count; ++i)
                            {
                                string beItem = fileHeadRevisions[beVersion][i];
                                foreach (Change change in backendHeadChangeset.Changes)
                                {
                                    if (change.Item.ItemType != ItemType.Folder && change.Item.ServerItem == beItem)
                                    {
                                        SourceControlFileStat stat = fileStatDict[beItem];
                                        stat.mHeadAction = SourceControlFileStat.ActionFromChangeType(change.ChangeType);
                                        fileStatDict[beItem] = stat;
                                        break;
                                    }
                                }
                            }
                        }
                    }
                }

                List<SourceControlFileStat.OtherUserStat> otherUserList = new List<SourceControlFileStat.OtherUserStat>();

                // Pending sets are queried with RecursionType.None regardless of recursive, so
                // only changes on the listed paths themselves are found. Shelvesets are skipped,
                // as is this workspace (same name, owner and computer). Each remaining change
                // appends 'owner,action,Locked;', with action as its integer value and Locked left
                // empty when there is no lock. Two other users give, for example,
                // 'userA,<n>,Locked;userB,<n>,;'.
                PendingSet[] pendingSets = ws.VersionControlServer.QueryPendingSets(items, RecursionType.None, null, null);
                foreach (PendingSet pendingSet in pendingSets)
                {
                    if (pendingSet.Type != PendingSetType.Shelveset)
                    {
                        if (pendingSet.Name != ws.Name || pendingSet.OwnerName != ws.OwnerName || pendingSet.Computer != ws.Computer)
                        {
                            foreach (PendingChange pendingChange in pendingSet.PendingChanges)
                            {
                                if (fileStatDict.ContainsKey(pendingChange.ServerItem))
                                {
                                    SourceControlFileStat stat = fileStatDict[pendingChange.ServerItem];
                                    stat.mOtherUserStatListString += pendingSet.OwnerName + "," + (int)SourceControlFileStat.ActionFromChangeType(pendingChange.ChangeType) + "," + (pendingChange.IsLock ? "Locked" : "") + ";";
                                    fileStatDict[pendingChange.ServerItem] = stat;
                                }
                            }
                        }
                    }
                }

                // The returned list follows the dictionary's enumeration, not the order of items.
                return new List<SourceControlFileStat>(fileStatDict.Values);
            }
            else
            {
                return new List<SourceControlFileStat>();
            }
        }

        /// <summary>
        /// Matches a path against file type suffixes. Only a first entry of exactly '*.*' is a
        /// wildcard; every other entry uses a case-sensitive EndsWith. So '.png' matches 'a/b.png'
        /// but not 'a/b.PNG', and '*.png' would need those literal characters at the end. Null or
        /// empty input gives false.
        /// </summary>
        private bool isFileOfType(string file, string[] fileTypes)
        {
            if (string.IsNullOrEmpty(file) == true || fileTypes == null || fileTypes.Length == 0)
            {
                return false;
            }

            if (fileTypes[0] == "*.*")
            {
                return true;
            }

            foreach (string fileType in fileTypes)
            {
                if (file.EndsWith(fileType) == true)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Keeps the files isFileOfType accepts, in input order. reconcileOfflineWork uses it to
        /// pick which edits and deletes get check-in locks.
        /// </summary>
        private List<string> filesOfFileType(List<string> files, string[] fileTypes)
        {
            List<string> fileListOfType = new List<string>();
            foreach (string file in files)
            {
                if (isFileOfType(file, fileTypes) == true)
                {
                    fileListOfType.Add(file);
                }
            }
            return fileListOfType;
        }

        /// <summary>
        /// Validates the URL as absolute, opens a new project collection on each call, and returns
        /// its version control service. Nothing is cached here, so each call yields a separate
        /// server object.
        /// </summary>
        private VersionControlServer getVersionControlServer(string fullServerURL)
        {
            System.Uri uri;
            bool result = System.Uri.TryCreate(fullServerURL, UriKind.Absolute, out uri);
            if (result == false)
            {
                // An invalid or relative URL throws here, before any connection is made.
                throw new Exception("Invalid server url(" + fullServerURL + ").");
            }

            TfsTeamProjectCollection projectCollection = new TfsTeamProjectCollection(uri);
            if (projectCollection == null)
            {
                throw new Exception("Failed to create TfsTeamProjectCollection for url(" + fullServerURL + ").");
            }

            VersionControlServer vcServer = projectCollection.GetService<VersionControlServer>();
            if (vcServer == null)
            {
                throw new Exception("Failed to create VersionControlServer for url(" + fullServerURL + ").");
            }

            return vcServer;
        }

        /// <summary>
        /// Finds the workspace by name, owned by the authorised user on this machine, through a
        /// server query. An empty name throws here. A null name may reach .Length and throw
        /// NullReferenceException, which the calling method's catch reports.
        /// </summary>
        private Workspace getWorkspace(string fullServerURL, string workspaceName)
        {
            VersionControlServer vcServer = getVersionControlServer(fullServerURL);
            string computerName = System.Environment.MachineName;
            Workspace[] workspaces = vcServer.QueryWorkspaces(workspaceName, vcServer.AuthorizedUser, computerName);
            if (workspaces == null || workspaces.Length == 0 || workspaceName.Length == 0)
            {
                throw new Exception("Failed to retrieve Workspace for url(" + fullServerURL + "), workspace(" + workspaceName + ") and user(" + vcServer.AuthorizedUser + ").");
            }
            // If several workspaces match, the first is used.
            return workspaces[0];
        }

        /// <summary>
        /// Unlike getWorkspace, this resolves the workspace from the local workspace cache through
        /// Workstation.Current. The server is stored for cancelCurrentOperation before the lookup,
        /// replacing any earlier entry for the URL, so it stays the latest entry even if the lookup
        /// then fails.
        /// </summary>
        private void getVersionControlServerAndWorkspace(string fullServerURL, string workspaceName, out VersionControlServer vcServer, out Workspace workspace)
        {
            vcServer = getVersionControlServer(fullServerURL);
            mVersionControlServers[fullServerURL] = vcServer;
            WorkspaceInfo workspaceInfo = Workstation.Current.GetLocalWorkspaceInfo(vcServer, workspaceName, vcServer.AuthorizedUser);
            if (workspaceInfo == null)
            {
                throw new Exception("Failed to create WorkspaceInfo for url(" + fullServerURL + "), workspace(" + workspaceName + ") and user(" + vcServer.AuthorizedUser + ").");
            }

            workspace = vcServer.GetWorkspace(workspaceInfo);
            if (workspace == null)
            {
                throw new Exception("Failed to create Workspace for url(" + fullServerURL + "), workspace(" + workspaceName + ") and user(" + vcServer.AuthorizedUser + ").");
            }
        }

        /// <summary>
        /// Rebuilds a directory path with on-disk casing by walking up to the root and, at each
        /// level, asking the parent for the child by name. The root keeps the spelling it was
        /// given. A directory missing on disk makes GetDirectories return nothing, so [0] throws
        /// IndexOutOfRangeException.
        /// </summary>
        private static string GetProperDirectoryCapitalization(System.IO.DirectoryInfo dirInfo)
        {
            System.IO.DirectoryInfo parentDirInfo = dirInfo.Parent;
            if (null == parentDirInfo)
                return dirInfo.Name;
            return System.IO.Path.Combine(GetProperDirectoryCapitalization(parentDirInfo), parentDirInfo.GetDirectories(dirInfo.Name)[0].Name);
        }

        /// <summary>
        /// Normalises a local path to on-disk casing with forward slashes. Directory parts are
        /// always corrected; the file name only when the file exists, otherwise it keeps the given
        /// casing. For example, 'C:\Work\readme.TXT' stored on disk as 'C:\work\README.txt' becomes
        /// 'C:/work/README.txt', with the drive part keeping its given spelling. Null or empty
        /// input is returned unchanged.
        /// </summary>
        private static string GetProperFilePathCapitalization(string filename)
        {
            if (filename == null || filename.Length == 0)
            {
                return filename;
            }

            System.IO.FileInfo fileInfo = new System.IO.FileInfo(filename);
            System.IO.DirectoryInfo dirInfo = fileInfo.Directory;
            string relativeFilename = fileInfo.Name;
            if (fileInfo.Exists == true)
            {
                // GetFiles by name returns the on-disk spelling. It is only used when the file
                // exists, since the array would otherwise be empty.
                relativeFilename = dirInfo.GetFiles(fileInfo.Name)[0].Name;
            }
            string fullNameCorrectedCapitalization = System.IO.Path.Combine(GetProperDirectoryCapitalization(dirInfo), relativeFilename);
            // Backslashes become forward slashes, the form that comparisons against reported
            // client paths rely on.
            return fullNameCorrectedCapitalization.Replace("\\", "/");
        }
    }
}
