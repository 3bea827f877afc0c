/*
 * Gives each test its own TFS instance, a server URL made unique by a GUID and a fresh temp
 * folder, and turns the pointer enumerators that TFS calls return back into managed records or
 * strings. Tests set up workspaces with createWorkspace and fill them with commit, then call mTfs
 * directly and pass its output enumerator to records or strings, which free each pointer as they
 * read it. Dispose deletes the whole folder tree, so tests hold a Host in a using block.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Xunit;

namespace tfsclient.Tests
{
    /// <summary>
    /// Plays the host: one TFS on its own URL and temp folder, reading records and strings back
    /// from the pointers and freeing them.
    /// </summary>
    internal class Host : IDisposable
    {
        public ITFSInterface mTfs = new TFS();
        /// <summary>
        /// A new GUID per Host means no two Hosts share a server URL or a root folder.
        /// </summary>
        public string mUrl = "http://localhost/tfs/" + Guid.NewGuid().ToString("N");
        public string mRoot = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "tfsclient-" + Guid.NewGuid().ToString("N"));

        public Host()
        {
            System.IO.Directory.CreateDirectory(mRoot);
        }

        public void Dispose()
        {
            // Recursive delete removes the workspace folders and every file written under the
            // root.
            System.IO.Directory.Delete(mRoot, true);
        }

        public string path(string relative)
        {
            return System.IO.Path.Combine(mRoot, relative);
        }

        public string write(string relative, string content)
        {
            // Missing parent folders are created first, so a name such as "ws/sub/new.txt" can be
            // written before its folder exists; the full path is returned for passing to TFS
            // calls.
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path(relative)));
            System.IO.File.WriteAllText(path(relative), content);
            return path(relative);
        }

        public string read(string relative)
        {
            return System.IO.File.ReadAllText(path(relative));
        }

        /// <summary>
        /// A workspace mapping $/Proj to the folder of that name, with $/Proj/cloaked cloaked.
        /// </summary>
        public void createWorkspace(string name, string folder)
        {
            string errorMessage;
            mTfs.createWorkspace(mUrl, form(name, folder), out errorMessage);
            // Every helper here treats an empty error message as success.
            Assert.Equal("", errorMessage);
        }

        public string form(string name, string folder)
        {
            // The active entry maps the URL plus "/Proj" to the local folder, and the cloaked
            // entry has an empty local folder; for name "ws" and folder "ws" the local folder is
            // the root joined with "ws".
            return "WorkspaceName: " + name + "\nComment: c\nWorking Folders:\nStatus: Active\nSource Control Folder: " + mUrl +
                "/Proj\nLocal Folder: " + path(folder) + "\nStatus: Cloaked\nSource Control Folder: $/Proj/cloaked\nLocal Folder: \n";
        }

        /// <summary>
        /// Writes the files, each holding its own name, and adds and checks them in.
        /// </summary>
        public void commit(string workspace, params string[] files)
        {
            string[] paths = new string[files.Length];
            for (int i = 0; i < files.Length; ++i)
            {
                // Each file's content is its own relative name, so "ws/a.txt" holds the text
                // "ws/a.txt", which tests later compare with read.
                paths[i] = write(files[i], files[i]);
            }
            string errorMessage;
            IEnumerator array;
            mTfs.addFiles(mUrl, workspace, paths, out array, out errorMessage);
            // The add results are drained only to free their pointers; the add error is
            // overwritten by checkin, so only the checkin error is asserted.
            records(array);
            mTfs.checkinFiles(mUrl, workspace, paths, "c", out array, out errorMessage);
            records(array);
            Assert.Equal("", errorMessage);
        }

        public static List<SourceControlFileStat> records(IEnumerator array)
        {
            List<SourceControlFileStat> list = new List<SourceControlFileStat>();
            while (array.MoveNext() == true)
            {
                // Each element is an unmanaged pointer to one record; it is copied out, then
                // DestroyStructure frees memory owned by its marshaled fields before FreeHGlobal
                // frees the block, so the pointers are invalid once this returns.
                IntPtr ptr = (IntPtr)array.Current;
                list.Add(Marshal.PtrToStructure<SourceControlFileStat>(ptr));
                Marshal.DestroyStructure<SourceControlFileStat>(ptr);
                Marshal.FreeHGlobal(ptr);
            }
            return list;
        }

        public static List<string> strings(IEnumerator array)
        {
            List<string> list = new List<string>();
            while (array.MoveNext() == true)
            {
                IntPtr ptr = (IntPtr)array.Current;
                // Elements are ANSI strings, copied and then freed one by one.
                list.Add(Marshal.PtrToStringAnsi(ptr));
                Marshal.FreeHGlobal(ptr);
            }
            return list;
        }

        public static SourceControlFileStat find(List<SourceControlFileStat> records, string clientFile)
        {
            // Matches the full client path exactly, so callers pass host.path results; with no
            // match List.Find returns the type's default value.
            return records.Find(delegate (SourceControlFileStat record) { return record.mClientFile == clientFile; });
        }
    }
}
