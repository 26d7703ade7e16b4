/*
 * Plain data holders describing a backup: the data roots found, each file with its size, time,
 * hash and content, and the receipt that lists the archive's files and directory entries.
 */
using System;
using System.Collections.Generic;

namespace PrilaVia
{
    internal enum MilelixDataKind
    {
        CustomInstall,
        User,
        UserAdministrator,
        LocalService,
        MilelixDesk
    }

    internal sealed class MilelixDataRoot
    {
        internal string Key, Path;
        internal MilelixDataKind Kind;
    }

    internal sealed class MilelixDataFile
    {
        internal MilelixDataRoot Root;
        internal string Path, Relative;
        internal long Length;
        internal DateTime ModifiedUtc;
        internal string Hash;
        internal byte[] Content;
        /// <summary>
        /// Root must be set. A root key of "User" and a relative path of "a\b.txt" give
        /// "Data/User/a/b.txt".
        /// </summary>
        internal string EntryName {
            get { return "Data/" + Root.Key + "/" + Relative.Replace('\\', '/'); }
        }
    }

    internal sealed class MilelixBackupReceipt
    {
        internal string Path;
        internal List<MilelixDataFile> Files;
        internal List<string> DirectoryEntries;
        internal bool Verified;
    }
}
