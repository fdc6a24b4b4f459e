/*
 * Lists the UpdateFile entries of an update and whether it forces a restart.
 */
namespace MelvoLix
{
    class UpdateManifest
    {
        public UpdateFile[] Files { get; set; }
        public bool ForceRestart { get; set; }
    }
}
