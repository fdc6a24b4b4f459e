namespace MelvoLix
{
    class Program
    {
        static void Main(string[] args)
        {
            // Order matters. Each step reads fields that earlier steps set, and any step may end
            // the process through GetUpdateLastSteps.
            UpdateManager updateManager = new UpdateManager();

            // apply delay
            updateManager.GetUpdateDelay();

            // get services information
            updateManager.GetUpdateInstallationDirectory();
            updateManager.GetUpdateInstallationUser();

            // get update manifest
            updateManager.GetUpdateManifest();

            // download and apply updates
            updateManager.GetUpdateFiles();

            // cleanup and reset service
            updateManager.GetUpdateLastSteps();
        }
    }
}
