/*
 * Tests reconcileOfflineWork, which pends the changes made to a workspace on disk without going
 * through the server. The reconcile helper builds that offline state, runs the reconcile, then
 * reads the status of the whole workspace folder with updateFileStat, so assertions see every
 * file, including ones the reconcile left alone.
 */
using System.Collections;
using System.Collections.Generic;
using Xunit;

namespace tfsclient.Tests
{
    public class ReconcileTests
    {
        /// <summary>
        /// Offline, sub/changed.png is changed, deleted.txt deleted and sub/new.txt written;
        /// same.txt is left alone.
        /// </summary>
        private static List<SourceControlFileStat> reconcile(Host host, string[] items, string[] exclusiveTypes)
        {
            host.createWorkspace("ws", "ws");
            // Each committed file holds its own name, so writing "changed" makes changed.png
            // differ from the server copy.
            host.commit("ws", "ws/sub/changed.png", "ws/deleted.txt", "ws/same.txt");
            host.write("ws/sub/changed.png", "changed");
            System.IO.File.Delete(host.path("ws/deleted.txt"));
            host.write("ws/sub/new.txt", "new");
            IEnumerator array;
            string errorMessage;
            // items may be a folder or a list of files; exclusiveTypes picks the extensions to
            // lock.
            host.mTfs.reconcileOfflineWork(host.mUrl, "ws", items, exclusiveTypes, out array, out errorMessage);
            Assert.Equal("", errorMessage);
            // Records come from updateFileStat rather than the reconcile call, and its error
            // message is not checked.
            host.mTfs.updateFileStat(host.mUrl, "ws", new string[] { host.path("ws") }, out array, out errorMessage);
            return Host.records(array);
        }

        [Fact]
        public void ReconcileOfflineWorkOnAFolderPendsWhatChanged()
        {
            using (Host host = new Host())
            {
                // Reconciling the folder finds the edit, delete and add; with no exclusive types
                // the edit is not locked, and same.txt stays None.
                List<SourceControlFileStat> records = reconcile(host, new string[] { host.path("ws") }, null);
                Assert.Equal(SourceControlFileStat.Action.Edit, Host.find(records, host.path("ws/sub/changed.png")).mAction);
                Assert.False(Host.find(records, host.path("ws/sub/changed.png")).mLocked);
                Assert.Equal(SourceControlFileStat.Action.Delete, Host.find(records, host.path("ws/deleted.txt")).mAction);
                Assert.Equal(SourceControlFileStat.Action.Add, Host.find(records, host.path("ws/sub/new.txt")).mAction);
                Assert.Equal(SourceControlFileStat.Action.None, Host.find(records, host.path("ws/same.txt")).mAction);
            }
        }

        [Fact]
        public void ReconcileOfflineWorkLocksChangedAndDeletedFilesOfAnExclusiveType()
        {
            using (Host host = new Host())
            {
                // Files are named one by one, including new.txt, which is not yet on the server;
                // with .png and .txt exclusive, the edited and deleted files come back locked.
                string[] files = new string[] { host.path("ws/sub/changed.png"), host.path("ws/deleted.txt"), host.path("ws/same.txt"), host.path("ws/sub/new.txt") };
                List<SourceControlFileStat> records = reconcile(host, files, new string[] { ".png", ".txt" });
                Assert.Equal(SourceControlFileStat.Action.Edit, Host.find(records, host.path("ws/sub/changed.png")).mAction);
                Assert.True(Host.find(records, host.path("ws/sub/changed.png")).mLocked);
                Assert.Equal(SourceControlFileStat.Action.Delete, Host.find(records, host.path("ws/deleted.txt")).mAction);
                Assert.True(Host.find(records, host.path("ws/deleted.txt")).mLocked);
                Assert.Equal(SourceControlFileStat.Action.Add, Host.find(records, host.path("ws/sub/new.txt")).mAction);
            }
        }
    }
}
