/*
 * Declares callback signatures that receive a file path; the undo callback also receives a
 * modified flag.
 */
namespace tfsclient
{
    public delegate void FileAddedDelegate(string filePath);
    public delegate void FileDeletedDelegate(string filePath);
    public delegate void FileUpdatedDelegate(string filePath);
    public delegate void FileChangesUndoneDelegate(string filePath, bool fileModified);
}
