namespace JaldeMex.CtDraw.Composition.VisualTemplate
{
	using System;
	using System.Collections.Generic;
	using System.ComponentModel;
	using System.IO;
	using System.Linq;
	using System.Windows.Forms;
	using System.Xml.Linq;
	using JaldeMex.CtDraw.Composition.Model;
	using JaldeMex.SCADASystem;

	/// <summary>
	/// Helper to pick a visual template.
	/// </summary>
	public class TemplatePicker
	{
		private readonly ICompositionCacheSystem cacheSystem;

		/// <summary>
		/// Initializes a new instance of the <see cref="TemplatePicker"/> class.
		/// </summary>
		/// <param name="cacheSystem">The composition cache system to retrieve composition cache from template id.</param>
		public TemplatePicker(ICompositionCacheSystem cacheSystem)
		{
			this.cacheSystem = cacheSystem;
		}

		/// <summary>
		/// Pick a template by loading an xml document, parse it and find its corresponding cache.
		/// </summary>
		/// <exception cref="System.OperationCanceledException">Thrown when user cancel the operation</exception>
		/// <exception cref="VisualTemplateException">Thrown when parse template error</exception>
		/// <returns>Template parse result</returns>
		public ICompositionCache PickTemplate(IntPtr ownerHwnd, string projectName, string baseFolder, ICtLibraryInfo ctLibraryInfo, ISystem system)
		{
			// pick a template
			XDocument templateXDocument;
			using (OpenFileDialog dialog = new OpenFileDialog())
			{
				dialog.RestoreDirectory = true;
				dialog.Multiselect = false;
				dialog.Filter = "Visual Templates|*.xml";
				dialog.InitialDirectory = baseFolder;
				// Runs before the dialog closes; setting Cancel keeps it open so the user can
				// choose a file in the right project.
				dialog.FileOk += new CancelEventHandler(delegate(object sender, CancelEventArgs args)
				{
					// make sure user select a template under correct project
					OpenFileDialog dialog2 = (OpenFileDialog)sender;
					try
					{
						if (!IsTemplatePathValid(system, dialog2.FileName, projectName))
						{
							string message = string.Format(Resources.ErrorMessage_TemplateNotInCurrentProject, "Composite Genies", projectName);
							UIRequestHelper.ShowMessageBox(message, Resources.ErrorTitle_InvalidTemplate, MessageBoxButtons.OK, MessageBoxIcon.Error);
							args.Cancel = true;
						}
					}
					catch (SCADASystemException)
					{
						UIRequestHelper.ShowMessageBox(Resources.ErrorMessage_ProjectNotFound, Resources.ErrorTitle_ProjectNotFound, MessageBoxButtons.OK, MessageBoxIcon.Error);
						// An unknown project aborts the whole pick, not just this selection.
						throw new OperationCanceledException("Cannot resolve project name" + projectName);
					}
				});

				Func<DialogResult> openFile = () => dialog.ShowDialog(Win32WindowHandler.ToWin32Window(ownerHwnd));
				// The dialog is shown on an STA thread, which Windows Forms common dialogs need.
				var userSelect = UIRequestHelper.RunOnSTAThread(openFile);
				if (userSelect == DialogResult.Cancel)
				{
					throw new OperationCanceledException("Template browse canceled");
				}

				// The file is read only after the dialog accepts it; line info is kept so errors
				// can point to their location.
				templateXDocument = SecureXDocument.Load(dialog.FileName, LoadOptions.SetLineInfo | LoadOptions.SetBaseUri);
			}

			IVisualTemplate visualTemplate = TemplateParser.Parse(templateXDocument, ctLibraryInfo);
			// The cache is keyed by project name and the template Guid, so picking the same
			// template again updates its entry.
			return this.cacheSystem.AddOrUpdateCache(projectName, visualTemplate.Guid);
		}

		/// <summary>
		/// True when the file is anywhere under the "Composite Genies" folder of the project or of
		/// any project in its tree.
		/// </summary>
		private static bool IsTemplatePathValid(ISystem system, string templatePath, string projectName)
		{
			// cannot get project name, show error
			IReadOnlyCollection<IProjectTree> projectTrees;
			system.GetProjectTrees(out projectTrees);
			IProjectTree currentProjectTree = projectTrees.FirstOrDefault(tree => tree.ProjectName.Equals(projectName, StringComparison.OrdinalIgnoreCase));
			if (currentProjectTree == null)
			{
				// Thrown so the FileOk handler reports that the project was not found.
				throw new SCADASystemException(new TorlerenError(ErrorCode.GetComputerListFailed));
			}

			IEnumerable<DirectoryInfo> compositeTemplateFolders = from tree in currentProjectTree.BreadthFirstTraversal()
																  select tree.ProjectEntity into entity
																  select Path.Combine((string)entity["Path"].Value, "Composite Genies") into path
																  select new DirectoryInfo(path);

			FileInfo templateFile = new FileInfo(templatePath);
			foreach (DirectoryInfo folder in compositeTemplateFolders)
			{
				// Walks up from the file's folder to the root, so files in subfolders of a
				// template folder also match; paths are compared ignoring case.
				for (DirectoryInfo templateFolder = templateFile.Directory; templateFolder != null; templateFolder = templateFolder.Parent)
				{
					if (templateFolder.FullName.Equals(folder.FullName, StringComparison.OrdinalIgnoreCase))
					{
						return true;
					}
				}
			}

			return false;
		}
	}
}
