using System;
using System.IO;

namespace ProviderManager
{
    /// <summary>
    /// Where the provisioners keep their blobs. BlobDirectory ends with a separator, because the
    /// file names are appended to it as they are.
    /// </summary>
    internal static class ModuleConstants
    {
        public static readonly string BlobDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "BelriRix") + Path.DirectorySeparatorChar;

        public const string SgxBlobFileName = "SgxBlob.json";

        public const string AppletBlobFileName = "AppletBlob.json";
    }
}
