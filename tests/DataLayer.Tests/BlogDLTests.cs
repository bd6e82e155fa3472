/*
 * Runs BlogDL end to end over SqlClient against the in-process server. The tests check that
 * inserted entries read back and that the latest-entry lists keep the five newest entries, newest
 * first. They also check that duplicate tags share one ID and are counted per entry, that the
 * archive and date ranges group and bound entries, and that a failed tag assignment is logged.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using Xunit;

namespace DataLayer
{
    // Each test gets its own stand-in for SQL Server, on a free port, with a new database from BlogSite.sql,
    // and one BlogDL for all its calls, as a caller keeps one.
    public class BlogDLTests
    {
        /// <summary>
        /// Port 0 lets the listener pick a free port, which Port reports once the server is
        /// listening; this initializer runs before the constructor body, so the server is up when
        /// BlogDL is built.
        /// </summary>
        private readonly string ConnectionString = "Data Source=127.0.0.1," + new SqlServer.Server(Path.Combine(AppContext.BaseDirectory, "BlogSite.sql"), 0).Port
            + ";Initial Catalog=BlogSite;User ID=sa;Password=x";

        private readonly BlogDL Blog;

        public BlogDLTests()
        {
            Blog = new BlogDL(ConnectionString);
        }

        private int AddEntry(string title)
        {
            return Blog.AddNewBlog("Body of " + title, title, "Sub of " + title);
        }

        private static int[] Ids(DataTable table)
        {
            return table.Rows.Cast<DataRow>().Select(row => (int)row["BlogEntryID"]).ToArray();
        }

        [Fact]
        public void AddNewBlogReturnsTheIdThatGetSingleEntryReads()
        {
            // 7999 single-byte characters make a reply longer than the 4088-byte payload Send puts
            // in one packet, so the row comes back split across packets.
            string body = new string('x', 7999);
            int id = Blog.AddNewBlog(body, "Title", "Sub");

            DataRow entry = Blog.GetSingleEntry(id).Rows.Cast<DataRow>().Single();
            Assert.Equal(new object[] { id, body, "Title", "Sub" }, entry.ItemArray.Take(4));
            // No entry was added after id, so a missing ID gives an empty table rather than an
            // exception.
            Assert.Empty(Blog.GetSingleEntry(id + 1).Rows);
        }

        [Fact]
        public void LatestEntriesAreTheFiveNewestNewestFirst()
        {
            int[] ids = Enumerable.Range(1, 6).Select(i => AddEntry("Entry " + i)).ToArray();

            // With six IDs such as 1 to 6, Skip and Reverse give 6, 5, 4, 3, 2: the oldest entry
            // drops out and the order is newest first.
            int[] newest = ids.Skip(1).Reverse().ToArray();
            Assert.Equal(newest, Ids(Blog.GetLatest5Entries()));
            Assert.Equal(newest, Ids(Blog.GetLatest5EntriesForFeed()));
        }

        [Fact]
        public void TagsAreAddedOnceAssignedAndCounted()
        {
            int first = AddEntry("First"), second = AddEntry("Second");
            AddEntry("Untagged");
            int[] tags = Blog.AddNewTags(new[] { "news", "csharp", "news" });

            // The repeated "news" gives back the ID of the first one, so a tag is not inserted
            // twice.
            Assert.Equal(tags[0], tags[2]);
            Assert.True(Blog.AssignTagToEntry(first, tags.Take(2).ToArray()));
            Assert.True(Blog.AssignTagToEntry(second, new[] { tags[0] }));
            Assert.Equal(new[] { second, first }, Ids(Blog.EntriesByTag("news")));
            Assert.Equal(new[] { first }, Ids(Blog.EntriesByTag("csharp")));
            // "news" is on two entries and "csharp" on one; the untagged entry adds to neither
            // count.
            Assert.Equal(new[] { "news 2", "csharp 1" }, Blog.GetTop60Tags().Rows.Cast<DataRow>().Select(row => row["Tag"] + " " + row["TagCount"]));
        }

        [Fact]
        public void ArchiveCountsThisMonthAndDatesBoundTheEntries()
        {
            int first = AddEntry("First"), second = AddEntry("Second");
            DateTime now = DateTime.UtcNow;

            DataRow month = Blog.GetArchiveList().Rows.Cast<DataRow>().Single();
            Assert.Equal(new object[] { now.Year, now.Month, 2 }, month.ItemArray);
            Assert.Empty(Blog.GetTop60Tags().Rows);
            Assert.Equal(new[] { second, first }, Ids(Blog.EntriesByDate(now.AddDays(-1), now.AddDays(1))));
            // A window ending a day before now holds none of the entries just added.
            Assert.Empty(Blog.EntriesByDate(now.AddDays(-3), now.AddDays(-2)).Rows);
        }

        [Fact]
        public void AssignTagToAMissingEntryFailsAndIsLogged()
        {
            int[] tags = Blog.AddNewTags(new[] { "news" });

            Assert.False(Blog.AssignTagToEntry(999, tags));
            using SqlConnection connection = new SqlConnection(ConnectionString);
            connection.Open();
            using SqlDataReader logged = new SqlCommand("SELECT CaughtExceptionType, CaughtExceptionMessage FROM tblLoggedException", connection).ExecuteReader();
            Assert.True(logged.Read());
            Assert.Equal(typeof(SqlException).FullName, logged.GetString(0));
            // The server passes SQLite's error message through, so the logged text is SQLite's
            // foreign-key wording.
            Assert.Contains("FOREIGN KEY constraint failed", logged.GetString(1));
            Assert.False(logged.Read());
            Assert.True(Blog.ConfirmArticleExistenceByID(999));
        }
    }
}
