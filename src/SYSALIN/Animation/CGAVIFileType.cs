using System.Drawing.Design ;
using System.Windows.Forms ;

namespace SYSALIN.Animation
{
    #region ENUM'S
    /// <summary>
    /// Values other than ExternalFile are numeric ids of the standard Windows file-operation
    /// animations. ExternalFile = 0 means an AVI file is loaded from the executable's folder. The
    /// listed members are not in numeric order.
    /// </summary>
    public enum CGAVIFileType
    {
        /// <summary>
        /// External Avi video file. (found in Exe folder)
        /// </summary>
        ExternalFile = 0,
        /// <summary>
        /// Find folders.
        /// </summary>
        Search4Folder = 150,
        /// <summary>
        /// Find computers on network.
        /// </summary>
        Search4Computer = 152,
        /// <summary>
        /// Find files.
        /// </summary>
        Search4File = 151,
        /// <summary>
        /// Search for files on a web site.
        /// </summary>
        SearchWeb = 166,
        /// <summary>
        /// Copy from folder's settings dialog.
        /// </summary>
        CopySettings = 165,
        /// <summary>
        /// Work with copy file dialog animation.
        /// </summary>
        CopyFile = 161,
        /// <summary>
        /// Delete a file.
        /// </summary>
        DeleteFile = 164,
        /// <summary>
        /// Work with move file dialog animation.
        /// </summary>
        MoveFile = 160,
        /// <summary>
        /// Basic delete dialog animation.
        /// </summary>
        Delete2RecycleBin = 162,
        /// <summary>
        /// Delete animation of cleaning of the recycle bin.
        /// </summary>
        CleanRecycleBin = 163
    }
    #endregion


}
