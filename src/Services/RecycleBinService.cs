/*
 * Sends an existing file to the Recycle Bin and ignores missing paths; a cancelled operation
 * surfaces as an exception.
 */
using Microsoft.VisualBasic.FileIO;

namespace MediaDuplicateFinder.Services;

public sealed class RecycleBinService
{
    public void MoveToRecycleBin(string path)
    {
        if (!File.Exists(path))
            return;

        FileSystem.DeleteFile(
            path,
            UIOption.OnlyErrorDialogs,
            RecycleOption.SendToRecycleBin,
            UICancelOption.ThrowException);
    }
}
