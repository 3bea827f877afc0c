/*
 * Exercises the workspace operations of the client in `host.mTfs` against a fresh `Host` per test,
 * which is disposed by the `using` block at the end of each test. Each test first creates a
 * workspace through the host, sometimes commits files, then calls one or more client methods.
 * Every client call returns its result through out parameters: an `IEnumerator` of records or
 * strings, and an error message. The tests turn the enumerator into a list with `Host.records` or
 * `Host.strings` and assert on the values, the order or the error prefix.
 */
using System.Collections;
using System.Collections.Generic;
using Xunit;

namespace tfsclient.Tests
{
    /// <summary>
    /// All tests share the mapping that `host.createWorkspace` sets up: `$/Proj` onto the
    /// workspace's local folder, with a cloaked entry as the second working folder.
    /// </summary>
    public class WorkspaceTests
    {
        [Fact]
        public void CreateWorkspaceRefusesASecondOfTheSameName()
        {
            using (Host host = new Host())
            {
                // The second call reuses the name "ws" with a different second argument; a
                // duplicate name must fail whatever that argument is.
                host.createWorkspace("ws", "ws");
                string errorMessage;
                host.mTfs.createWorkspace(host.mUrl, host.form("ws", "other"), out errorMessage);
                // Errors are reported with the calling method's name as the prefix, not thrown.
                Assert.StartsWith("createWorkspace: ", errorMessage);
            }
        }

        [Fact]
        public void AvailableWorkspacesListsThisUsersWorkspaces()
        {
            using (Host host = new Host())
            {
                host.createWorkspace("one", "one");
                host.createWorkspace("two", "two");
                IEnumerator array;
                string errorMessage;
                host.mTfs.availableWorkspaces(host.mUrl, out array, out errorMessage);
                // The expected list fixes the order as well as the contents: creation order here,
                // which is also alphabetical.
                Assert.Equal(new List<string> { "one", "two" }, Host.strings(array));
            }
        }

        [Fact]
        public void GetWorkspaceDescriptionGivesBackTheFormOfCreateWorkspace()
        {
            using (Host host = new Host())
            {
                host.createWorkspace("ws", "ws");
                string form;
                string errorMessage;
                host.mTfs.getWorkspaceDescription(host.mUrl, "ws", out form, out errorMessage);
                WorkspaceDescription description = WorkspaceDescription.fromWorkspaceFormString(form);
                Assert.Equal("ws", description.mWorkspaceName);
                Assert.Equal("c", description.mComment);
                Assert.Equal("$/Proj", description.mWorkingFolders[0].mSourceControlFolder);
                Assert.Equal(host.path("ws"), description.mWorkingFolders[0].mLocalFolder);
                // Working folder 1 is the cloaked entry; the description must carry over its
                // status, not only its folder paths.
                Assert.Equal(WorkspaceDescription.WorkingFolder.Status.Cloaked, description.mWorkingFolders[1].mStatus);

                // Both an empty name and an unknown name give the same error prefix, so callers
                // cannot tell the two cases apart from the prefix.
                host.mTfs.getWorkspaceDescription(host.mUrl, "", out form, out errorMessage);
                Assert.StartsWith("getWorkspaceDescription: Failed to retrieve Workspace", errorMessage);
                host.mTfs.getWorkspaceDescription(host.mUrl, "unknown", out form, out errorMessage);
                Assert.StartsWith("getWorkspaceDescription: Failed to retrieve Workspace", errorMessage);
            }
        }

        [Fact]
        public void GetMappingTellsMappedCloakedAndUnmappedPaths()
        {
            using (Host host = new Host())
            {
                host.createWorkspace("ws", "ws");
                IEnumerator array;
                string errorMessage;
                // The three paths cover the three cases in order: mapped, under the cloaked
                // folder, and outside the workspace folder.
                host.mTfs.getMapping(host.mUrl, "ws", new string[] { host.path("ws/a.txt"), host.path("ws/cloaked/b.txt"), host.path("c.txt") }, out array, out errorMessage);
                List<SourceControlFileStat> records = Host.records(array);
                Assert.Equal("$/Proj/a.txt", records[0].mDepotFile);
                Assert.True(records[0].mIsMapped);
                // Cloaked and unmapped both show as not mapped, so `mIsMapped` alone cannot tell
                // them apart.
                Assert.False(records[1].mIsMapped);
                Assert.False(records[2].mIsMapped);
            }
        }

        [Fact]
        public void AddFilesPendsAddsForMappedFilesOnly()
        {
            using (Host host = new Host())
            {
                host.createWorkspace("ws", "ws");
                IEnumerator array;
                string errorMessage;
                // "b.txt" is written beside the workspace folder, not inside it, so no add is
                // pended for it.
                host.mTfs.addFiles(host.mUrl, "ws", new string[] { host.write("ws/a.txt", "a"), host.write("b.txt", "b") }, out array, out errorMessage);
                List<SourceControlFileStat> records = Host.records(array);
                // Files outside the mapping are left out of the result; no record is returned for
                // them.
                Assert.Single(records);
                Assert.Equal(host.path("ws/a.txt"), records[0].mClientFile);
                Assert.Equal(SourceControlFileStat.Action.Add, records[0].mAction);
            }
        }

        [Fact]
        public void CheckinFilesCommitsThePendingAdds()
        {
            using (Host host = new Host())
            {
                host.createWorkspace("ws", "ws");
                string path = host.write("ws/sub/a.txt", "a");
                IEnumerator array;
                string errorMessage;
                host.mTfs.addFiles(host.mUrl, "ws", new string[] { path }, out array, out errorMessage);
                // The records from the add are read but not checked; only the checkin result is
                // asserted.
                Host.records(array);
                host.mTfs.checkinFiles(host.mUrl, "ws", new string[] { path }, "c", out array, out errorMessage);
                SourceControlFileStat record = Host.records(array)[0];
                // Once the first checkin completes, head and have revisions are both 1 and no
                // action remains pending.
                Assert.Equal(1, record.mHeadRevision);
                Assert.Equal(1, record.mHaveRevision);
                Assert.Equal(SourceControlFileStat.Action.None, record.mAction);
            }
        }

