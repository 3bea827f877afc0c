/*
 * Exercises getting files into a second workspace, resolving the conflicts that getting leaves,
 * undoing pending changes and canceling a get, all through host.mTfs calls against the in-memory
 * server. Fixture helpers build on one another: gotten makes workspaces ws and ws2, commits three
 * files from ws and gets them into ws2; changeOnServer checks in an add, an edit and a delete from
 * ws; conflicted pends an edit in ws2 before that check-in and then gets again. Each Host is
 * disposed by its using block.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Xunit;

namespace tfsclient.Tests
{
    public class GetTests
    {
        /// <summary>
        /// Results of the latest getFiles call, overwritten on every call, so a test must read them
        /// right after the call it checks.
        /// </summary>
        private List<string> mAdded;
        private List<string> mUpdated;
        private List<string> mDeleted;
        private List<string> mUnhandled;
        private List<SourceControlFileStat> mRecords;

        /// <summary>
        /// Always runs on workspace ws2 over its whole local folder and turns each returned
        /// enumerator into a list. itemsToReadd is passed through as given, and checking
        /// errorMessage is left to the caller.
        /// </summary>
        private List<SourceControlFileStat> getFiles(Host host, string[] itemsToReadd, bool previewOnly, out string errorMessage)
        {
            IEnumerator array;
            IEnumerator added;
            IEnumerator updated;
            IEnumerator deleted;
            IEnumerator unhandled;
            host.mTfs.getFiles(host.mUrl, "ws2", new string[] { host.path("ws2") }, itemsToReadd, out array, out added, out updated, out deleted, out unhandled, previewOnly, out errorMessage);
            mAdded = Host.strings(added);
            mUpdated = Host.strings(updated);
            mDeleted = Host.strings(deleted);
            mUnhandled = Host.strings(unhandled);
            mRecords = Host.records(array);
            return mRecords;
        }

        /// <summary>
        /// Dispatches on method: "edit", "delete" and "add" go to the matching mTfs call, and any
        /// other string, such as "checkin", checks the files in with comment "c". The error message
        /// is dropped, so a failing call shows only in the returned records.
        /// </summary>
        private static List<SourceControlFileStat> call(Host host, string method, string workspace, params string[] files)
        {
            IEnumerator array;
            string errorMessage;
            // Paths are written relative to the host and resolved by host.path here.
            string[] paths = Array.ConvertAll(files, host.path);
            if (method == "edit")
            {
                host.mTfs.editFiles(host.mUrl, workspace, paths, null, false, out array, out errorMessage);
            }
            else if (method == "delete")
            {
                host.mTfs.deleteFiles(host.mUrl, workspace, paths, out array, out errorMessage);
            }
            else if (method == "add")
            {
                host.mTfs.addFiles(host.mUrl, workspace, paths, out array, out errorMessage);
            }
            else
            {
                host.mTfs.checkinFiles(host.mUrl, workspace, paths, "c", out array, out errorMessage);
            }
            return Host.records(array);
        }

        /// <summary>
        /// ws checks in a.txt, b.txt and c.txt, and ws2, on the same server folder, gets them.
        /// </summary>
        private Host gotten()
        {
            Host host = new Host();
            host.createWorkspace("ws", "ws");
            host.createWorkspace("ws2", "ws2");
            // Only ws commits, so a.txt, b.txt and c.txt all share its first changeset. The get
            // below then copies them into ws2 at that version.
            host.commit("ws", "ws/a.txt", "ws/b.txt", "ws/c.txt");
            string errorMessage;
            // The error message of this fixture get is not checked.
            getFiles(host, null, false, out errorMessage);
            return host;
        }

        /// <summary>
        /// ws adds d.txt, edits a.txt and deletes b.txt in one check-in.
        /// </summary>
        private static void changeOnServer(Host host)
        {
            // The edit is pended before the file is written, so the new content is what the
            // check-in reads.
            call(host, "edit", "ws", "ws/a.txt");
            host.write("ws/a.txt", "new a");
            call(host, "delete", "ws", "ws/b.txt");
            // d.txt must exist on disk before the add, because an add is only pended for an
            // existing mapped file.
            host.write("ws/d.txt", "d");
            call(host, "add", "ws", "ws/d.txt");
            // One check-in call over all three files makes them a single changeset, the second
            // one, after the first commit.
            call(host, "checkin", "ws", "ws/a.txt", "ws/b.txt", "ws/d.txt");
        }

        /// <summary>
        /// ws2 edits a.txt, and ws then checks in its own edit of it.
        /// </summary>
        private Host conflicted()
        {
            Host host = gotten();
            // ws2 pends its edit while its base for a.txt is still changeset 1. The check-in below
            // then makes changeset 2 the newest, so the get that follows finds a pending change on
            // an outdated file and records a conflict instead of overwriting "mine".
            call(host, "edit", "ws2", "ws2/a.txt");
            host.write("ws2/a.txt", "mine");
            changeOnServer(host);
            string errorMessage;
            getFiles(host, null, false, out errorMessage);
            return host;
        }

        private List<string> resolveConflicts(Host host, string[] acceptYours, string[] acceptTheirs)
        {
            IEnumerator array;
            IEnumerator resolved;
            string errorMessage;
            host.mTfs.resolveConflicts(host.mUrl, "ws2", Array.ConvertAll(acceptYours, host.path), Array.ConvertAll(acceptTheirs, host.path), out array, out resolved, out errorMessage);
            Host.records(array);
            // The resolve itself must succeed. The returned list holds the paths reported as
            // resolved.
            Assert.Equal("", errorMessage);
            return Host.strings(resolved);
        }

        private static List<SourceControlFileStat> undo(Host host, string file, bool updateDisk, bool undoIfUnchanged, out List<string> withDiskUpdate, out List<string> withoutDiskUpdate)
        {
            IEnumerator array;
            IEnumerator with;
            IEnumerator without;
            string errorMessage;
            host.mTfs.undo(host.mUrl, "ws2", new string[] { host.path(file) }, updateDisk, undoIfUnchanged, out array, out with, out without, out errorMessage);
            withDiskUpdate = Host.strings(with);
            withoutDiskUpdate = Host.strings(without);
            // Like resolveConflicts, this always works on ws2 and fails the test on any error
            // message.
            Assert.Equal("", errorMessage);
            return Host.records(array);
        }

        [Fact]
        public void GetFilesWritesAddsEditsAndDeletes()
        {
            using (Host host = gotten())
            {
                changeOnServer(host);
                string errorMessage;
                // c.txt is unchanged on the server and is passed as an item to readd. The last
                // assertion expects it to come back with a pending edit.
                List<SourceControlFileStat> records = getFiles(host, new string[] { host.path("ws2/c.txt") }, false, out errorMessage);
                // Each server change lands in exactly one list: the new d.txt in added, the edited
                // a.txt in updated and the deleted b.txt in deleted, with head actions to match.
                Assert.Equal(new List<string> { host.path("ws2/d.txt") }, mAdded);
                Assert.Equal(new List<string> { host.path("ws2/a.txt") }, mUpdated);
                Assert.Equal(new List<string> { host.path("ws2/b.txt") }, mDeleted);
                Assert.Empty(mUnhandled);
                Assert.Equal("d", host.read("ws2/d.txt"));
                Assert.Equal("new a", host.read("ws2/a.txt"));
                Assert.False(System.IO.File.Exists(host.path("ws2/b.txt")));
                Assert.Equal(SourceControlFileStat.Action.Add, Host.find(records, host.path("ws2/d.txt")).mHeadAction);
                Assert.Equal(SourceControlFileStat.Action.Edit, Host.find(records, host.path("ws2/a.txt")).mHeadAction);
                Assert.Equal(SourceControlFileStat.Action.Delete, Host.find(records, host.path("ws2/b.txt")).mHeadAction);
                Assert.Equal(SourceControlFileStat.Action.Edit, Host.find(records, host.path("ws2/c.txt")).mAction);
            }
        }

        [Fact]
        public void GetFilesPreviewChangesNothing()
        {
            using (Host host = gotten())
            {
                changeOnServer(host);
                string errorMessage;
                // A preview still fills the lists, but no file is written or removed. a.txt still
                // reads "ws/a.txt", the content the first commit gave it.
                getFiles(host, null, true, out errorMessage);
                Assert.Equal(new List<string> { host.path("ws2/d.txt") }, mAdded);
                Assert.Equal(new List<string> { host.path("ws2/b.txt") }, mDeleted);
                Assert.Equal("ws/a.txt", host.read("ws2/a.txt"));
                Assert.True(System.IO.File.Exists(host.path("ws2/b.txt")));
                Assert.False(System.IO.File.Exists(host.path("ws2/d.txt")));
                // A real get after the preview still finds a.txt to update, showing the preview
                // did not advance ws2's version of it.
                getFiles(host, null, false, out errorMessage);
                Assert.Equal(new List<string> { host.path("ws2/a.txt") }, mUpdated);
            }
        }

        [Fact]
        public void GetFilesLeavesAnOlderPendingEditInConflict()
        {
            using (Host host = conflicted())
            {
                // The conflicted file is reported as unhandled. It keeps base revision 1 and the
                // local text "mine", because a conflict leaves both the file and the pending
                // change alone.
                Assert.Equal(new List<string> { host.path("ws2/a.txt") }, mUnhandled);
                SourceControlFileStat record = Host.find(mRecords, host.path("ws2/a.txt"));
                Assert.True(record.mHasUnresolvedConflicts);
                Assert.Equal(1, record.mBaseRevision);
                Assert.Equal("mine", host.read("ws2/a.txt"));
            }
        }

        [Fact]
        public void ResolveConflictsAcceptYoursKeepsTheLocalFileForACheckIn()
        {
            using (Host host = conflicted())
            {
                // Accepting yours takes the newest version, 2, as the base of the pending edit, so
                // the check-in below is no longer outdated and becomes changeset 3, while the
                // local file stays "mine".
                Assert.Equal(new List<string> { host.path("ws2/a.txt") }, resolveConflicts(host, new string[] { "ws2/a.txt" }, new string[0]));
                Assert.Equal("mine", host.read("ws2/a.txt"));
                IEnumerator array;
                string errorMessage;
                host.mTfs.checkinFiles(host.mUrl, "ws2", new string[] { host.path("ws2/a.txt") }, "c", out array, out errorMessage);
                Assert.Equal(3, Host.records(array)[0].mHeadRevision);
                Assert.Equal("", errorMessage);
            }
        }

        [Fact]
        public void ResolveConflictsAcceptTheirsTakesTheServersFile()
        {
            using (Host host = conflicted())
            {
                // Accepting theirs drops the pending edit and writes the newest content. The later
                // edit call over the whole ws2 folder is used only for its records, none of which
                // may show an action.
                Assert.Single(resolveConflicts(host, new string[0], new string[] { "ws2/a.txt" }));
                Assert.Equal("new a", host.read("ws2/a.txt"));
                Assert.Empty(call(host, "edit", "ws2", "ws2").FindAll(delegate (SourceControlFileStat record) { return record.mAction != SourceControlFileStat.Action.None; }));
            }
        }

        [Fact]
        public void ResolveConflictsAcceptYoursKeepsALocalAddAndALocalFileInTheWay()
        {
            using (Host host = gotten())
            {
                // d.txt is pended for add in ws2, and e.txt is only written locally. Once ws
                // commits both, the get meets a pending change on d.txt and a local file in the
                // way of e.txt, so both become conflicts.
                host.write("ws2/d.txt", "my d");
                call(host, "add", "ws2", "ws2/d.txt");
                host.write("ws2/e.txt", "my e");
                host.commit("ws", "ws/d.txt", "ws/e.txt");
                string errorMessage;
                getFiles(host, null, false, out errorMessage);
                Assert.Equal(2, mUnhandled.Count);

                // Accepting yours keeps both local contents, writes no .bak copy, and leaves both
                // files open to a later edit.
                Assert.Equal(2, resolveConflicts(host, new string[] { "ws2/d.txt", "ws2/e.txt" }, new string[0]).Count);
                Assert.Equal("my d", host.read("ws2/d.txt"));
                Assert.Equal("my e", host.read("ws2/e.txt"));
                Assert.False(System.IO.File.Exists(host.path("ws2/d.txt.bak")));
                List<SourceControlFileStat> records = call(host, "edit", "ws2", "ws2/d.txt", "ws2/e.txt");
                Assert.All(records, delegate (SourceControlFileStat record) { Assert.Equal(SourceControlFileStat.Action.Edit, record.mAction); });
            }
        }

        [Fact]
        public void UndoRestoresTheFileOnlyWithUpdateDisk()
        {
            using (Host host = gotten())
            {
                call(host, "edit", "ws2", "ws2/a.txt", "ws2/b.txt");
                host.write("ws2/a.txt", "changed");
                host.write("ws2/b.txt", "changed");
                List<string> withDiskUpdate;
                List<string> withoutDiskUpdate;
                // With updateDisk the undone edit puts the committed content back and is reported
                // in the disk-update list.
                undo(host, "ws2/a.txt", true, false, out withDiskUpdate, out withoutDiskUpdate);
                Assert.Equal(new List<string> { host.path("ws2/a.txt") }, withDiskUpdate);
                Assert.Empty(withoutDiskUpdate);
                Assert.Equal("ws/a.txt", host.read("ws2/a.txt"));

                // Without updateDisk the edit is still undone, action None, but the written
                // "changed" text stays on disk.
                SourceControlFileStat record = undo(host, "ws2/b.txt", false, false, out withDiskUpdate, out withoutDiskUpdate)[0];
                Assert.Equal(new List<string> { host.path("ws2/b.txt") }, withoutDiskUpdate);
                Assert.Equal(SourceControlFileStat.Action.None, record.mAction);
                Assert.Equal("changed", host.read("ws2/b.txt"));
            }
        }

        [Fact]
        public void UndoIfUnchangedKeepsChangedAndLockedFiles()
        {
            using (Host host = gotten())
            {
                call(host, "edit", "ws2", "ws2/a.txt", "ws2/b.txt", "ws2/c.txt");
                host.write("ws2/a.txt", "changed");
                IEnumerator array;
                string errorMessage;
                host.mTfs.lockFiles(host.mUrl, "ws2", new string[] { host.path("ws2/c.txt") }, out array, out errorMessage);
                Host.records(array);
                List<string> withDiskUpdate;
                List<string> withoutDiskUpdate;
                // undoIfUnchanged over the whole folder undoes only b.txt, which is edited but
                // neither changed nor locked. a.txt keeps its edit because its content changed,
                // and c.txt keeps its edit because it is locked.
                List<SourceControlFileStat> records = undo(host, "ws2", false, true, out withDiskUpdate, out withoutDiskUpdate);
                Assert.Equal(new List<string> { host.path("ws2/b.txt") }, withoutDiskUpdate);
                Assert.Equal(SourceControlFileStat.Action.Edit, Host.find(records, host.path("ws2/a.txt")).mAction);
                Assert.Equal(SourceControlFileStat.Action.None, Host.find(records, host.path("ws2/b.txt")).mAction);
                Assert.Equal(SourceControlFileStat.Action.Edit, Host.find(records, host.path("ws2/c.txt")).mAction);
            }
        }

        [Fact]
        public void CancelCurrentOperationStopsTheNextGet()
        {
            using (Host host = new Host())
            {
                host.createWorkspace("ws", "ws");
                host.createWorkspace("ws2", "ws2");
                host.commit("ws", "ws/a.txt");
                string errorMessage;
                // The cancel is requested before any get, and the get below is expected to stop
                // with a "getFiles: " error before a.txt is written. Workspace.Get checks the
                // cancel flag before each file and clears it as it throws.
                host.mTfs.cancelCurrentOperation(host.mUrl, out errorMessage);
                Assert.Equal("", errorMessage);
                getFiles(host, null, false, out errorMessage);
                Assert.StartsWith("getFiles: ", errorMessage);
                Assert.False(System.IO.File.Exists(host.path("ws2/a.txt")));

                // A relative server url is refused with this exact message.
                host.mTfs.cancelCurrentOperation("tfs/relative", out errorMessage);
                Assert.Equal("cancelCurrentOperation: Invalid server url(tfs/relative).", errorMessage);
            }
        }
    }
}
