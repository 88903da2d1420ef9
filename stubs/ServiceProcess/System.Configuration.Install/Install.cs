// Stand-in for the framework's System.Configuration.Install (the installers that InstallUtil runs): only the
// members the project calls. InstallHelper runs the [RunInstaller(true)] installers of each assembly named;
// the service installers of the System.ServiceProcess stand-in then register their services in the registry.
using System.Collections;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Reflection;

namespace System.Configuration.Install
{
    /// <summary>
    /// The base of all installers: installing one installs its child installers.
    /// </summary>
    public class Installer : Component
    {
        /// <summary>Creates an installer with no child installers.</summary>
        public Installer()
        {
            Installers = new InstallerCollection(this);
        }

        /// <summary>The child installers, run in order by <see cref="Install"/>.</summary>
        public InstallerCollection Installers { get; }

        /// <summary>The installer whose <see cref="Installers"/> hold this one.</summary>
        public Installer Parent { get; set; }

        /// <summary>The parameters of the installation (<c>assemblypath</c>: the assembly being installed).</summary>
        public InstallContext Context { get; set; }

        /// <summary>Installs the child installers, in order, each with this installer's context.</summary>
        public virtual void Install(IDictionary stateSaver)
        {
            foreach (var installer in Installers)
            {
                installer.Context = Context;
                installer.Install(stateSaver);
            }
        }
    }

    /// <summary>
    /// The child installers of an installer; adding one makes the owner its parent.
    /// </summary>
    public class InstallerCollection : Collection<Installer>
    {
        private readonly Installer _owner;

        internal InstallerCollection(Installer owner)
        {
            _owner = owner;
        }

        /// <summary>Adds the installers in order.</summary>
        public void AddRange(Installer[] value)
        {
            foreach (var installer in value)
            {
                Add(installer);
            }
        }

        /// <inheritdoc />
        protected override void InsertItem(int index, Installer item)
        {
            item.Parent = _owner;
            base.InsertItem(index, item);
        }
    }

    /// <summary>
    /// The parameters of an installation.
    /// </summary>
    public class InstallContext
    {
        /// <summary>The named parameters.</summary>
        public StringDictionary Parameters { get; } = new StringDictionary();
    }

    /// <summary>
    /// What InstallUtil does, callable from code.
    /// </summary>
    public class ManagedInstallerClass
    {
        /// <summary>
        /// Installs each assembly named: loads it and installs each of its [RunInstaller(true)] installers,
        /// with the assembly's full path as the <c>assemblypath</c> parameter.
        /// </summary>
        public static void InstallHelper(string[] args)
        {
            foreach (var path in args)
            {
                var assembly = Assembly.LoadFrom(path);
                var types = assembly.GetTypes().Where(t => typeof(Installer).IsAssignableFrom(t)
                    && t.GetCustomAttribute<RunInstallerAttribute>()?.RunInstaller == true);
                foreach (var type in types)
                {
                    var installer = (Installer)Activator.CreateInstance(type);
                    installer.Context = new InstallContext();
                    installer.Context.Parameters["assemblypath"] = assembly.Location;
                    installer.Install(new Hashtable());
                }
            }
        }
    }
}
