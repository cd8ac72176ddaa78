/*
 * Holds one IMAP4 folder's details (name, paths, delimiter, subscription state, flags, UID and
 * child folders) in protected internal fields, which the public properties only read. Because no
 * property has a setter, these values can be changed only from inside the assembly or from derived
 * classes.
 */
using System;
using System.Collections;

namespace EAGetMail
{
    public class Imap4Folder
    {
        protected internal bool m_subscribed = false;
        protected internal string m_name = "";
        protected internal string m_fullpath = "";
        protected internal string m_serverpath = "";
        protected internal char m_delimiter = '/';
        /// <summary>
        /// Kept as an untyped ArrayList; SubFolders casts each entry back to Imap4Folder when read.
        /// </summary>
        protected internal ArrayList m_subFolders = new ArrayList();
        protected internal string m_imap4flags = "()";
        protected internal string m_uid = "";

        public Imap4Folder()
        {
        }

        /// <summary>
        /// Full path starts equal to the server path, while Name stays empty and the delimiter
        /// stays '/'.
        /// </summary>
        public Imap4Folder(string ServerPath)
        {
            m_serverpath = ServerPath;
            m_fullpath = ServerPath;
        }

        public string FullPath
        {
            get
            {
                return m_fullpath;
            }
        }

        public string ServerPath
        {
            get
            {
                return m_serverpath;
            }
        }

        public string LocalPath
        {
            get
            {
                string path = m_fullpath;
                // Each delimiter becomes a backslash, so "INBOX/Work" yields "INBOX\Work";
                // m_fullpath itself is not changed.
                path = path.Replace(m_delimiter, '\\');
                return path;
            }
        }

        public string Name
        {
            get
            {
                return m_name;
            }
        }

        public bool Subscribed
        {
            get
            {
                return m_subscribed;
            }
        }

        public Imap4Folder[] SubFolders
        {
            get
            {
                // Builds a new array on each read, so editing the returned array leaves
                // m_subFolders untouched; any entry that is not an Imap4Folder comes back as null.
                int len = m_subFolders.Count;
                Imap4Folder[] subFolders = new Imap4Folder[len];
                for (int i = 0; i < len; i++)
                {
                    subFolders[i] = m_subFolders[i] as Imap4Folder;
                }
                return subFolders;
            }
        }

        public string UID
        {
            get
            {
                return m_uid;
            }
        }

        public string IMAP4FolderFlags
        {
            get
            {
                return m_imap4flags;
            }
        }

    }
}
