/*
 * Defines two fixed database editions, CE and LocalDb, each pairing an edition tag with the
 * data-file and cache-file names it uses. GlobalSetting holds whichever edition the program
 * selects.
 */
namespace RENRIVAN.Common
{
    public class DatabaseEdition
    {   

        string _edition;
        string _fileName;
        string _casheName;

        /// <summary>
        /// The two editions are shared static instances, so a name set through SqlCe or LocalDb is
        /// seen by every user of that instance.
        /// </summary>
        public string DatabaseName { get; set; }

        DatabaseEdition(string edition)
        {
            this._edition = edition;
            // Only the exact tag "MSSQL-CE" gets .sdf names; any other tag, such as the LocalDb
            // one, gets .mdf names.
            if (edition == "MSSQL-CE")
            {
                this._fileName = "phidbdata.sdf";
                this._casheName = "ads.sdf";
            }
            else
            {
                this._fileName = "phidbdata.mdf";
                this._casheName = "ads.mdf";
            }
        }

        public string Edition
        {
            get { return _edition.ToString(); }
        }

        public string FileName
        {
            get { return _fileName; }
        }

        public string CasheName
        {
            get { return _casheName; }
        }

        public static DatabaseEdition SqlCe = new DatabaseEdition("MSSQL-CE");
        public static DatabaseEdition LocalDb = new DatabaseEdition("MSSQL-LocalDb");

    }

    public static class GlobalSetting
    {
        /// <summary>
        /// Stays null until some caller assigns one of the static editions.
        /// </summary>
        public static DatabaseEdition SelectedDatabase { get; set; }
    }
}
