namespace RalteNex
{
    public static class Constants
    {
        // SQL Server date styles returned by User.GetSqlLocale for the languages whose date separator is changed
        public enum sqluserlanguage
        {
            French = 103,
            Dutch = 110,
            German = 111
        }
    }
}
