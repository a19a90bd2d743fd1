// Stand-in for NUnrar's RarArchive (NuGet does not serve NUnrar): only the members that DownloadForm
// calls, handing the reading of the rar file on to SharpCompress.
using System.Collections.Generic;
using System.Linq;

namespace NUnrar.Archive
{
    public class RarArchiveEntry
    {
        public string FilePath { get; internal set; }
    }

    public class RarArchive
    {
        public ICollection<RarArchiveEntry> Entries { get; private set; }

        public static RarArchive Open(string filePath)
        {
            using (var archive = SharpCompress.Archives.Rar.RarArchive.Open(filePath))
            {
                return new RarArchive { Entries = archive.Entries.Select(entry => new RarArchiveEntry { FilePath = entry.Key }).ToList() };
            }
        }
    }
}
