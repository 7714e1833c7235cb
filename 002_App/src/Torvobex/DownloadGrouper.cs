/*
 * Keeps every download in exactly one of an ordered list of keyed groups, and the groups laid end
 * to end give the full order. The key comes from the current GroupBy: the hoster, the category, or
 * one empty key for all. Add appends to the group with a matching key or opens a new group at the
 * end. Remove drops groups left empty, Move shifts a download only within its group, and Load or
 * Regroup rebuild everything from a list. Every public method locks the group list, and the nested
 * calls reuse that lock because Monitor locks are reentrant.
 */
using System;
using System.Collections.Generic;

namespace Torvobex
{
    internal enum GroupBy
    {
        None,
        Hoster,
        Category
    }

    internal enum MoveDirection
    {
        Up,
        Down,
        First,
        Last
    }

    /// <summary>
    /// Keeps the downloads in groups, in the order the list is saved. Groups follow one another
    /// in the order they were made.
    /// </summary>
    internal class DownloadGrouper
    {
        private GroupBy groupBy;
        /// <summary>
        /// Uses a list of pairs rather than a dictionary, so the groups keep the order in which
        /// they were opened.
        /// </summary>
        private List<KeyValuePair<string, List<Downloader>>> groups = new List<KeyValuePair<string, List<Downloader>>>();

        public DownloadGrouper(GroupBy groupBy)
        {
            this.groupBy = groupBy;
        }

        private string KeyOf(Downloader download)
        {
            switch (groupBy)
            {
                case GroupBy.Hoster:
                    // A null hoster or category maps to the empty key, which puts the download in
                    // one group with the others like it.
                    return download.Hoster ?? "";
                case GroupBy.Category:
                    return download.GetCategory() ?? "";
                default:
                    return "";
            }
        }

        private List<Downloader> GroupOf(Downloader download)
        {
            foreach (KeyValuePair<string, List<Downloader>> group in groups)
            {
                if (group.Value.Contains(download))
                {
                    return group.Value;
                }
            }
            // Only Move calls this, so a download that no group holds makes Move throw before
            // anything changes.
            throw new ArgumentException("The download is not in any group");
        }

        /// <summary>
        /// Builds the groups from the loaded list, keeping its order.
        /// </summary>
        public void Load(List<Downloader> downloads)
        {
            lock (groups)
            {
                groups.Clear();
                foreach (Downloader download in downloads)
                {
                    Add(download);
                }
            }
        }

        /// <summary>
        /// Adds the download at the end of its group.
        /// </summary>
        public void Add(Downloader download)
        {
            lock (groups)
            {
                string key = KeyOf(download);
                foreach (KeyValuePair<string, List<Downloader>> group in groups)
                {
                    if (group.Key == key)
                    {
                        group.Value.Add(download);
                        return;
                    }
                }
                groups.Add(new KeyValuePair<string, List<Downloader>>(key, new List<Downloader> { download }));
            }
        }

        /// <summary>
        /// Removes the download; a group left empty goes.
        /// </summary>
        public void Remove(Downloader download)
        {
            lock (groups)
            {
                // Remove runs on every group, but a group goes only when it held the download and
                // is now empty. With GroupBy.None, the single group vanishes once its last
                // download is removed.
                groups.RemoveAll(group => group.Value.Remove(download) && group.Value.Count == 0);
            }
        }

        public List<Downloader> GetAllDownloads()
        {
            List<Downloader> all = new List<Downloader>();
            lock (groups)
            {
                foreach (KeyValuePair<string, List<Downloader>> group in groups)
                {
                    all.AddRange(group.Value);
                }
            }
            return all;
        }

        /// <summary>
        /// Moves the download within its group; throws for a download that no group holds.
        /// </summary>
        public void Move(Downloader download, MoveDirection direction)
        {
            lock (groups)
            {
                List<Downloader> group = GroupOf(download);
                int index = group.IndexOf(download);
                int target = index;
                switch (direction)
                {
                    case MoveDirection.Up:
                        // Targets are clamped to the group: index 0 moved Up stays at 0, and in a
                        // group of four, index 3 moved Down stays at 3.
                        target = Math.Max(index - 1, 0);
                        break;
                    case MoveDirection.Down:
                        target = Math.Min(index + 1, group.Count - 1);
                        break;
                    case MoveDirection.First:
                        target = 0;
                        break;
                    case MoveDirection.Last:
                        target = group.Count - 1;
                        break;
                }
                // Removing and then inserting at the target works for every direction. From index
                // 2 in a group of four, First inserts at 0 and the others shift right. Last
                // targets 3, which after the removal is the end of the list.
                group.RemoveAt(index);
                group.Insert(target, download);
            }
        }

        /// <summary>
        /// Groups the list again by another key.
        /// </summary>
        public void Regroup(List<Downloader> downloads, GroupBy groupBy)
        {
            lock (groups)
            {
                // Load clears and refills the groups under the same lock, so no reader sees the
                // grouper half rebuilt.
                this.groupBy = groupBy;
                Load(downloads);
            }
        }
    }
}
