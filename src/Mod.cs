/*
 * Plain data record for one mod: names, link, type, install flag.
 */
namespace AMSMM
{
    public class Mod
    {
        public string name;
        public string fileName;
        public string downloadLink;
        public string type;
        public bool isInstalled;
    }
}
