/*
 * Loads and saves a project's JSON file as a typed object. Paths are built from the project
 * entity's Path value plus GraphicsV2\Web and a name taken from the document URI, and the target
 * .NET type also comes from that URI. Open and Save work on the active project's file through
 * Content. OpenIncludedProjects and SaveIncludedProjects handle the files of included projects,
 * held as path and object pairs. Failures are logged and returned as null or TorlerenError values
 * instead of being thrown, and a parameterless TorlerenError is returned on success.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Torleren.Platform.Logging;
using Newtonsoft.Json;
using JaldeMex.ValraRio.Services.DocumentService.Interfaces;
using JaldeMex.SCADASystem;

namespace JaldeMex.ValraRio.Services.DocumentService
{
  public class JsonDocument : Document, IJsonDocument
  {
    private object content;

    /// <summary>
    /// Filled only by OpenIncludedProjects and written back in the same order by
    /// SaveIncludedProjects.
    /// </summary>
    private readonly List<Tuple<string, object>> includeProjectContents =
      new List<Tuple<string, object>>();

    public JsonDocument(IDocumentIdentity identity, IServiceProvider serviceProvider)
      : base(identity, serviceProvider)
    {
    }

    public object Content
    {
      get { return content; }
      set
      {
        // Compares references, so assigning the same instance raises no Content notification.
        if (content == value)
        {
          return;
        }

        content = value;
        OnPropertyChanged("Content");
      }
    }

    public IEnumerable<Tuple<string, object>> IncludeProjectContents
    {
      get { return includeProjectContents; }
    }

    private IAsbClientManager clientManager;

    private IAsbClientManager ClientManager
    {
      get
      {
        // Looked up from the service provider on first use and then cached.
        if (clientManager == null)
        {
          clientManager = (IAsbClientManager)ServiceProvider.GetService(typeof(IAsbClientManager));
        }
        return clientManager;
      }
    }

    public override async Task Open()
    {
      var path = await GetProjectPath(string.Empty);

      // The path is empty when there is no active project, and Content is then left unchanged.
      if (!string.IsNullOrEmpty(path))
      {
        var result = await OpenJson(path);

        // A null result means the read failed, so the previous Content and IsDirty are kept.
        if (result != null)
        {
          IsDirty = false;
          Content = result;
        }
      }
    }

    public async Task OpenIncludedProjects()
    {
      var activeEntity = await GetProjectEntity(string.Empty);


      // When the active project has no path, the existing list is kept rather than cleared.
      if (!string.IsNullOrEmpty(GetProjectPathFromEntity(activeEntity)))
      {
        var activeProjectName = activeEntity.GetProjectName();
        var system = await ClientManager.GetSystem();
        var allIncludedProjects = system.GetIncludedProjects(activeProjectName, true);

        includeProjectContents.Clear();
        // The active project is excluded by name, ignoring case, because its file is already held
        // in Content.
        foreach (var project in allIncludedProjects.Where(x => !string.Equals(x, activeProjectName, StringComparison.OrdinalIgnoreCase)))
        {
          var projectPath = await GetProjectPath(project);
          if (File.Exists(projectPath))
          {
            var result = await OpenJson(projectPath);
            // Result can be null when reading failed; such a project is skipped and is not
            // written back by SaveIncludedProjects.
            if (result != null)
            {
              includeProjectContents.Add(new Tuple<string,object>(projectPath, result));
            }
          }
        }

        IsDirty = false;
      }
    }

    public override async Task<IError> Discard()
    {
      // Reloads from disk and reports success whether or not the reload changed Content.
      await Open();

      return new TorlerenError();
    }

    public override Task<IError> Export(Stream outputStream)
    {
      return Task.Run<IError>(() => new TorlerenError());
    }

    public override Task<IError> Import(Stream inputStream)
    {
      return Task.Run<IError>(() => new TorlerenError());
    }

    public override async Task<IError> Save()
    {
      var entity = await GetProjectEntity(string.Empty);
      var path = GetProjectPathFromEntity(entity);

      // With no active project there is no file to write, so the save fails before touching disk.
      if (string.IsNullOrEmpty(path))
      {
        return new TorlerenError(ErrorCode.GeneralInvalidFile);
      }

      var saveResult = await SaveJson(path, Content);
      var system = await ClientManager.GetSystem();
      // The project is marked uncompiled even when the save returned an error; IsDirty is
      // cleared only when the save succeeded.
      system.MarkProjectsAsUncompiled(new[] { entity.GetProjectName() }, false);
      if (!saveResult.HasError())
      {
        IsDirty = false;
      }
      return saveResult;
    }

    public async Task<IError> SaveIncludedProjects()
    {
      foreach (var file in IncludeProjectContents)
      {
        var result = await SaveJson(file.Item1, file.Item2);
        // Stops at the first failed write; files saved before it stay written.
        if (result.HasError())
        {
          return result;
        }
      }

      IsDirty = false;
      return new TorlerenError();
    }

    private async Task<object> OpenJson(string path)
    {
      // Only IO, access and JSON exceptions are logged and turned into null; any other exception
      // reaches the caller.
      try
      {
        return await Task.Run(() =>
        {
          var docTypePath = UriUtils.DocJsonTypePath(Identity.Uri);
          // If the type name does not resolve, the result is null and the file is not read, which
          // Open treats as a failed read.
          var type = Type.GetType(docTypePath);
          if (type == null)
          {
            return null;
          }

          object result = null;
          if (File.Exists(path))
          {
            using (var reader = new FileStream(path, FileMode.Open, FileAccess.Read))
            {
              var sr = new StreamReader(reader);
              result = JsonConvert.DeserializeObject(sr.ReadToEnd(), type);
            }
          }

          // A missing file, or JSON that deserializes to null, yields a new default instance of
          // the type instead of null.
          return result ?? Activator.CreateInstance(type);
        });
      }
      catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is JsonException)
      {
        Logger.Write(ex.ToString(), 0, TraceEventType.Error, GetType().ToString());
      }

      return null;
    }

    private async Task<IError> SaveJson(string path, object content)
    {
      // UnauthorizedAccessException is caught first so it gets the permission message. Every other
      // exception gets the IO error message, and both carry the path.
      try
      {
        await Task.Run(() =>
        {
          // FileMode.Create overwrites an existing file's content or creates the file.
          using (var writer = new FileStream(path, FileMode.Create, FileAccess.ReadWrite))
          using (var sw = new StreamWriter(writer))
          using (JsonWriter jw = new JsonTextWriter(sw))
          {
            jw.Formatting = Formatting.Indented;
            var serializer = new JsonSerializer();
            serializer.Serialize(jw, content);
          }
        });
      }

      catch (UnauthorizedAccessException ex)
      {
        Logger.Write(ex.ToString(), 0, TraceEventType.Error, GetType().ToString());

        // NOTE: file path is passed in the 3rd parameter to make it available in the client as the Message property
        return new TorlerenError(ErrorCode.GeneralInvalidFile, userMessage: Resources.JsonDocumentSave_PermissionError, userMessageArg: path, messageArg: path);
      }
      catch (Exception ex)
      {
        Logger.Write(ex.ToString(), 0, TraceEventType.Error, GetType().ToString());

        // NOTE: file path is passed in the 3rd parameter to make it available in the client as the Message property
        return new TorlerenError(ErrorCode.GeneralInvalidFile, userMessage: Resources.JsonDocumentSave_IOError, userMessageArg: path, messageArg: path);
      }

      // Because IsDirty is cleared here, each successful included-project write also clears it,
      // not only the final step in SaveIncludedProjects.
      IsDirty = false;
      return new TorlerenError();
    }

    private string GetProjectPathFromEntity(IEntity entity)
    {
      if (entity == null)
      {
        return string.Empty;
      }

      // Example: a Path value of C:\Projects\P1 and a document path of main.json give
      // C:\Projects\P1\GraphicsV2\Web\main.json.
      return Path.Combine(entity["Path"].Value.ToString(), @"GraphicsV2\Web", UriUtils.DocPath(Identity.Uri));
    }

    private async Task<string> GetProjectPath(string projectName)
    {
      var entity = await GetProjectEntity(projectName);
      return GetProjectPathFromEntity(entity);
    }

    private async Task<IEntity> GetProjectEntity(string projectName)
    {
      var manager = await ClientManager.GetProjectManager();
      // An empty name selects the active project; any other name looks that project up by name.
      return string.IsNullOrEmpty(projectName)
            ? await manager.GetActiveProjectAsync()
            : await manager.GetProjectAsync(projectName);
    }
  }

  /// <summary>
  /// Carries the document an event refers to; the property is set only in the constructor.
  /// </summary>
  public class DocumentEventArgs : EventArgs
  {
    public DocumentEventArgs(IDocument document)
    {
      Document = document;
    }

    public IDocument Document { get; private set; }
  }
}
