/*
 * Service installer used for install and uninstall, configured by the designer-generated
 * InitializeComponent.
 */
using System.ComponentModel;
using System.Configuration.Install;

namespace Obvetro.Workflow.WindowsTaskProcessor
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
