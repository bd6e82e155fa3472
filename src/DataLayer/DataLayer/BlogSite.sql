-- The BlogSite database: the tables and the MIM_* stored procedures that BlogDL and ErrorLogger call.
CREATE TABLE tblBlogEntry
(
    BlogEntryID INT IDENTITY(1,1) PRIMARY KEY,
    BlogEntryData VARCHAR(8000),
    BlogEntryTitle VARCHAR(250),
    BlogEntrySubTitle VARCHAR(250),
    BlogEntryDate DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP
);
CREATE TABLE tblTag
(
    TagID INT IDENTITY(1,1) PRIMARY KEY,
    Tag VARCHAR(50) NOT NULL UNIQUE
);
CREATE TABLE tblBlogEntryTag
(
    EntryID INT NOT NULL,
    TagID INT NOT NULL,
    PRIMARY KEY (EntryID, TagID),
    FOREIGN KEY (EntryID) REFERENCES tblBlogEntry (BlogEntryID),
    FOREIGN KEY (TagID) REFERENCES tblTag (TagID)
);
CREATE TABLE tblLoggedException
(
    LoggedExceptionID INT IDENTITY(1,1) PRIMARY KEY,
    CaughtExceptionType VARCHAR(250),
    CaughtExceptionMessage VARCHAR(250),
    LoggedDate DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP
);
GO
CREATE PROCEDURE MIM_GetLatest5BlogEntries
AS
SELECT TOP 5 BlogEntryID, BlogEntryData, BlogEntryTitle, BlogEntrySubTitle, BlogEntryDate
FROM tblBlogEntry ORDER BY BlogEntryDate DESC, BlogEntryID DESC;
GO
CREATE PROCEDURE MIM_GetLatest5BlogEntriesForFeed
AS
SELECT TOP 5 BlogEntryID, BlogEntryTitle, BlogEntrySubTitle, BlogEntryData, BlogEntryDate
FROM tblBlogEntry ORDER BY BlogEntryDate DESC, BlogEntryID DESC;
GO
CREATE PROCEDURE MIM_GetSingleEntry @SingleEntryID INT
AS
SELECT BlogEntryID, BlogEntryData, BlogEntryTitle, BlogEntrySubTitle, BlogEntryDate
FROM tblBlogEntry WHERE BlogEntryID = @SingleEntryID;
GO
CREATE PROCEDURE MIM_EntriesByTag @Tag VARCHAR(50)
AS
SELECT e.BlogEntryID, e.BlogEntryData, e.BlogEntryTitle, e.BlogEntrySubTitle, e.BlogEntryDate
FROM tblBlogEntry e
JOIN tblBlogEntryTag et ON et.EntryID = e.BlogEntryID
JOIN tblTag t ON t.TagID = et.TagID
WHERE t.Tag = @Tag ORDER BY e.BlogEntryDate DESC, e.BlogEntryID DESC;
GO
CREATE PROCEDURE MIM_GetArchiveList
AS
SELECT YEAR(BlogEntryDate) AS BlogYear, MONTH(BlogEntryDate) AS BlogMonth, COUNT(*) AS EntryCount
FROM tblBlogEntry GROUP BY YEAR(BlogEntryDate), MONTH(BlogEntryDate) ORDER BY BlogYear DESC, BlogMonth DESC;
GO
CREATE PROCEDURE MIM_GetTop60Tags
AS
SELECT TOP 60 t.Tag, COUNT(*) AS TagCount
FROM tblTag t JOIN tblBlogEntryTag et ON et.TagID = t.TagID
GROUP BY t.Tag ORDER BY TagCount DESC, t.Tag;
GO
CREATE PROCEDURE MIM_EntriesByDate @StartDate DATETIME, @EndDate DATETIME
AS
SELECT BlogEntryID, BlogEntryData, BlogEntryTitle, BlogEntrySubTitle, BlogEntryDate
FROM tblBlogEntry WHERE BlogEntryDate BETWEEN @StartDate AND @EndDate
ORDER BY BlogEntryDate DESC, BlogEntryID DESC;
GO
CREATE PROCEDURE MIM_AddBlogEntry @BlogEntryData VARCHAR(8000), @BlogEntryTitle VARCHAR(250), @BlogEntrySubTitle VARCHAR(250)
AS
INSERT INTO tblBlogEntry (BlogEntryData, BlogEntryTitle, BlogEntrySubTitle)
VALUES (@BlogEntryData, @BlogEntryTitle, @BlogEntrySubTitle);
SELECT CAST(SCOPE_IDENTITY() AS INT);
GO
CREATE PROCEDURE MIM_AddTag @Tag VARCHAR(50)
AS
INSERT INTO tblTag (Tag) SELECT @Tag WHERE NOT EXISTS (SELECT 1 FROM tblTag WHERE Tag = @Tag);
SELECT TagID FROM tblTag WHERE Tag = @Tag;
GO
CREATE PROCEDURE MIM_AssignTagToEntry @TagID INT, @EntryID INT
AS
INSERT INTO tblBlogEntryTag (EntryID, TagID) VALUES (@EntryID, @TagID);
GO
CREATE PROCEDURE MIM_AddLoggedException @CaughtExceptionType VARCHAR(250), @CaughtExceptionMessage VARCHAR(250)
AS
INSERT INTO tblLoggedException (CaughtExceptionType, CaughtExceptionMessage)
VALUES (@CaughtExceptionType, @CaughtExceptionMessage);
GO