        [Fact]
        public void GetPendingChangesAndUpdateFileStatCoverAFolder()
        {
            using (Host host = new Host())
            {
                host.createWorkspace("ws", "ws");
                // Commits "a.txt" and "sub/b.txt" so that they have history, leaving only
                // "sub/c.txt" as a pending add below.
                host.commit("ws", "ws/a.txt", "ws/sub/b.txt");
                IEnumerator array;
                string errorMessage;
                host.mTfs.addFiles(host.mUrl, "ws", new string[] { host.write("ws/sub/c.txt", "c") }, out array, out errorMessage);
                Host.records(array);

                host.mTfs.getPendingChanges(host.mUrl, "ws", new string[] { host.path("ws") }, out array, out errorMessage);
                List<SourceControlFileStat> records = Host.records(array);
                // Committed files are not returned as pending changes, so the query on the whole
                // "ws" folder yields only the one add.
                Assert.Equal("$/Proj/sub/c.txt", Assert.Single(records).mDepotFile);
                Assert.Equal(SourceControlFileStat.Action.Add, records[0].mAction);

                host.mTfs.updateFileStat(host.mUrl, "ws", new string[] { host.path("ws/sub") }, out array, out errorMessage);
                records = Host.records(array);
                // Querying "ws/sub" gives its committed and its pending file, but not "ws/a.txt",
                // which lies outside that folder.
                Assert.Equal(2, records.Count);
                Assert.Equal(1, Host.find(records, host.path("ws/sub/b.txt")).mHaveRevision);
                Assert.Equal(SourceControlFileStat.Action.Add, Host.find(records, host.path("ws/sub/c.txt")).mAction);
            }
        }

        [Fact]
        public void FindFilesWithAndWithoutAWorkspace()
        {
            using (Host host = new Host())
            {
                host.createWorkspace("ws", "ws");
                host.commit("ws", "ws/a.txt", "ws/sub/b.txt");
                IEnumerator array;
                string errorMessage;
                // With a workspace and a local path, only files come back (no folder entries),
                // each with its local client path.
                host.mTfs.findFiles(host.mUrl, "ws", host.path("ws"), out array, out errorMessage);
                List<SourceControlFileStat> records = Host.records(array);
                Assert.Equal(new string[] { host.path("ws/a.txt"), host.path("ws/sub/b.txt") }, records.ConvertAll(delegate (SourceControlFileStat record) { return record.mClientFile; }));

                // With an empty workspace name and a server path, the result holds folders as well
                // as files, listed in sorted depth-first order.
                host.mTfs.findFiles(host.mUrl, "", "$/Proj", out array, out errorMessage);
                records = Host.records(array);
                Assert.Equal(new string[] { "$/Proj", "$/Proj/a.txt", "$/Proj/sub", "$/Proj/sub/b.txt" }, records.ConvertAll(delegate (SourceControlFileStat record) { return record.mDepotFile; }));
                // Entry 1 is "$/Proj/a.txt", committed once, so its head revision is 1.
                Assert.Equal(1, records[1].mHeadRevision);
            }
        }

        [Fact]
        public void ListFoldersGivesTeamProjectsAndSubfolders()
        {
            using (Host host = new Host())
            {
                host.createWorkspace("ws", "ws");
                host.commit("ws", "ws/a.txt", "ws/sub/b.txt", "ws/sub/deep/c.txt");
                IEnumerator array;
                string errorMessage;
                host.mTfs.listFolders(host.mUrl, "", out array, out errorMessage);
                // An empty path lists team projects, given as the server URL plus the project name
                // rather than as a `$/` path.
                Assert.Equal(new List<string> { host.mUrl + "/Proj" }, Host.strings(array));
                host.mTfs.listFolders(host.mUrl, "$/Proj", out array, out errorMessage);
                // Only direct subfolders are listed; "$/Proj/sub/deep" does not appear.
                Assert.Equal(new List<string> { "$/Proj/sub" }, Host.strings(array));
            }
        }

        [Fact]
        public void PrintFileGivesTheContentOfEachChangeset()
        {
            using (Host host = new Host())
            {
                host.createWorkspace("ws", "ws");
                host.commit("ws", "ws/a.txt");
                IEnumerator array;
                string errorMessage;
                // Checks out "a.txt" for edit so that the new content below can be checked in as
                // the second changeset.
                host.mTfs.editFiles(host.mUrl, "ws", new string[] { host.path("ws/a.txt") }, null, false, out array, out errorMessage);
                Host.records(array);
                host.write("ws/a.txt", "second");
                host.mTfs.checkinFiles(host.mUrl, "ws", new string[] { host.path("ws/a.txt") }, "c", out array, out errorMessage);
                Host.records(array);

                host.mTfs.printFile(host.mUrl, "$/Proj/a.txt", 1, host.path("one.txt"), out errorMessage);
                host.mTfs.printFile(host.mUrl, "$/Proj/a.txt", 2, host.path("two.txt"), out errorMessage);
                // Changeset 1 holds the content written by `host.commit`, which is the file's
                // relative path, "ws/a.txt"; changeset 2 holds "second".
                Assert.Equal("ws/a.txt", host.read("one.txt"));
                Assert.Equal("second", host.read("two.txt"));
            }
        }
    }
}
