/*
 * Holds one file entry of an UpdateManifest: its name and MD5 string.
 */
namespace MelvoLix
{
    class UpdateFile
    {
        public string Name { get; set; }
        public string MD5 { get; set; }
    }
}
