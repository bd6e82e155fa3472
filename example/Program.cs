using System;
using System.Data;
using DataLayer;

// Adds an entry with two tags, then prints the latest entries and the tags.
// The connection string is the argument.
BlogDL blog = new BlogDL(args[0]);
// The arguments go body, title, subtitle, and the returned ID is the entry that the tags get tied
// to below.
int entryID = blog.AddNewBlog("Hello from the data layer.", "First post", "A try");
int[] tagIDs = blog.AddNewTags(new[] { "news", "csharp" });
blog.AssignTagToEntry(entryID, tagIDs);

foreach (DataRow entry in blog.GetLatest5Entries().Rows)
{
    Console.WriteLine($"{entry["BlogEntryID"]}: {entry["BlogEntryTitle"]} - {entry["BlogEntrySubTitle"]} ({entry["BlogEntryDate"]})");
}
foreach (DataRow tag in blog.GetTop60Tags().Rows)
{
    Console.WriteLine($"{tag["Tag"]}: {tag["TagCount"]}");
}
