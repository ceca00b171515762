/*
 * Renames page references in the navigation menu, which is stored as a JSON document. RenamePage
 * opens that document and first rewrites matching node names in each included project's content,
 * then saves those projects. It then rewrites the main content and saves it. Each save runs only
 * when some node changed. RenamePages is the recursive walk that both passes share, and it
 * collects each node it changes.
 */
using System;
using System.Threading.Tasks;
using ArchestrA.Visualization.Client.Application;
using Torleren.Platform.Logging;
using JaldeMex.ValraRio.Services.DocumentService;
using JaldeMex.ValraRio.Services.DocumentService.Interfaces;
using JaldeMex.SCADASystem;

namespace JaldeMex.ValraRio.Controls.Menu
{
  public class IndustrialGraphicsMenuPageRenameService : IIndustrialGraphicsMenuPageRenameService, IExtension
  {
    private readonly IDocumentManager documentManager;
    private readonly Uri menuUri = new Uri("cit://jsonobject/navigation.json?type=JaldeMex.ValraRio.Controls.Menu.IndustrialGraphicsMenuNode&assembly=QuariLixIDE.Controls");

    public IndustrialGraphicsMenuPageRenameService(IDocumentManager documentManager)
    {
      if (documentManager == null)
        throw new ArgumentNullException("documentManager");
      this.documentManager = documentManager;
    }

    public string ExtensionTypeName
    {
      get
      {
        return "IndustrialGraphicsMenuPageRenameService";
      }
    }

    public async Task<bool> RenamePage(string oldPageName, string newPageName)
    {
      // The token is never cancelled, so the open runs to completion.
      Task<IDocument> task = documentManager.OpenDocument(menuUri, null, new System.Threading.CancellationToken());
     
      IDocument jsonMenuDocument;
      jsonMenuDocument = await task;
      // When no document comes back, nothing is renamed and the method still returns true.
      if (jsonMenuDocument != null)
      {
        jsonMenuDocument.Identity.Name = Resources.IndustrialGraphicsMenuViewModel_IndustrialGraphics_Menu;
        IJsonDocument jsonMenu = jsonMenuDocument as IJsonDocument;
        if (jsonMenu != null)
        {
          var renamedNodes = new System.Collections.Generic.List<IndustrialGraphicsMenuNode>();

          await jsonMenu.OpenIncludedProjects();
          bool isModified = false;

          // Only tuple items whose second element is a menu node are walked; other included
          // contents are skipped.
          foreach (var node in System.Linq.Enumerable.OfType<IndustrialGraphicsMenuNode>(System.Linq.Enumerable.Select<Tuple<string, object>, object>(jsonMenu.IncludeProjectContents, t => { return t.Item2; })))
            this.RenamePages(node, oldPageName, newPageName, renamedNodes, ref isModified);

          var saveIncludedProjectsResult = isModified ? await jsonMenu.SaveIncludedProjects() : new JaldeMex.SCADASystem.TorlerenError(JaldeMex.SCADASystem.ErrorCode.ERR_NONE);
          // If saving the included projects fails, the main content is left unchanged and false is
          // returned, while the included nodes keep their new names in memory.
          if (saveIncludedProjectsResult.ErrorCode == JaldeMex.SCADASystem.ErrorCode.ERR_NONE)
          {
            // A fresh list, so that a later rollback touches only nodes of the main content.
            renamedNodes = new System.Collections.Generic.List<IndustrialGraphicsMenuNode>();

            isModified = false;
            this.RenamePages((IndustrialGraphicsMenuNode)jsonMenu.Content, oldPageName, newPageName, renamedNodes, ref isModified);
            var result = isModified ? await jsonMenu.Save() : new JaldeMex.SCADASystem.TorlerenError(JaldeMex.SCADASystem.ErrorCode.ERR_NONE);

            if (result.HasError())
            {
              // On a failed save, restores the main-content names in memory; included projects
              // saved earlier are not reverted.
              foreach (var node in renamedNodes)
                node.Name = oldPageName;
              Logger.Write("Failed to update Navigation.json file for Renamed page", 0, System.Diagnostics.TraceEventType.Error,this.GetType().ToString());
              return false;
            }
          }
          else
          {
            Logger.Write("Failed to update Navigation.json file for Renamed page", 0, System.Diagnostics.TraceEventType.Error, this.GetType().ToString());
            return false;
          }
          
        }
        else
          return false;
      }

      return true;
    }

    private void RenamePages(IndustrialGraphicsMenuNode node, string oldPageName, string newPageName, System.Collections.Generic.List<IndustrialGraphicsMenuNode> renamedNodes, ref bool isModified)
    {
      // Uses exact string equality, so the match is case-sensitive. Every matching node in the
      // subtree is renamed: for example, if two nodes name Pump1, both change and the list gains
      // two entries.
      if (node.Name == oldPageName)
      {
        node.Name = newPageName;
        renamedNodes.Add(node);
        isModified = true;
      }

      foreach (var virtualChild in node.Children)
        this.RenamePages(virtualChild, oldPageName, newPageName, renamedNodes, ref isModified);
    }
  }
}
