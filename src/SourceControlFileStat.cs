/*
 * Holds one file's source-control status in a sequential, COM-visible struct and maps Team
 * Foundation pending-change flags to its own Action values. Strings are marshaled as BSTRs,
 * integers and enums as 4-byte values, and flags as 4-byte Win32 BOOLs. ActionForPendingChange
 * reads only the change's ChangeType and passes it to ActionFromChangeType, which does the
 * mapping.
 */
using System.Runtime.InteropServices;

using Microsoft.TeamFoundation.VersionControl.Client;

namespace tfsclient
{
    [StructLayout(LayoutKind.Sequential, Pack=0, CharSet=CharSet.Ansi), ComVisible(true)]
    public struct SourceControlFileStat
    {
        /// <summary>
        /// The numbers are fixed explicitly because Action fields are marshaled as 4-byte integers,
        /// so renumbering changes what the other side of the interop boundary receives.
        /// </summary>
        public enum Action
        {
            None = 0,
            Add = 1,
            Delete = 2,
            Edit = 3,
            MovedTo = 4,
            MovedFrom = 5,
            MoveRevert = 6,
            MoveEdit = 7
        }

        /// <summary>
        /// No field of this type exists in the struct; other users' status is carried only as text
        /// in mOtherUserStatListString.
        /// </summary>
        public struct OtherUserStat
        {
            public string mOtherUser;
            public SourceControlFileStat.Action mOtherAction;
            public bool mOtherLocked;
            public string mOtherChangelist;
        }

        [MarshalAs(UnmanagedType.BStr, SizeConst=0, ArraySubType = UnmanagedType.I1)]
        public string mDepotFile;
        [MarshalAs(UnmanagedType.BStr, SizeConst=0, ArraySubType = UnmanagedType.I1)]
        public string mMovedFile;
        [MarshalAs(UnmanagedType.BStr, SizeConst=0, ArraySubType = UnmanagedType.I1)]
        public string mClientFile;
        [MarshalAs(UnmanagedType.I4, SizeConst=0)]
        public int mHeadRevision;
        [MarshalAs(UnmanagedType.I4, SizeConst=0)]
        public int mHaveRevision;
        [MarshalAs(UnmanagedType.I4, SizeConst=0)]
        public int mBaseRevision;
        [MarshalAs(UnmanagedType.I4, SizeConst=0)]
        public SourceControlFileStat.Action mHeadAction;
        [MarshalAs(UnmanagedType.I4, SizeConst=0)]
        public SourceControlFileStat.Action mAction;
        [MarshalAs(UnmanagedType.BStr, SizeConst=0, ArraySubType = UnmanagedType.I1)]
        public string mHeadChange;
        [MarshalAs(UnmanagedType.BStr, SizeConst=0, ArraySubType = UnmanagedType.I1)]
        public string mChangelist;
        /// <summary>
        /// UnmanagedType.Bool is a 4-byte value, not a 1-byte bool.
        /// </summary>
        [MarshalAs(UnmanagedType.Bool, SizeConst=0)]
        public bool mLocked;
        [MarshalAs(UnmanagedType.Bool, SizeConst=0)]
        public bool mIsMapped;
        [MarshalAs(UnmanagedType.Bool, SizeConst=0)]
        public bool mHasUnresolvedConflicts;
        [MarshalAs(UnmanagedType.BStr, SizeConst=0, ArraySubType = UnmanagedType.I1)]
        public string mOtherUserStatListString;

        public static SourceControlFileStat.Action ActionForPendingChange(PendingChange pendingChange)
        {
            return ActionFromChangeType(pendingChange.ChangeType);
        }

        /// <summary>
        /// ChangeType is a flags value, so several bits can be set at once; the checks run in a
        /// fixed priority and the first match wins. Add|Edit gives Add, Rename|Edit gives MoveEdit,
        /// and Delete|Edit gives Delete. MoveRevert is never returned here.
        /// </summary>
        public static SourceControlFileStat.Action ActionFromChangeType(ChangeType changeType)
        {
            if ((changeType & ChangeType.Add) != 0)
            {
                return SourceControlFileStat.Action.Add;
            }
            if ((changeType & ChangeType.SourceRename) != 0)
            {
                return SourceControlFileStat.Action.MovedFrom;
            }
            if ((changeType & ChangeType.Rename) != 0)
            {
                if ((changeType & ChangeType.Edit) != 0)
                {
                    return SourceControlFileStat.Action.MoveEdit;
                }
                return SourceControlFileStat.Action.MovedTo;
            }
            if ((changeType & ChangeType.Delete) != 0)
            {
                return SourceControlFileStat.Action.Delete;
            }
            if ((changeType & ChangeType.Edit) != 0)
            {
                return SourceControlFileStat.Action.Edit;
            }
            return SourceControlFileStat.Action.None;
        }
    }
}
