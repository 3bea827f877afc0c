/*
 * Tests for pending changes (edit, add, delete, rename, lock and unlock) against a server state
 * built by committed: workspaces ws and ws2 both map $/Proj, and a.txt, b.png and c.png are
 * checked in from ws. Because both map the same server folder, ws2/c.png and ws/c.png name the
 * same item, so a lock taken through ws2 is another owner's lock as seen from ws. The editFiles
 * and lockFiles helpers turn relative names into root paths and return records whose pointers are
 * already freed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Xunit;

namespace tfsclient.Tests
{
    public class PendTests
    {
        /// <summary>
        /// exclusiveTypes lists the extensions whose files are locked when checked out, null
        /// meaning none; addIfNotInSourceControl lets files unknown to the server be pended as
        /// adds.
        /// </summary>
        private static List<SourceControlFileStat> editFiles(Host host, string workspace, string[] files, string[] exclusiveTypes, bool addIfNotInSourceControl)
        {
            IEnumerator array;
            string errorMessage;
            host.mTfs.editFiles(host.mUrl, workspace, Array.ConvertAll(files, host.path), exclusiveTypes, addIfNotInSourceControl, out array, out errorMessage);
            Assert.Equal("", errorMessage);
            return Host.records(array);
        }

        /// <summary>
        /// lockThem picks lockFiles or unlockFiles; unlike editFiles, the error message is not
        /// asserted here.
        /// </summary>
        private static List<SourceControlFileStat> lockFiles(Host host, string workspace, bool lockThem, params string[] files)
        {
            IEnumerator array;
            string errorMessage;
            if (lockThem == true)
            {
                host.mTfs.lockFiles(host.mUrl, workspace, Array.ConvertAll(files, host.path), out array, out errorMessage);
            }
            else
            {
                host.mTfs.unlockFiles(host.mUrl, workspace, Array.ConvertAll(files, host.path), out array, out errorMessage);
            }
            return Host.records(array);
        }

        private static Host committed()
        {
            Host host = new Host();
            host.createWorkspace("ws", "ws");
            // The second workspace exists so tests can hold locks from another workspace on the
            // same server items.
            host.createWorkspace("ws2", "ws2");
            host.commit("ws", "ws/a.txt", "ws/b.png", "ws/c.png");
            return host;
        }

        [Fact]
        public void EditFilesChecksOutAndAddsNewFiles()
        {
            using (Host host = committed())
            {
                // new.txt exists only on disk, so with addIfNotInSourceControl true it comes back
                // as an Add while a.txt is an Edit.
                host.write("ws/new.txt", "n");
                List<SourceControlFileStat> records = editFiles(host, "ws", new string[] { "ws/a.txt", "ws/new.txt" }, null, true);
                Assert.Equal(SourceControlFileStat.Action.Edit, Host.find(records, host.path("ws/a.txt")).mAction);
                Assert.Equal(SourceControlFileStat.Action.Add, Host.find(records, host.path("ws/new.txt")).mAction);
            }
        }

        [Fact]
        public void EditFilesLocksTheExclusiveTypes()
        {
            using (Host host = committed())
            {
                // The first call checks out a.txt without a lock; the second lists it again with
                // .png exclusive, so a.txt stays unlocked while b.png is checked out and locked.
                editFiles(host, "ws", new string[] { "ws/a.txt" }, null, false);
                List<SourceControlFileStat> records = editFiles(host, "ws", new string[] { "ws/a.txt", "ws/b.png" }, new string[] { ".png" }, false);
                Assert.False(Host.find(records, host.path("ws/a.txt")).mLocked);
                Assert.Equal(SourceControlFileStat.Action.Edit, Host.find(records, host.path("ws/b.png")).mAction);
                Assert.True(Host.find(records, host.path("ws/b.png")).mLocked);
            }
        }

        [Fact]
        public void EditFilesRollsBackWhenAnotherWorkspaceHoldsALock()
        {
            using (Host host = committed())
            {
                // ws2 locks c.png, so the exclusive checkout of c.png in ws cannot succeed and the
                // whole call is rolled back: every record, including a.txt and b.png, shows None
                // and unlocked, while the error message is still empty.
                lockFiles(host, "ws2", true, "ws2/c.png");
                List<SourceControlFileStat> records = editFiles(host, "ws", new string[] { "ws/a.txt", "ws/b.png", "ws/c.png" }, new string[] { ".png" }, false);
                Assert.All(records, delegate (SourceControlFileStat record)
                {
                    Assert.Equal(SourceControlFileStat.Action.None, record.mAction);
                    Assert.False(record.mLocked);
                });
            }
        }

        [Fact]
        public void EditFilesTakesAllTypesForStarDotStarFirst()
        {
            using (Host host = committed())
            {
                // "*.*" makes every extension exclusive, so a .txt file is locked too.
                Assert.True(editFiles(host, "ws", new string[] { "ws/a.txt" }, new string[] { "*.*" }, false)[0].mLocked);
            }
        }

        [Fact]
        public void DeleteFilesRemovesTheFileAndKeepsItsLock()
        {
            using (Host host = committed())
            {
                // b.png is checked out with a lock before the delete; the delete keeps that lock,
                // a.txt has none, and both files are removed from disk.
                editFiles(host, "ws", new string[] { "ws/b.png" }, new string[] { ".png" }, false);
                IEnumerator array;
                string errorMessage;
                host.mTfs.deleteFiles(host.mUrl, "ws", new string[] { host.path("ws/a.txt"), host.path("ws/b.png") }, out array, out errorMessage);
                List<SourceControlFileStat> records = Host.records(array);
                Assert.All(records, delegate (SourceControlFileStat record) { Assert.Equal(SourceControlFileStat.Action.Delete, record.mAction); });
                Assert.False(Host.find(records, host.path("ws/a.txt")).mLocked);
                Assert.True(Host.find(records, host.path("ws/b.png")).mLocked);
                Assert.False(System.IO.File.Exists(host.path("ws/a.txt")));
                Assert.False(System.IO.File.Exists(host.path("ws/b.png")));
            }
        }

        [Fact]
        public void DeleteFilesReportsARenameSourceTwice()
        {
            using (Host host = committed())
            {
                IEnumerator array;
                string errorMessage;
                host.mTfs.renameFile(host.mUrl, "ws", host.path("ws/a.txt"), host.path("ws/d.txt"), out array, out errorMessage);
                Host.records(array);
                // Deleting the rename target yields two records: the rename source a.txt first,
                // then d.txt, whose depot path is still $/Proj/a.txt, the server path from before
                // the rename.
                host.mTfs.deleteFiles(host.mUrl, "ws", new string[] { host.path("ws/d.txt") }, out array, out errorMessage);
                List<SourceControlFileStat> records = Host.records(array);
                Assert.Equal(new string[] { host.path("ws/a.txt"), host.path("ws/d.txt") }, records.ConvertAll(delegate (SourceControlFileStat record) { return record.mClientFile; }));
                Assert.Equal("$/Proj/a.txt", records[1].mDepotFile);
                Assert.False(System.IO.File.Exists(host.path("ws/d.txt")));
            }
        }

        [Fact]
        public void RenameFileMovesACommittedFileAndRevertsIt()
        {
            using (Host host = committed())
            {
                IEnumerator array;
                string errorMessage;
                // The rename moves the file on disk as well: d.txt is MovedTo, a.txt is MovedFrom,
                // and the content is still the name written at commit.
                host.mTfs.renameFile(host.mUrl, "ws", host.path("ws/a.txt"), host.path("ws/d.txt"), out array, out errorMessage);
                List<SourceControlFileStat> records = Host.records(array);
                Assert.Equal(SourceControlFileStat.Action.MovedTo, Host.find(records, host.path("ws/d.txt")).mAction);
                Assert.Equal(SourceControlFileStat.Action.MovedFrom, Host.find(records, host.path("ws/a.txt")).mAction);
                Assert.Equal("ws/a.txt", host.read("ws/d.txt"));

                // Renaming back to the original path undoes the pending rename; both paths report
                // MoveRevert and the file is back at a.txt.
                host.mTfs.renameFile(host.mUrl, "ws", host.path("ws/d.txt"), host.path("ws/a.txt"), out array, out errorMessage);
                records = Host.records(array);
                Assert.Equal(SourceControlFileStat.Action.MoveRevert, Host.find(records, host.path("ws/a.txt")).mAction);
                Assert.Equal(SourceControlFileStat.Action.MoveRevert, Host.find(records, host.path("ws/d.txt")).mAction);
                Assert.Equal("ws/a.txt", host.read("ws/a.txt"));
            }
        }

        [Fact]
        public void RenameFileAddsAPendingAddAgainAtTheNewPath()
        {
            using (Host host = committed())
            {
                IEnumerator array;
                string errorMessage;
                host.mTfs.addFiles(host.mUrl, "ws", new string[] { host.write("ws/new.txt", "n") }, out array, out errorMessage);
                Host.records(array);
                // The file is moved on disk before renameFile is called; a pending add is
                // re-pended as a single Add at the new path, not as a rename.
                System.IO.File.Move(host.path("ws/new.txt"), host.path("ws/e.txt"));
                host.mTfs.renameFile(host.mUrl, "ws", host.path("ws/new.txt"), host.path("ws/e.txt"), out array, out errorMessage);
                SourceControlFileStat record = Assert.Single(Host.records(array));
                Assert.Equal(host.path("ws/e.txt"), record.mClientFile);
                Assert.Equal(SourceControlFileStat.Action.Add, record.mAction);
            }
        }

        [Fact]
        public void LockFilesAndUnlockFiles()
        {
            using (Host host = committed())
            {
                Assert.True(lockFiles(host, "ws", true, "ws/a.txt")[0].mLocked);
                Assert.False(lockFiles(host, "ws", false, "ws/a.txt")[0].mLocked);
            }
        }

        [Fact]
        public void LockFilesShowsTheOtherOwnersLock()
        {
            using (Host host = committed())
            {
                // ws2 holds the lock, so the lock from ws leaves mLocked false and the other
                // owner's lock appears in mOtherUserStatListString under the current user name,
                // since both workspaces belong to that user.
                lockFiles(host, "ws2", true, "ws2/a.txt");
                SourceControlFileStat record = lockFiles(host, "ws", true, "ws/a.txt")[0];
                Assert.False(record.mLocked);
                Assert.Equal(Environment.UserName + ",0,Locked;", record.mOtherUserStatListString);
            }
        }

        [Fact]
        public void LockPendingChangesForSubmitLocksThemAndTheKeyFile()
        {
            using (Host host = committed())
            {
                IEnumerator array;
                string errorMessage;
                // With nothing pending the call reports "No pending changes" instead of an empty
                // message; c.png is the key file.
                host.mTfs.lockPendingChangesForSubmit(host.mUrl, "ws", new string[] { host.path("ws") }, null, host.path("ws/c.png"), out array, out errorMessage);
                Assert.Equal("No pending changes", errorMessage);

                editFiles(host, "ws", new string[] { "ws/a.txt" }, null, false);
                host.mTfs.lockPendingChangesForSubmit(host.mUrl, "ws", new string[] { host.path("ws") }, null, host.path("ws/c.png"), out array, out errorMessage);
                List<SourceControlFileStat> records = Host.records(array);
                Assert.Equal("", errorMessage);
                // Two records come back, the pending edit of a.txt and the unchanged key file
                // c.png, and both are locked.
                Assert.Equal(2, records.Count);
                Assert.All(records, delegate (SourceControlFileStat record) { Assert.True(record.mLocked); });
            }
        }

        [Fact]
        public void LockPendingChangesForSubmitReleasesAllWhenTheKeyFileIsLockedElsewhere()
        {
            using (Host host = committed())
            {
                // The key file is locked from ws2, so the call fails with an "Another user has a
                // lock" message and every returned record, including the edited a.txt, is left
                // unlocked.
                lockFiles(host, "ws2", true, "ws2/c.png");
                editFiles(host, "ws", new string[] { "ws/a.txt" }, null, false);
                IEnumerator array;
                string errorMessage;
                host.mTfs.lockPendingChangesForSubmit(host.mUrl, "ws", new string[] { host.path("ws") }, null, host.path("ws/c.png"), out array, out errorMessage);
                Assert.StartsWith("Another user has a lock", errorMessage);
                Assert.All(Host.records(array), delegate (SourceControlFileStat record) { Assert.False(record.mLocked); });
            }
        }

        [Fact]
        public void UnlockPendingChangesReleasesTheLocks()
        {
            using (Host host = committed())
            {
                IEnumerator array;
                string errorMessage;
                // An empty key file name is passed; with nothing pending the result is again "No
                // pending changes".
                host.mTfs.unlockPendingChanges(host.mUrl, "ws", new string[] { host.path("ws") }, null, "", out array, out errorMessage);
                Assert.Equal("No pending changes", errorMessage);

                // b.png is checked out with a lock, so unlocking pending changes returns that one
                // record, now unlocked.
                editFiles(host, "ws", new string[] { "ws/b.png" }, new string[] { ".png" }, false);
                host.mTfs.unlockPendingChanges(host.mUrl, "ws", new string[] { host.path("ws") }, null, "", out array, out errorMessage);
                Assert.Equal("", errorMessage);
                Assert.False(Assert.Single(Host.records(array)).mLocked);
            }
        }
    }
}
