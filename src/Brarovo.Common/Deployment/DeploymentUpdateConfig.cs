using System;
using System.Xml.Serialization;

using Brarovo.Framework.Attributes.JetBrains;

namespace Brarovo.Common.Deployment
{
	/// <summary>
	/// Configuration for Deployment Updates, resided in settings configuration XML document
	/// </summary>
	public sealed class DeploymentUpdateConfig : IDeploymentUpdateConfig
	{
		/// <summary>
		/// "Update" path string representation as contained in configuration XML document
		/// </summary>
        [XmlElement, NotNull]
		public string Url
		{
			get
			{
				return updateUri.ToString();
			}

			set
			{
				if (value == null) throw new ArgumentNullException("Url");

				updateUri = new Uri(value.TrimStart('\\', '/'), UriKind.RelativeOrAbsolute);
			}
		}

		/// <summary>
		/// Relative "Update" path as <see cref="Uri"/> object instance
		/// </summary>
		[XmlIgnore, NotNull]
		public Uri UpdateUri
		{
			get { return updateUri; }
		}

		[XmlIgnore]
        private Uri updateUri = new Uri("update", UriKind.RelativeOrAbsolute);
    }
}
