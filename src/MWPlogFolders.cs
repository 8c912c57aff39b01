/*
 * Wraps one log folder, taking its creation time and file count when the object is built; the
 * values are not refreshed afterwards.
 */
using System;
using System.IO;

namespace MWP_API
{
    public class MWPlogFolders
    {
        public MWPlogFolders(DirectoryInfo FolderInfo)
        {
            m_FolderInfo = FolderInfo;
            m_FolderDate = FolderInfo.CreationTime;
            // GetFiles counts only the files directly inside the folder, not those in subfolders.
            m_FileCount = FolderInfo.GetFiles().Length;

        }

        private DateTime m_FolderDate;
        public DateTime FolderDate
        {
            get { return m_FolderDate; }
        }

        private DirectoryInfo m_FolderInfo;
        public DirectoryInfo FolderInfo
        {
            get { return m_FolderInfo; }
        }

        private int m_FileCount = 0;
        public int FileCount
        {
            get { return m_FileCount; }
        }
    }
}
