using System;
using System.Collections.Generic;
using System.Linq;

namespace TorreTor.Social
{
    /// <summary>
    /// The alerts behind the bell button, newest first. They live for this run only; nothing is
    /// written to disk.
    /// </summary>
    public sealed class NotificationCenter
    {
        /// <summary>
        /// The stored objects, so the panel can mark one read by setting its flag.
        /// </summary>
        public List<PlayerNotification> Items { get; } = new List<PlayerNotification>();
        public int UnreadCount => Items.Count(n => !n.read);

        /// <summary>
        /// The panel shows createdAt as it is, so it holds the local clock time rather than a full
        /// time stamp.
        /// </summary>
        public void Add(string title, string detail, string category) =>
            Items.Insert(0, new PlayerNotification { title = title, detail = detail, category = category, createdAt = DateTime.Now.ToString("HH:mm") });

        public void MarkAllRead() { foreach (var item in Items) item.read = true; }
        public void Clear() => Items.Clear();
    }
}
