/*
 * Describes the deployment settings file document type. Factory creates one DocumentFactory for
 * DeploymentSettingsFileDocument on first access and reuses it after that. The type offers no view
 * modes, no default mode and no context from parameters, and returns an empty sequence or null for
 * each.
 */
using System.Collections.Generic;
using System.Linq;
using ArchestrA.Visualization.Client.Application;

namespace JaldeMex.ValraRio.Services.DocumentService
{
  class DeploymentSettingsFileDocumentType : IDocumentType
  {
    private DocumentFactory<DeploymentSettingsFileDocument> factory;
    public IDocumentFactory Factory
    {
      get
      { 
        return factory ?? (factory = new DocumentFactory<DeploymentSettingsFileDocument>());
      }
    }

    public IEnumerable<string> SupportedModes
    {
      get { return Enumerable.Empty<string>(); }
    }
    
    public string DefaultMode
    {
      get { return null; }
    }

    public string ExtensionTypeName
    {
      get { return "DeploymentSettingsFileDocumentType"; }
    }
    
    public object GetContextFromParameters(IDictionary<string, string> parameters)
    {
      return null;
    }
  }
}
