// The half of AigCompiler that the decompiled file lacks: construction, the collection of all
// graphics, their validation, the include copy, the symbols metadata and the compile messages.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using JaldeMex.Graphics.Common;
using Newtonsoft.Json;

internal unsafe partial class AigCompiler {

	internal AigCompiler() {
		galaxyRepositories = new List<IGalaxyRepository>();
		includeDisplayFilePaths = new List<string>();
		allGraphics = new Dictionary<string, List<GraphicInfo>>();
		includeProjects = new Dictionary<string, HashSet<string>>();
	}

	/// <summary>
	/// Collects the graphics of every repository. The include table lists included projects
	/// before the projects that include them, so each project sees the projects of earlier slots.
	/// </summary>
	void GetGraphicsInfo() {
		var earlier = new HashSet<string>();
		foreach (IGalaxyRepository galaxyRepository in galaxyRepositories) {
			if (galaxyRepository != null) {
				includeProjects[galaxyRepository.Project] = new HashSet<string>(earlier);
				earlier.Add(galaxyRepository.Project);
				GetGraphicsInfo(galaxyRepository);
			}
		}
	}

	void ValidateGraphics() {
		foreach (List<GraphicInfo> graphicsWithSameName in allGraphics.Values) {
			foreach (GraphicInfo graphic in graphicsWithSameName) {
				currentObjectIndex++;
				if (graphic.Type == GraphicType.Page) {
					ValidatePageErrors(graphic);
				}
				ValidateEmbeddedSymbols(graphic);
			}
		}
	}

	/// <summary>
	/// Copies the display files of the included projects into the main project's display folder,
	/// except those of graphics that the main project defines itself.
	/// </summary>
	void CopyIncludeGraphics() {
		string mainProject = galaxyRepositories[galaxyRepositories.Count - 1].Project;
		foreach (string includePath in includeDisplayFilePaths) {
			if (!Directory.Exists(includePath)) {
				continue;
			}
			foreach (string file in Directory.GetFiles(includePath, "*.aadisp")) {
				List<GraphicInfo> graphicsWithSameName;
				if (allGraphics.TryGetValue(Path.GetFileNameWithoutExtension(file), out graphicsWithSameName)
					&& !graphicsWithSameName.Any(g => g.Project == mainProject)) {
					File.Copy(file, Path.Combine(mainDisplayFilePath, Path.GetFileName(file)), true);
				}
			}
		}
	}

	/// <summary>Writes the symbols of all projects (name, project, compile-wide id) for the web client.</summary>
	void WriteSymbolsMetadata() {
		var symbols = allGraphics.Values.SelectMany(g => g)
			.Where(g => g.Type == GraphicType.Symbol)
			.OrderBy(g => g.GlobalId)
			.Select(g => new { g.Name, g.Project, Id = g.GlobalId });
		File.WriteAllText(symbolsMetadataFile, JsonConvert.SerializeObject(symbols, Formatting.Indented));
	}

	void RaiseCompileMessage(int code, string name, string context, string file) {
		RaiseCompileMessage(code, name, context, file, 0);
	}

	void RaiseCompileMessage(int code, string name, string context, string file, int id) {
		if (CompilerGlobals.CmpAigMessage(code, name, context, file, id) != 0) {
			hasErrors = true;
		}
	}

	void RaiseCompileMessage(string message, string context, string graphic) {
		CompilerGlobals.CmpAigWarning(message, context, graphic);
	}
}
