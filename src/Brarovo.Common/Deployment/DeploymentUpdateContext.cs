using System;
using System.Diagnostics;
using System.Net;
using System.Reflection;
using System.Security.Principal;
using System.ServiceModel;

using log4net;

using Brarovo.Framework.Common;
using Brarovo.Framework.Attributes.JetBrains;

namespace Brarovo.Common.Deployment
{
    /// <summary>
    /// Контекст проверки обновлений
    /// </summary>
	public sealed class DeploymentUpdateContext
	{
        /// <summary>
        /// Текущая версия приложения
        /// </summary>
        public Version CurrentVersion { get; set; } = Assembly.GetEntryAssembly().GetName().Version;

		/// <summary>
		/// Username with which updated executable must start
		/// </summary>
		public string ClientRestartContext { get; set; } = Environment.UserInteractive ? $"{WindowsIdentity.GetCurrent().Name}:{Process.GetCurrentProcess().SessionId}" : null;

		/// <summary>
		/// Creates new instance of <see cref="DeploymentUpdateContext"/>
		/// </summary>
		/// <param name="server">Base <see cref="Uri"/> of server to use when creating <see cref="DeploymentUpdateContext.UpdateUri"/>.
		/// Any means of <see cref="Uri"/> addresing can be used. E.g. "http://server.example.com", "http://server.example.com:1234",
		/// "/server", "/server:5678", etc. Note, data contained in <see cref="DeploymentUpdateContext.UpdateUri"/> overrides preceeding
		/// parts of server's Uri, thus any port number, host/domain name, schema, relative paths, etc will be overridden.</param>
		/// <param name="config"><see cref="IDeploymentUpdateConfig"/> instance holding the configured update path</param>
        public DeploymentUpdateContext([NotNull] Uri server, [NotNull] IDeploymentUpdateConfig config)
		{
            if (server == null)
            {
                throw new ArgumentNullException("server");
            }
            
            if (config == null)
            { 
                throw new ArgumentNullException("config");
            }

		    Log.DebugFormat("Incoming server Uri: {0}", server);
            Log.DebugFormat("Incoming configured update Uri: {0}", config.UpdateUri);

            // Binding an empty template to a base address gives that address ending in '/'. A
            // relative path is then appended after the last segment instead of replacing it.
            var emptyTemplate = new UriTemplate(string.Empty);

            var serverTemplatedUpdateUri = emptyTemplate.BindByPosition(server);
            // The second bind gives UpdateUri a trailing '/' as well, so GetFileLocationUri adds
            // file names beneath it. An absolute configured path replaces the server address
            // entirely.
            UpdateUri = emptyTemplate.BindByPosition(new Uri(serverTemplatedUpdateUri, config.UpdateUri));

            Log.DebugFormat("Resulting update Uri: {0}", UpdateUri);
		}

		/// <summary>
		/// Constructs new <see cref="Uri"/> where provided value represents relative part of existing instance of <see cref="DeploymentUpdateContext.UpdateUri"/>
		/// </summary>
		/// <param name="filename">File name to construct Uri from and use as relative part of <see cref="DeploymentUpdateContext.UpdateUri"/></param>
		/// <returns>Newly contructed <see cref="Uri"/></returns>
		public Uri GetFileLocationUri(string filename)
		{
			// A filename starting with '/' resolves from the host root, and an absolute one
			// replaces UpdateUri. Only a plain relative name lands under UpdateUri.
			return new Uri(this.UpdateUri, filename);
		}

		/// <summary>
		/// Constructs new <see cref="Uri"/> where provided value represents relative part of existing instance of <see cref="DeploymentUpdateContext.UpdateUri"/>
		/// </summary>
		/// <param name="relativeFileUri">Relative Uri to use as relative part of <see cref="DeploymentUpdateContext.UpdateUri"/></param>
		/// <returns>Newly contructed <see cref="Uri"/></returns>
		public Uri GetFileLocationUri(Uri relativeFileUri)
		{
			// Follows the same resolution rules as the string overload.
			return new Uri(this.UpdateUri, relativeFileUri);
		}

		/// <summary>
		/// Effective <see cref="Uri"/> where updates are located
		/// </summary>
		public Uri UpdateUri { get; private set; }

		/// <summary>
		/// Empty. After insatnt construction does not hold any service data required to locate and/or access update on server side
		/// </summary>
		public NetworkCredential Credential { get; set; }

	    private static readonly ILog Log = LogFactory.Instance.GetLogger(typeof(DeploymentUpdateContext));
	}
}
