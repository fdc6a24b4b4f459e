// Stand-in for the agent's install: leaves what a real install leaves for the updater, the agent's
// config with the installation's user protected by CryptoUtility, and the registry value InstallDir.
// Usage: Agent.exe <install folder> <user>
using System.IO;
using System.Xml.Linq;
using Microsoft.Win32;

namespace MelvoLix
{
    class Program
    {
        static void Main(string[] args)
        {
            string installDir = Path.GetFullPath(args[0]);
            Directory.CreateDirectory(installDir);
            string parameters = new CryptoUtility().EncryptData(args[1] + "\0");
            new XElement("configuration", new XElement("jaldaza", new XAttribute("parameters", parameters)))
                .Save(Path.Combine(installDir, "SmartAgent.exe.config"));

            // Mono keeps the value in memory until the key is closed
            RegistryKey registryKey = Registry.LocalMachine.CreateSubKey("Software\\JaldaZaSMARTUpdater");
            registryKey.SetValue("InstallDir", installDir);
            registryKey.Close();
        }
    }
}
