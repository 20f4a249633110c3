/*
 * Registers the Windows service installers so installation tools pick them up and run them.
 */
using System.ComponentModel;
using System.Configuration.Install;

namespace AM.TransferCore
{
    [RunInstaller(true)]
    public partial class ProjectInstaller : Installer
    {
        public ProjectInstaller()
        {
            InitializeComponent();
        }
    }
}
