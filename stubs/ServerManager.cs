// Stand-in for IIS's client API (Microsoft.Web.Administration), which this machine lacks. The app pools are read from
// the applicationHost.config that the IisApplicationHostConfigPath setting names, relative to the program's folder.
using System;
using System.Collections.ObjectModel;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Microsoft.Web.Administration
{
    public enum ObjectState
    {
        Started,
        Stopped,
    }

    public class ServerManager : IDisposable
    {
        public ServerManager()
        {
            var path = Path.Combine(AppContext.BaseDirectory, ConfigurationManager.AppSettings["IisApplicationHostConfigPath"] ?? "applicationHost.config");
            ApplicationPools = new ApplicationPoolCollection();
            foreach (var pool in XDocument.Load(path).Descendants("applicationPools").Elements("add"))
            {
                ApplicationPools.Add(new ApplicationPool((string)pool.Attribute("name")));
            }
        }

        public ApplicationPoolCollection ApplicationPools { get; }

        public void Dispose()
        {
        }
    }

    public class ApplicationPoolCollection : Collection<ApplicationPool>
    {
        public ApplicationPool this[string name] => this.FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));
    }

    public class ApplicationPool
    {
        public ApplicationPool(string name)
        {
            Name = name;
        }

        public string Name { get; }

        /// <summary>
        /// Nothing is recycled here and Started is always returned. The real
        /// ApplicationPool.Recycle recycles the pool's worker processes and reports the state that
        /// results.
        /// </summary>
        public ObjectState Recycle() => ObjectState.Started;
    }
}
