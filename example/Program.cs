using System;
using System.Data;
using DataLayer;

// Adds an entry with two tags, then prints the latest entries and the tags.
// The connection string is the argument; a BlogDL keeps its command's parameters, so each call gets a new one.
string connection = args[0];
int entryID = new BlogDL(connection).AddNewBlog("Hello from the data layer.", "First post", "A try");
int[] tagIDs = new BlogDL(connection).AddNewTags(new[] { "news", "csharp" });
new BlogDL(connection).AssignTagToEntry(entryID, tagIDs);

foreach (DataRow entry in new BlogDL(connection).GetLatest5Entries().Rows)
{
    Console.WriteLine($"{entry["BlogEntryID"]}: {entry["BlogEntryTitle"]} - {entry["BlogEntrySubTitle"]} ({entry["BlogEntryDate"]})");
}
foreach (DataRow tag in new BlogDL(connection).GetTop60Tags().Rows)
{
    Console.WriteLine($"{tag["Tag"]}: {tag["TagCount"]}");
}
