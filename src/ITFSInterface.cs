/*
 * Declares a COM-exposed contract for a version-control client, with no implementation here. Every
 * method returns void and gives back results only through out parameters. Each one ends with an
 * out string for the error text, and most also return an out IEnumerator of per-item results.
 * Every call takes the server URL first, and most then take a workspace name, so each call names
 * its own target.
 */
using System;

using System.Runtime.InteropServices;

namespace tfsclient
{
    /// <summary>
    /// The fixed GUID is the interface's COM identity. Because an IUnknown-based interface is bound
    /// by vtable slot order rather than by name, reordering, inserting or changing members breaks
    /// existing COM callers. It also offers no IDispatch late binding.
    /// </summary>
    [Guid("0E6EC0D6-466D-4745-A0EE-369787EED61E"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [ComVisible(true)]
    public interface ITFSInterface
    {
        /// <summary>
        /// Results come back as a non-generic IEnumerator, so the element type is not fixed by the
        /// signature and callers must know what to expect.
        /// </summary>
        void addFiles(string fullServerURL, string workspaceName, string[] items, out System.Collections.IEnumerator array, out string errorMessage);
        void deleteFiles(string fullServerURL, string workspaceName, string[] items, out System.Collections.IEnumerator array, out string errorMessage);
        void editFiles(string fullServerURL, string workspaceName, string[] items, string[] exclusiveCheckoutFileTypes, bool addIfNotInSourceControl, out System.Collections.IEnumerator array, out string errorMessage);
        void renameFile(string fullServerURL, string workspaceName, string oldPath, string newPath, out System.Collections.IEnumerator array, out string errorMessage);
        /// <summary>
        /// Besides the general array, results are split into added, updated, deleted and unhandled
        /// enumerators. previewOnly is an input even though it sits among the out parameters.
        /// </summary>
        void getFiles(string fullServerURL, string workspaceName, string[] items, string[] itemsToReadd, out System.Collections.IEnumerator array, out System.Collections.IEnumerator addedFiles, out System.Collections.IEnumerator updatedFiles, out System.Collections.IEnumerator deletedFiles, out System.Collections.IEnumerator unhandledFiles, bool previewOnly, out string errorMessage);
        /// <summary>
        /// Undone files are reported twice over: once in array, and again split by whether the disk
        /// copy was updated.
        /// </summary>
        void undo(string fullServerURL, string workspaceName, string[] items, bool updateDisk, bool undoIfUnchanged, out System.Collections.IEnumerator array, out System.Collections.IEnumerator filesUndoneWithDiskUpdate, out System.Collections.IEnumerator filesUndoneWithoutDiskUpdate, out string errorMessage);
        void checkinFiles(string fullServerURL, string workspaceName, string[] items, string comment, out System.Collections.IEnumerator array, out string errorMessage);
        void lockFiles(string fullServerURL, string workspaceName, string[] items, out System.Collections.IEnumerator array, out string errorMessage);
        void unlockFiles(string fullServerURL, string workspaceName, string[] items, out System.Collections.IEnumerator array, out string errorMessage);
        void reconcileOfflineWork(string fullServerURL, string workspaceName, string[] items, string[] exclusiveCheckoutFileTypes, out System.Collections.IEnumerator array, out string errorMessage);
        void resolveConflicts(string fullServerURL, string workspaceName, string[] acceptYours, string[] acceptTheirs, out System.Collections.IEnumerator array, out System.Collections.IEnumerator resolvedFiles, out string errorMessage);
        /// <summary>
        /// Takes a workspace form string, the same kind of value getWorkspaceDescription returns,
        /// and returns no item list.
        /// </summary>
        void createWorkspace(string fullServerURL, string workspaceFormString, out string errorMessage);
        void findFiles(string fullServerURL, string workspaceName, string path, out System.Collections.IEnumerator array, out string errorMessage);
        void listFolders(string fullServerURL, string path, out System.Collections.IEnumerator array, out string errorMessage);
        void getMapping(string fullServerURL, string workspaceName, string[] items, out System.Collections.IEnumerator array, out string errorMessage);
        void availableWorkspaces(string fullServerURL, out System.Collections.IEnumerator array, out string errorMessage);
        void getWorkspaceDescription(string fullServerURL, string workspaceName, out string workspaceFormString, out string errorMessage);
        /// <summary>
        /// Takes a numeric changeset and a destination path, and returns only the error text.
        /// </summary>
        void printFile(string fullServerURL, string fileToPrint, int changesetNumber, string destinationFile, out string errorMessage);
        void updateFileStat(string fullServerURL, string workspaceName, string[] items, out System.Collections.IEnumerator array, out string errorMessage);

        void getPendingChanges(string fullServerURL, string workspaceName, string[] items, out System.Collections.IEnumerator array, out string errorMessage);
        /// <summary>
        /// Shares its parameter list with unlockPendingChanges, so the two can be called with the
        /// same items, ignore list and key file.
        /// </summary>
        void lockPendingChangesForSubmit(string fullServerURL, string workspaceName, string[] items, string[] filesToIgnore, string submitKeyFile, out System.Collections.IEnumerator array, out string errorMessage);
        void unlockPendingChanges(string fullServerURL, string workspaceName, string[] items, string[] filesToIgnore, string submitKeyFile, out System.Collections.IEnumerator array, out string errorMessage);

        /// <summary>
        /// Takes only the server URL, not a workspace.
        /// </summary>
        void cancelCurrentOperation(string fullServerURL, out string errorMessage);
    }
}
