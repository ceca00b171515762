/*
 * Describes the JSON document type. Factory creates a DocumentFactory for JsonDocument on first
 * access and returns the same one after that. The type reports no view modes, a null default mode
 * and a null context for any parameters.
 */
using System.Collections.Generic;
using System.Linq;
using ArchestrA.Visualization.Client.Application;

namespace JaldeMex.ValraRio.Services.DocumentService
{
  class JsonDocumentType : IDocumentType
  {
    private DocumentFactory<JsonDocument> factory;
    public IDocumentFactory Factory
    {
      get
      {
        return factory ?? (factory = new DocumentFactory<JsonDocument>());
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
      get { return "JsonDocumentType"; }
    }
    
    public object GetContextFromParameters(IDictionary<string, string> parameters)
    {
      return null;
    }
  }
}
