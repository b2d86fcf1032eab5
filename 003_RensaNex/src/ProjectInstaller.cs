/*
 * Registered installer whose designer part installs OutMessageProcessorService as an automatic
 * LocalSystem service.
 */
using System.ComponentModel;
using System.Configuration.Install;

namespace RensaNex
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
