namespace DBEnginSys
{
    using System.Collections;

    /// <summary>
    /// A patch: the databases it upgrades and its config file names, such as
    /// "Config-0001-121220-HOTFIX.Xml", recorded in every database's UA_PatchList.
    /// </summary>
    public class DBConfig
    {
        public ArrayList DatabaseList = new ArrayList();
        public ArrayList ConfigFiles = new ArrayList();
    }
}
