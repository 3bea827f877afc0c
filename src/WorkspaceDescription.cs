/*
 * Holds a workspace's settings and folder mappings in a sequential, COM-visible struct and
 * converts them to and from a line-based text form. toWorkspaceFormString writes one "Key: value"
 * line per field. When folders exist, it then writes a "Working Folders:" header followed by three
 * lines per folder. fromWorkspaceFormString reads that same layout back. Keys missing from the
 * text leave their defaults: null strings, Local, Current and a null folder array.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace tfsclient
{
    [StructLayout(LayoutKind.Sequential, Pack=0, CharSet=CharSet.Ansi), ComVisible(true)]
    public struct WorkspaceDescription
    {
        public enum Location
        {
            Local,
            Server
        }

        public enum FileTime
        {
            Current,
            Checkin
        }

        /// <summary>
        /// Each entry is written as three consecutive lines: Status, Source Control Folder, then
        /// Local Folder. The parser accepts an entry only in exactly that order.
        /// </summary>
        public struct WorkingFolder
        {
            public enum Status
            {
                Active,
                Cloaked
            }

            public Status mStatus;
            [MarshalAs(UnmanagedType.BStr, SizeConst=0, ArraySubType = UnmanagedType.I1)]
            public string mSourceControlFolder;
            [MarshalAs(UnmanagedType.BStr, SizeConst=0, ArraySubType = UnmanagedType.I1)]
            public string mLocalFolder;
        }

        public enum Permissions
        {
            Public,
            PublicLimited,
            Private
        }

        [MarshalAs(UnmanagedType.BStr, SizeConst=0, ArraySubType = UnmanagedType.I1)]
        public string mWorkspaceName;
        [MarshalAs(UnmanagedType.BStr, SizeConst=0, ArraySubType = UnmanagedType.I1)]
        public string mServerPath;
        [MarshalAs(UnmanagedType.BStr, SizeConst=0, ArraySubType = UnmanagedType.I1)]
        public string mOwner;
        [MarshalAs(UnmanagedType.BStr, SizeConst=0, ArraySubType = UnmanagedType.I1)]
        public string mComputerName;
        [MarshalAs(UnmanagedType.I4, SizeConst=0)]
        public WorkspaceDescription.Location mLocation;
        [MarshalAs(UnmanagedType.I4, SizeConst=0)]
        public WorkspaceDescription.FileTime mFileTime;
        [MarshalAs(UnmanagedType.BStr, SizeConst=0, ArraySubType = UnmanagedType.I1)]
        public string mComment;
        /// <summary>
        /// This stays null rather than empty when there are no folders, and toWorkspaceFormString
        /// writes null and empty the same way.
        /// </summary>
        public WorkspaceDescription.WorkingFolder[] mWorkingFolders;

        public string toWorkspaceFormString()
        {
            string colonAndSpace = ": ";
            string str = "";
            str = str + "WorkspaceName" + colonAndSpace + this.mWorkspaceName + "\n";
            str = str + "ServerPath" + colonAndSpace + this.mServerPath + "\n";
            str = str + "Owner" + colonAndSpace + this.mOwner + "\n";
            str = str + "ComputerName" + colonAndSpace + this.mComputerName + "\n";
            // Enums are written as words, so a Location other than Local always prints as Server.
            str = str + "Location" + colonAndSpace + ((this.mLocation == WorkspaceDescription.Location.Local) ? "Local" : "Server") + "\n";
            str = str + "FileTime" + colonAndSpace + ((this.mFileTime == WorkspaceDescription.FileTime.Current) ? "Current" : "Checkin") + "\n";
            str = str + "Comment" + colonAndSpace + this.mComment + "\n";
            // For a null or empty array, the header and folder lines are left out entirely, and
            // the parser then leaves the array null.
            if (this.mWorkingFolders != null && this.mWorkingFolders.Length > 0)
            {
                str = str + "Working Folders:" + "\n";
                foreach (WorkspaceDescription.WorkingFolder workingFolder in this.mWorkingFolders)
                {
                    str = str + "Status" + colonAndSpace + ((workingFolder.mStatus == WorkspaceDescription.WorkingFolder.Status.Active) ? "Active" : "Cloaked") + "\n";
                    str = str + "Source Control Folder" + colonAndSpace + workingFolder.mSourceControlFolder + "\n";
                    str = str + "Local Folder" + colonAndSpace + workingFolder.mLocalFolder + "\n";
                }
            }
            return str;
        }

        public static WorkspaceDescription fromWorkspaceFormString(string workspaceFormString)
        {
            WorkspaceDescription retVal = new WorkspaceDescription();

            string delim = ": ";

            // workspaceFormString must not be null. Lines are split on '\n' alone, so a '\r'
            // before it stays part of the value. The empty string after the final newline matches
            // no key and is ignored.
            string[] lines = workspaceFormString.Split(new char[]{'\n'});

            for (int i = 0; i < lines.Length; i++)
            {
                // The value is everything after the first space, which for single-word keys is the
                // text after ": ", so "Owner: abc" gives "abc". With no space, IndexOf returns -1
                // and the value is the whole line. Multi-word keys can't use this, so folder paths
                // are cut with Replace below.
                string value = lines[i].Substring(lines[i].IndexOf(' ') + 1);

                if (lines[i].StartsWith("WorkspaceName" + delim))
                {
                    retVal.mWorkspaceName = value;
                }
                else if (lines[i].StartsWith("ServerPath" + delim))
                {
                    retVal.mServerPath = value;
                }
                else if (lines[i].StartsWith("Owner" + delim))
                {
                    retVal.mOwner = value;
                }
                else if (lines[i].StartsWith("ComputerName" + delim))
                {
                    retVal.mComputerName = value;
                }
                else if (lines[i].StartsWith("Location"  + delim))
                {
                    // A value other than exactly "Local", even an empty one, becomes Server. In
                    // the same way, a FileTime other than "Current" becomes Checkin.
                    if (value == "Local")
                    {
                        retVal.mLocation = WorkspaceDescription.Location.Local;
                    }
                    else
                    {
                        retVal.mLocation = WorkspaceDescription.Location.Server;
                    }
                }
                else if (lines[i].StartsWith("FileTime" + delim))
                {
                    if (value == "Current")
                    {
                        retVal.mFileTime = WorkspaceDescription.FileTime.Current;
                    }
                    else
                    {
                        retVal.mFileTime = WorkspaceDescription.FileTime.Checkin;
                    }
                }
                else if (lines[i].StartsWith("Comment" + delim))
                {
                    retVal.mComment = value;
                }
                else if (lines[i].StartsWith("Working Folders:"))
                {
                    List<WorkspaceDescription.WorkingFolder> workingFoldersList = new List<WorkingFolder>();

                    // Steps past the header so that i points at the first Status line.
                    i++;

                    // Reads folder entries three lines at a time while at least three lines
                    // remain. It stops at the first triple whose lines don't start with the
                    // Status, Source Control Folder and Local Folder keys in that order.
                    for (; i+2 < lines.Length; i+=3)
                    {
                        if (!lines[i].StartsWith("Status" + delim) ||
                            !lines[i+1].StartsWith("Source Control Folder" + delim) ||
                            !lines[i+2].StartsWith("Local Folder" + delim))
                        {
                            break;
                        }

                        WorkspaceDescription.WorkingFolder workingFolder;

                        // Status is a single-word key, so the first-space rule works here. Any
                        // value other than "Active" reads as Cloaked.
                        string statusValue = lines[i].Substring(lines[i].IndexOf(' ') + 1);
                        workingFolder.mStatus = statusValue == "Active" ? WorkingFolder.Status.Active : WorkingFolder.Status.Cloaked;
                        // These keys contain spaces, so the prefix is stripped with Replace
                        // instead of the first-space rule. For example, "Source Control Folder:
                        // $/proj" yields "$/proj".
                        workingFolder.mSourceControlFolder = lines[i+1].Replace("Source Control Folder" + delim, "");
                        workingFolder.mLocalFolder = lines[i+2].Replace("Local Folder" + delim, "");

                        workingFoldersList.Add(workingFolder);
                    }

                    // The array is assigned only when at least one folder was parsed, so it stays
                    // null otherwise, matching the output side.
                    if (workingFoldersList.Count > 0)
                    {
                        retVal.mWorkingFolders = workingFoldersList.ToArray();
                    }
                }
            }

            return retVal;
        }
    }
}
