/*
 * Unit tests of two conversions that need no server: mapping a combination of ChangeType flags to
 * one Action, and writing a WorkspaceDescription to its text form and parsing it back.
 */
using Microsoft.TeamFoundation.VersionControl.Client;
using Xunit;

namespace tfsclient.Tests
{
    public class RuleTests
    {
        [Fact]
        public void ActionFromChangeTypeTakesTheFirstMatchInItsOrder()
        {
            // Each combination shows a priority: Add wins over Edit, SourceRename over Rename,
            // Rename with Edit gives MoveEdit, Delete wins over Edit, and Lock alone gives None.
            Assert.Equal(SourceControlFileStat.Action.Add, SourceControlFileStat.ActionFromChangeType(ChangeType.Add | ChangeType.Edit));
            Assert.Equal(SourceControlFileStat.Action.MovedFrom, SourceControlFileStat.ActionFromChangeType(ChangeType.SourceRename | ChangeType.Rename));
            Assert.Equal(SourceControlFileStat.Action.MoveEdit, SourceControlFileStat.ActionFromChangeType(ChangeType.Rename | ChangeType.Edit));
            Assert.Equal(SourceControlFileStat.Action.Delete, SourceControlFileStat.ActionFromChangeType(ChangeType.Delete | ChangeType.Edit));
            Assert.Equal(SourceControlFileStat.Action.None, SourceControlFileStat.ActionFromChangeType(ChangeType.Lock));
        }

        [Fact]
        public void WorkspaceFormStringReadsBackItsFolders()
        {
            WorkspaceDescription description = new WorkspaceDescription();
            description.mWorkspaceName = "ws";
            description.mLocation = WorkspaceDescription.Location.Server;
            // Elements are assigned in place, so WorkingFolder is a value type; entry 0 keeps the
            // default mStatus, and its local folder holds a space to check that spaces survive the
            // round trip.
            description.mWorkingFolders = new WorkspaceDescription.WorkingFolder[2];
            description.mWorkingFolders[0].mSourceControlFolder = "$/Proj";
            description.mWorkingFolders[0].mLocalFolder = "/a b";
            description.mWorkingFolders[1].mStatus = WorkspaceDescription.WorkingFolder.Status.Cloaked;
            description.mWorkingFolders[1].mSourceControlFolder = "$/Proj/x";
            description.mWorkingFolders[1].mLocalFolder = "";

            WorkspaceDescription read = WorkspaceDescription.fromWorkspaceFormString(description.toWorkspaceFormString());
            Assert.Equal("ws", read.mWorkspaceName);
            Assert.Equal(WorkspaceDescription.Location.Server, read.mLocation);
            // Arrays are compared element by element, so every field of both folders must read
            // back unchanged.
            Assert.Equal(description.mWorkingFolders, read.mWorkingFolders);
        }

        [Fact]
        public void WorkspaceFormStringLeavesMissingKeysAtTheirDefaults()
        {
            // Keys that are absent keep their defaults: no name, Local location and Current file
            // time, and a "Working Folders:" line with no entries leaves the array null rather
            // than empty.
            WorkspaceDescription read = WorkspaceDescription.fromWorkspaceFormString("Comment: a b\nWorking Folders:\n");
            Assert.Equal("a b", read.mComment);
            Assert.Null(read.mWorkspaceName);
            Assert.Equal(WorkspaceDescription.Location.Local, read.mLocation);
            Assert.Equal(WorkspaceDescription.FileTime.Current, read.mFileTime);
            Assert.Null(read.mWorkingFolders);
        }
    }
}
