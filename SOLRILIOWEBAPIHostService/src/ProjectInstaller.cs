/*
 * Marked RunInstaller so installation tools run it; the constructor registers the service
 * installers built by InitializeComponent.
 */
using System.Configuration.Install;

namespace SOLRILIO.WEBAPI.HostService
{
    [System.ComponentModel.RunInstaller(true)]
    public partial class ProjectInstaller : Installer
    {
        public ProjectInstaller()
        {
            InitializeComponent();
        }
    }
}
