/*
 * Typed DataSet whose nested table declares the five columns of a blog entry: an int ID, a text
 * body, a title, a subtitle and a DateTime date.
 */
using System;
using System.Data;

namespace DataLayer
{
    public class DsBlog : DataSet
    {
        #region Tables

        public class tblBlogEntryDataTable : DataTable
        {
            public tblBlogEntryDataTable() : base("tblBlogEntry")
            {
                Columns.Add("BlogEntryID", typeof(int));
                Columns.Add("BlogEntryData", typeof(string));
                Columns.Add("BlogEntryTitle", typeof(string));
                Columns.Add("BlogEntrySubTitle", typeof(string));
                Columns.Add("BlogEntryDate", typeof(DateTime));
            }
        }

        #endregion
    }
}
