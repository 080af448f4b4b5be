namespace DBEnginSys
{
    using System.Collections;

    /// <summary>
    /// The caller's settings. SqlClientConnectionStr and AdoConnectionStr end with an open
    /// "initial catalog=", to which DBAccess appends each database name.
    /// </summary>
    public class SpusConfig
    {
        public string U8Version = "";
        public string SqlClientConnectionStr = "";
        public string AdoConnectionStr = "";
        public string SetupPath = "";
        public ArrayList UFDataList = new ArrayList();
        public bool WindowsAuth;
        public string ServerName = "";
        public string UserName = "";
        public string Password = "";
    }
}
